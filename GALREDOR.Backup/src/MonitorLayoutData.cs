/*
 * Checks and evaluates a monitor layout script written in a narrow Lua subset. The constructor
 * splits the bytes into tokens and vets each string and number literal through LuaData.Parse.
 * Count and Valid walk those tokens with Document, Value and Expression, enforcing the allowed
 * statement names and counting scalar values. Fits requires Valid, then tokenizes again and
 * evaluates each assignment with the given screen size substituted for screen fields. It then
 * checks the rectangles it finds against that size. Failures are raised as InvalidDataException
 * and turned into -1 or false by the callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace GALREDOR.Backup;
internal sealed class MonitorLayoutData {
  private static readonly Regex Number=new(@"\G\d+(?:\.\d*)?(?:[eE][+-]?\d+)?",RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
  private readonly List<string> tokens=[];
  private int at;
  private int nodes;
  private int values;
  private MonitorLayoutData(byte[] bytes){
    if(bytes.Length>LuaData.MaxBytes)throw new InvalidDataException("Monitor layout limit");
    var text=new UTF8Encoding(false,true).GetString(bytes);var i=0;
    while(i<text.Length){var ch=text[i];
      if(char.IsWhiteSpace(ch)||ch=='\uFEFF')i++;
      else if(ch=='-'&&i+1<text.Length&&text[i+1]=='-'){i+=2;if(i+1<text.Length&&text[i]=='['&&text[i+1]=='['){var close=text.IndexOf("]]",i+2,StringComparison.Ordinal);if(close<0)throw Bad();i=close+2;}else while(i<text.Length&&text[i]!='\n')i++;}
      else{var start=i;if(ch=='\''||ch=='"'){i++;while(i<text.Length&&text[i]!=ch){if(text[i]=='\\')i++;i++;}if(i>=text.Length)throw Bad();i++;LuaData.Parse(Encoding.UTF8.GetBytes("return {"+text[start..i]+"}"));}
        else if(char.IsLetter(ch)||ch=='_'){i++;while(i<text.Length&&(char.IsLetterOrDigit(text[i])||text[i]=='_'))i++;}
        else if(ch>='0'&&ch<='9'){var m=Number.Match(text,i);if(!m.Success)throw Bad();i+=m.Length;LuaData.Parse(Encoding.UTF8.GetBytes("return {"+m.Value+"}"));}
        else if("{}[]=;,.()+-*/".IndexOf(ch)>=0)i++;else throw Bad();
        tokens.Add(text[start..i]);if(tokens.Count>100000)throw Bad();
      }}
  }
  internal static bool Valid(byte[] bytes)=>Count(bytes)>=0;
  /// <summary>
  /// Returns the number of scalar values, or -1 on decoding, token or grammar failure; `Viewports =
  /// {}` alone is valid and gives 0.
  /// </summary>
  internal static int Count(byte[] bytes){try{var parser=new MonitorLayoutData(bytes);parser.Document();return parser.values;}catch(Exception error)when(error is InvalidDataException or DecoderFallbackException or RegexMatchTimeoutException){return -1;}
  }
  internal static bool Fits(byte[]bytes,int width,int height){
    if(width<=0||height<=0||!Valid(bytes))return false;
    try{var parser=new MonitorLayoutData(bytes);var roots=new Dictionary<string,object?>(StringComparer.Ordinal);
      // Assignments are evaluated in order, so `Viewports.name` resolves only after Viewports
      // itself was assigned; the `_` statement is skipped token by token up to `end`.
      while(parser.Current!=""){var name=parser.Name();parser.Need("=");if(name=="_"){while(!parser.Eat("end")){if(parser.Current=="")throw Bad();parser.at++;}}else roots.Add(name,Value(0));parser.Eat(";");}
      // count is captured by Allowed's lambda and read after Allowed returns, so the operand order
      // matters; a layout with no rectangle does not fit.
      var count=0;return Allowed(roots.Values)&&count>0;
      // Bracketed keys and string values keep their raw token text, quotes included, so `["x"]` is
      // a different key from `x`.
      object? Value(int depth){if(depth>32)throw Bad();if(parser.Eat("{")){var table=new Dictionary<string,object?>(StringComparer.Ordinal);while(!parser.Eat("}")){string key;if(parser.Eat("[")){key=parser.tokens[parser.at++];parser.Need("]");}else key=parser.Name();parser.Need("=");table.Add(key,Value(depth+1));if(parser.Eat("}"))break;if(!parser.Eat(",")&&!parser.Eat(";"))throw Bad();}return table;}
        if(parser.Eat("_")){parser.Need("(");var text=parser.tokens[parser.at++];parser.Need(")");return text;}
        if(parser.Current.StartsWith("'",StringComparison.Ordinal)||parser.Current.StartsWith("\"",StringComparison.Ordinal))return parser.tokens[parser.at++];
        // Returns the very object stored in Viewports; a missing entry throws KeyNotFoundException
        // and a non-table Viewports throws InvalidCastException, both caught as false.
        if(parser.Eat("Viewports")){parser.Need(".");var key=parser.Name();return((Dictionary<string,object?>)roots["Viewports"]!)[key];}
        return Sum(depth+1);
      }
      // Factor, Term and Sum give * and / precedence over + and -, left-associative, e.g.
      // `screen.width/2-10` with width 1920 gives 950; each parenthesized level adds three to
      // depth.
      double Factor(int depth){if(depth>32)throw Bad();var negative=parser.Eat("-");double number;if(parser.Eat("(")){number=Sum(depth+1);parser.Need(")");}
        else if(parser.Eat("screen")){parser.Need(".");var field=parser.Name();number=field=="width"?width:field=="height"?height:(double)width/height;}
        else{number=double.Parse(parser.Current,NumberStyles.Float,CultureInfo.InvariantCulture);parser.at++;}
        return negative?-number:number;
      }
      double Term(int depth){var left=Factor(depth+1);while(parser.Current=="*"||parser.Current=="/"){var op=parser.Current;parser.at++;var right=Factor(depth+1);left=op=="*"?left*right:left/right;}return left;}
      double Sum(int depth){var left=Term(depth+1);while(parser.Current=="+"||parser.Current=="-"){var op=parser.Current;parser.at++;var right=Term(depth+1);left=op=="+"?left+right:left-right;}return left;}
      bool Allowed(IEnumerable<object?>values){return values.All(value=>{if(value is not Dictionary<string,object?>table)return true;
        // Any table with x, y, width or height is a rectangle; missing or non-number values become
        // NaN and fail every comparison. On 1920 by 1080, x=1 with width=1920 fails because 1921 >
        // 1920. Tables inside a rectangle are not visited.
        if(table.ContainsKey("x")||table.ContainsKey("y")||table.ContainsKey("width")||table.ContainsKey("height")){var x=Number("x");var y=Number("y");var w=Number("width");var h=Number("height");count++;return x>=0&&y>=0&&w>0&&h>0&&x+w<=width&&y+h<=height;}
        return Allowed(table.Values);
        double Number(string key){if(table.TryGetValue(key,out var found)&&found is double number)return number;return double.NaN;}
      });}
    }
    catch(Exception error)when(error is InvalidDataException or FormatException or OverflowException or KeyNotFoundException or InvalidCastException or ArgumentException){return false;}
  }
  private static InvalidDataException Bad()=>new("Unsupported monitor declaration");
  private string Current=>at<tokens.Count?tokens[at]:"";
  private bool Eat(string value){if(Current!=value)return false;at++;return true;}private void Need(string value){if(!Eat(value))throw Bad();}
  private string Name(){if(!Regex.IsMatch(Current,@"\A[A-Za-z_][A-Za-z0-9_]{0,63}\z"))throw Bad();return tokens[at++];}
  private void Document(){
    var assigned=new HashSet<string>(StringComparer.Ordinal);var viewports=false;
    while(Current!=""){var name=Name();Need("=");if(!assigned.Add(name))throw Bad();
      // The `_` statement must be exactly `function(p) return p end`, with an optional semicolon
      // before `end`.
      if(name=="_"){Need("function");Need("(");Need("p");Need(")");Need("return");Need("p");Eat(";");Need("end");}
      else{if(name!="name"&&name!="Description"&&name!="description"&&name!="Viewports"&&name!="GU_MAIN_VIEWPORT"&&name!="UIMainView"&&!Regex.IsMatch(name,@"\A[A-Z][A-Z0-9_]{0,63}\z"))throw Bad();Value();if(name=="Viewports")viewports=true;}
      Eat(";");
    }
    if(!viewports)throw Bad();
  }
  private void Value(int depth=0){if(depth>32||++nodes>LuaData.MaxNodes)throw Bad();
    if(Eat("{")){var names=new HashSet<string>(StringComparer.Ordinal);
      while(!Eat("}")){string name;if(Eat("[")){name=Current;if(name.Length==0)throw Bad();at++;Need("]");}else name=Name();if(!names.Add(name))throw Bad();Need("=");Value(depth+1);if(Eat("}"))return;if(!Eat(",")&&!Eat(";"))throw Bad();}
      return;
    }
    if(Current.StartsWith("\"",StringComparison.Ordinal)||Current.StartsWith("'",StringComparison.Ordinal)){at++;values++;return;}
    if(Eat("_")){Need("(");if(!Current.StartsWith("\"",StringComparison.Ordinal)&&!Current.StartsWith("'",StringComparison.Ordinal))throw Bad();at++;Need(")");values++;return;}
    Expression(depth+1);values++;
  }
  /// <summary>
  /// Operators are taken right-recursively without precedence, each with an optional leading minus;
  /// every further operand adds one to depth, so long chains hit the same 32-level limit.
  /// </summary>
  private void Expression(int depth){if(depth>32||++nodes>LuaData.MaxNodes)throw Bad();
    Eat("-");
    if(Eat("(")){Expression(depth+1);Need(")");}
    else if(Eat("screen")){Need(".");var field=Name();if(field!="width"&&field!="height"&&field!="aspect")throw Bad();}
    else if(Eat("Viewports")){Need(".");Name();}
    else{if(!Regex.IsMatch(Current,@"\A\d+(?:\.\d*)?(?:[eE][+-]?\d+)?\z"))throw Bad();at++;}
    if(Current=="+"||Current=="-"||Current=="*"||Current=="/"){at++;Expression(depth+1);}  }
}
