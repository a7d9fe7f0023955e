/*
 * Holds one parsed Lua value as a kind name with scalar text or a read-only string-keyed field
 * map, and renders it in canonical text. A private set marks numeric table keys so Canonical
 * writes them bare; WithFields keeps those marks only for keys still present.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
namespace GALREDOR.Backup;
public sealed class LuaValue{private readonly HashSet<string> numericKeys;
  public string Kind{get;}
  public string Scalar{get;}
  public IReadOnlyDictionary<string,LuaValue>Fields{get;}
  internal LuaValue(string kind,string scalar="",IDictionary<string,LuaValue>?fields=null,IEnumerable<string>?numericKeys=null){Kind=kind;Scalar=scalar;Fields=new ReadOnlyDictionary<string,LuaValue>(fields??new Dictionary<string,LuaValue>(StringComparer.Ordinal));this.numericKeys=new(numericKeys??[],StringComparer.Ordinal);}
  internal static LuaValue Table(IDictionary<string,LuaValue>fields,IEnumerable<string>?numericKeys=null)=>new("table","",fields,numericKeys);
  public static LuaValue StringValue(string value)=>new("string",value);
  public static LuaValue StringTable(IDictionary<string,LuaValue>fields)=>Table(fields);
  internal LuaValue WithFields(IDictionary<string,LuaValue>fields)=>new(Kind,Scalar,fields,numericKeys.Where(fields.ContainsKey));
  public string Canonical(){if(Kind=="string")return Quote(Scalar);if(Kind!="table")return Scalar;
    // Keys are sorted ordinally and always bracketed, e.g. `{b=1,"x"}` renders as
    // `{[1]="x",["b"]=1}`.
    return"{"+string.Join(",",Fields.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>"["+(numericKeys.Contains(x.Key)?x.Key:Quote(x.Key))+"]="+x.Value.Canonical()))+"}";}
  /// <summary>
  /// Other control characters and DEL become three-digit decimal escapes, such as `\001`, which the
  /// parser's decimal escape reads back.
  /// </summary>
  private static string Quote(string value){var b=new StringBuilder("\"");foreach(var c in value){if(c=='"'||c=='\\')b.Append('\\').Append(c);else if(c=='\n')b.Append("\\n");else if(c=='\r')b.Append("\\r");else if(c=='\t')b.Append("\\t");else if(c<' '||c==127)b.Append('\\').Append(((int)c).ToString("D3",System.Globalization.CultureInfo.InvariantCulture));else b.Append(c);}return b.Append('"').ToString();}
}
