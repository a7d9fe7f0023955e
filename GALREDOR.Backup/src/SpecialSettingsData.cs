/*
 * Decides which Tacview and Twitch2DCS settings, and which fields of a `config` document, are
 * recognized and hold an acceptable value. Accepts requires the key to appear in Known's
 * whitelist, then checks the value's kind, text length and characters, port range, or the keys of
 * small numeric tables. The three keys Credential names appear in neither Known list, so Accepts
 * rejects them.
 */
using System;using System.Globalization;using System.Linq;
namespace GALREDOR.Backup;
internal static class SpecialSettingsData{
  internal static bool Credential(string module,string key)=>module=="Tacview"&&(key=="tacviewRealTimeTelemetryPassword"||key=="tacviewRemoteControlPassword")||module=="Twitch2DCS"&&key=="oauth";
  /// <summary>
  /// Text needs a string no longer than limit with no control characters or DEL; non-ASCII
  /// characters pass.
  /// </summary>
  private static bool Text(LuaValue v,int limit)=>v.Kind=="string"&&v.Scalar.Length<=limit&&v.Scalar.All(c=>c>=' '&&c!='\u007f');
  private static bool Keys(string names,string key)=>names.Split(' ').Contains(key,StringComparer.Ordinal);
  internal static bool Known(string module,string key){
    return module=="Tacview"&&Keys("tacviewAutoDiscardFlights tacviewBookmarkShortcut tacviewDataCaptureMode tacviewDebugMode tacviewExportPath tacviewFlightDataRecordingEnabled tacviewModuleEnabled tacviewMultiplayerFlightsAsClient tacviewMultiplayerFlightsAsHost tacviewPlaybackDelay tacviewRealTimeTelemetryEnabled tacviewRealTimeTelemetryPort tacviewRecordSimulationPauses tacviewRemoteControlEnabled tacviewRemoteControlPort tacviewSinglePlayerFlights tacviewTerrainExport",key)
      ||module=="Twitch2DCS"&&Keys("caps fontSize hideShowHotkey hostAddress isDebugMode isEnabled joinPartColor lockUIPosition messageColors port position selfColor showJoinPart timeout username",key);
  }
  /// <summary>
  /// Every key must come from the list and every value must be a number, but not all listed keys
  /// are required, so `{x=1}` passes for "x y".
  /// </summary>
  private static bool Vector(LuaValue v,string keys)=>v.Kind=="table"&&v.Fields.Count>0&&v.Fields.All(p=>Keys(keys,p.Key)&&p.Value.Kind=="number");
  internal static bool Accepts(string module,string key,LuaValue value){
    if(!Known(module,key))return false;
    if(module=="Tacview"){if(key=="tacviewExportPath")return Text(value,1024);
      // Ports are stored as strings of at most five characters that parse to an integer from 1 to
      // 65535.
      if(key.EndsWith("Port",StringComparison.Ordinal))return Text(value,5)&&int.TryParse(value.Scalar,out var port)&&port>=1&&port<=65535;
      if(key.EndsWith("Enabled",StringComparison.Ordinal)||key=="tacviewRecordSimulationPauses")return value.Kind=="boolean";
      return value.Kind=="number";
    }
    if(Keys("isDebugMode isEnabled lockUIPosition showJoinPart",key))return value.Kind=="boolean";
    if(Keys("fontSize port timeout",key))return value.Kind=="number";
    if(Keys("hideShowHotkey hostAddress username",key))return Text(value,260);
    if(key=="position")return Vector(value,"x y");
    if(Keys("joinPartColor selfColor",key))return Vector(value,"r g b");
    if(key=="messageColors")return value.Kind=="table"&&value.Fields.Count<=64&&value.Fields.All(p=>int.TryParse(p.Key,out _)&&Vector(p.Value,"r g b"));
    if(key=="caps")return value.Kind=="table"&&value.Fields.Count<=32&&value.Fields.All(p=>int.TryParse(p.Key,out _)&&Text(p.Value,128));
    return false;
  }
  /// <summary>
  /// Srs requires the variable `config` and only the four listed fields with their types; an empty
  /// table passes.
  /// </summary>
  internal static bool Srs(LuaDocument d)=>d.Variable=="config"&&d.Value.Fields.All(p=>
    (p.Key=="restoreAfterRestart"&&p.Value.Kind=="boolean")||(p.Key=="mode"&&Text(p.Value,32))||(p.Key=="hotkey"&&Text(p.Value,128))||(p.Key=="windowPosition"&&Vector(p.Value,"x y")));
}
