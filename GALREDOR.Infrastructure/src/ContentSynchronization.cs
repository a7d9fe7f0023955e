/*
 * Supplies path helpers for content sources, a content variant of ModSynchronization that only
 * passes true as the extra base constructor flag, and a planned instance type whose id hashes the
 * lowercased package id together with the target id.
 */
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
/// <summary>
/// AnchorOffset returns the index of the first known anchor segment, ignoring the last segment. So
/// x/y/Mods/a.lua anchors at 2 and becomes Mods/a.lua; with no anchor, the path is unchanged.
/// </summary>
public static class ContentSourceLayout { public static bool IsContentAnchor(string name)=>new[]{"Bazar","CoreMods","Mods","Liveries"}.Contains(name,StringComparer.OrdinalIgnoreCase); public static int AnchorOffset(string path){var parts=path.Split('/');for(int index=0;index<parts.Length-1;index++)if(new[]{"SavedGames","DcsInstallation","Bazar","CoreMods","Mods","Liveries"}.Contains(parts[index],StringComparer.OrdinalIgnoreCase))return index;return 0;} public static string AnchoredPath(string path)=>string.Join("/",path.Split('/').Skip(AnchorOffset(path)));}
public sealed class ContentSynchronization:ModSynchronization { public ContentSynchronization(string stateRoot,string database,OPSConfiguration configuration,Func<bool> authorized,IGameGuard game):base(stateRoot,database,configuration,authorized,game,true){} }
public sealed class PlannedContentInstance { public string Id{get;} public PlannedContent Package{get;} public string TargetRoot{get;} public string TargetId{get;} public IReadOnlyList<string> Dependencies{get;} internal static string InstanceId(string package,string target)=>Wire.Hash(System.Text.Encoding.UTF8.GetBytes(package.ToLowerInvariant()+"\n"+target)); internal PlannedContentInstance(PlannedContent package,string root,string targetId,IEnumerable<string> dependencies){Package=package;TargetRoot=root;TargetId=targetId;Id=InstanceId(package.Id,targetId);Dependencies=Array.AsReadOnly(dependencies.ToArray());}}
