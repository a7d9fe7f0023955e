/*
 * Pairs the parsed variable name, empty for `return` chunks, with its root table.
 */
namespace GALREDOR.Backup;
public sealed class LuaDocument{public string Variable{get;}public LuaValue Value{get;}
  internal LuaDocument(string variable,LuaValue value){Variable=variable;Value=value;}
}
