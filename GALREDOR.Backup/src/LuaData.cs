/*
 * Parses a restricted Lua data chunk into a LuaDocument, either `return {...}` or a single table
 * assignment to a name, optionally followed by `return` of that same name. Parse checks the size
 * limit, decodes strict UTF-8 and drops a leading byte-order mark. A Parser then walks the text
 * with one shared cursor, skipping comments between tokens. Anything outside this grammar, or
 * beyond MaxDepth or MaxNodes, throws InvalidDataException.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Linq;using System.Text;
namespace GALREDOR.Backup;
public static class LuaData{public const int MaxBytes=4_194_304;public const int MaxNodes=100_000;public const int MaxDepth=32;
  /// <summary>
  /// The decoder is built to throw on invalid UTF-8 rather than substitute characters, so malformed
  /// bytes never reach the parser.
  /// </summary>
  public static LuaDocument Parse(byte[]bytes){if(bytes==null||bytes.Length>MaxBytes)throw new InvalidDataException("Backup data limit");var text=new UTF8Encoding(false,true).GetString(bytes);if(text.Length>0&&text[0]=='\uFEFF')text=text[1..];return new Parser(text).Document();}
  private sealed class Parser{private readonly string text;private int at,nodes;
    internal Parser(string text){this.text=text;}
    private InvalidDataException Bad()=>new("Unsupported configuration data syntax");
    private char Current=>at<text.Length?text[at]:'\0';
    private void Space(){while(true){while(char.IsWhiteSpace(Current))at++;
        // A `--[[` comment runs to the first `]]` and fails if there is none; any other `--`
        // comment runs to the end of the line; the loop repeats to consume consecutive comments.
        if(at+1<text.Length&&text[at]=='-'&&text[at+1]=='-'){at+=2;if(Current=='['&&at+1<text.Length&&text[at+1]=='['){at+=2;int end=text.IndexOf("]]",at,StringComparison.Ordinal);if(end<0)throw Bad();at=end+2;continue;}while(at<text.Length&&Current!='\n')at++;continue;}
        return;
      }}
    private bool Eat(char c){Space();if(Current!=c)return false;at++;return true;}
    private void Need(char c){if(!Eat(c))throw Bad();}
    private string Name(){Space();int s=at;if(Current!='_'&&!(Current is>='a' and<='z'or>='A' and<='Z'))throw Bad();at++;while(Current=='_'||Current is>='a'and<='z' or>='A'and<='Z'or>='0'and<='9')at++;return text[s..at];}
    internal LuaDocument Document(){string first=Name();string variable;LuaValue value;
      if(first=="return"){variable="";value=Value();}
      else{variable=first=="local"?Name():first;if(new[]{"function","require","do","while","for","if"}.Contains(variable,StringComparer.Ordinal))throw Bad();Need('=');value=Value();Eat(';');Space();if(at<text.Length&&(Name()!="return"||Name()!=variable))throw Bad();}
      Eat(';');Space();if(at!=text.Length||value.Kind!="table")throw Bad();return new LuaDocument(variable,value);
    }
    private LuaValue Value(int depth=0){if(depth>MaxDepth||++nodes>MaxNodes)throw Bad();Space();
      // numeric marks keys that came from number literals or positions so Canonical can write them
      // unquoted; positions count from 1.
      if(Current=='{'){at++;var fields=new Dictionary<string,LuaValue>(StringComparer.Ordinal);var numeric=new HashSet<string>(StringComparer.Ordinal);int index=1;
        while(!Eat('}')){Space();string key;LuaValue item;
          if(Eat('[')){var k=Value(depth+1);if(k.Kind!="string"&&k.Kind!="number")throw Bad();key=k.Scalar;if(k.Kind=="number")numeric.Add(key);Need(']');Need('=');item=Value(depth+1);}
          else{int before=at;key="";if(Current=='_'||Current>='a'&&Current<='z'||Current>='A'&&Current<='Z'){key=Name();if(!Eat('=')){at=before;key="";}}if(key.Length==0){key=(index++).ToString(CultureInfo.InvariantCulture);numeric.Add(key);}item=Value(depth+1);}if(fields.ContainsKey(key))throw Bad();fields.Add(key,item);
          if(Eat('}'))break;if(!Eat(',')&&!Eat(';'))throw Bad();}
        return LuaValue.Table(fields,numeric);}
      if(Current=='\'' || Current=='"')return new LuaValue("string",String());
      // Numbers are stored in round-trip form, so `1.50` becomes "1.5" and `1e3` becomes "1000";
      // infinite or NaN results are rejected.
      if(Current=='-'||Current is>= '0' and<='9'){int b=at;if(Current=='-')at++;while(Current is>='0'and<='9')at++;if(Current=='.'){at++;while(Current is>='0'and<='9')at++;}if(Current=='e'||Current=='E'){at++;if(Current=='+'||Current=='-')at++;while(Current is>='0'and<='9')at++;}if(!double.TryParse(text[b..at],NumberStyles.Float,CultureInfo.InvariantCulture,out var parsed)||double.IsInfinity(parsed)||double.IsNaN(parsed))throw Bad();return new LuaValue("number",parsed.ToString("R",CultureInfo.InvariantCulture));}
      string word=Name();if(word=="true"||word=="false")return new LuaValue("boolean",word);if(word=="nil")return new LuaValue("nil","nil");throw Bad();
    }
    private string String(){char q=Current;at++;var b=new StringBuilder();while(at<text.Length){char c=text[at++];
      // Raw line breaks and NUL are rejected; a backslash with one to three digits gives that
      // character code up to 255, so `\9` yields a tab.
      if(c==q)return b.ToString();if(c is'\n'or'\r'or'\0')throw Bad();if(c!='\\')b.Append(c);else{if(at>=text.Length)throw Bad();c=text[at++];switch(c){case'n':b.Append('\n');break;case'r':b.Append('\r');break;case't':b.Append('\t');break;case'\\':b.Append('\\');break;case'"':b.Append('"');break;case'\'':b.Append('\'');break;default:if(c is<'0'or>'9')throw Bad();int code=c-'0';for(int j=0;j<2&&Current is>='0'and<='9';j++)code=code*10+(text[at++]-'0');if(code>255)throw Bad();b.Append((char)code);break;}}}
      throw Bad();
    }
  }
}
