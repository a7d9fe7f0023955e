/*
 * Measures the file-service state root on its own, with a run limited to one second or 10000
 * visited entries. If the finished local scan found that scope unreadable, the service's own
 * report is fetched and its areas and versions replace the local ones. Snapshot hands out an
 * encoded and decoded object instead of the live report.
 */
namespace GALREDOR.Infrastructure;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using GALREDOR.Protocol;
public sealed partial class SupportStorage {
 private sealed class PrivateRecoveryLocation {public string Operation{get;set;}="";public string Profile{get;set;}="";public string ProfileIdentity{get;set;}="";}
 private SupportStorage(string serviceRoot){roots.Add(new(){Role="FileServiceState",Path=Path.GetFullPath(serviceRoot)});ConfigureRoots(null);}
 /// <summary>
 /// Returns the last report even when the limits stop the scan before Finished.
 /// </summary>
 internal static SupportStorageReport MeasureServiceState(string root){using SupportStorage storage=new(root);Stopwatch clock=Stopwatch.StartNew();SupportStorageReport result;do{result=storage.Advance();}while(!storage.Finished&&clock.ElapsedMilliseconds<1000&&result.VisitedEntries<10000);return result;}
 /// <summary>
 /// A remote report is used only if it has schema 2, at most 64 areas and 64 versions, all with the
 /// FileServiceState role. Its areas stay incomplete unless the remote scan finished. IO, access
 /// and Win32 failures leave the local report unchanged.
 /// </summary>
 public void ReadServiceState(){if(!Finished||!report.Scopes.Any(s=>s.Role=="FileServiceState"&&s.State=="Unreadable"))return;try{SupportStorageReport? remote=ContentFileAccess.Call(new(){Action="Storage"}).Storage;if(remote==null||remote.Schema!=2||remote.Areas.Count>64||remote.Areas.Any(a=>a.Role!="FileServiceState")||remote.Versions.Count>64||remote.Versions.Any(v=>v.Role!="FileServiceState"))return;Root root=roots.Single(r=>r.Role=="FileServiceState");report.Areas.RemoveAll(a=>a.Role=="FileServiceState");report.Versions.RemoveAll(a=>a.Role=="FileServiceState");foreach(SupportStorageArea area in remote.Areas){area.ProfileId=root.Id;area.Complete&=remote.Finished;report.Areas.Add(area);}foreach(SupportStorageVersion version in remote.Versions){version.ProfileId=root.Id;report.Versions.Add(version);}UpdateTotals();}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or Win32Exception){}}
 public SupportStorageReport Snapshot()=>Wire.Decode<SupportStorageReport>(Wire.Encode(report))!;
}
