// SupportStorage installed-evidence and accounting containment
using Microsoft.Win32.SafeHandles;
using GALREDOR.Protocol;
using System.Diagnostics;
namespace GALREDOR.Infrastructure;
public sealed partial class SupportStorage{
/// <summary>
/// Queues only the evidence entries marked InstalledByOPS under a rooted target, keyed by a profile
/// id built from the first 24 characters of a hash of the upper-cased full target path. Two
/// spellings of one target that differ only in case therefore share an id. By default it also
/// registers the target's work and recovery roots.
/// </summary>
private void QueueInstalled(string target,IEnumerable<FileEvidence> files,bool historical=true){
if(string.IsNullOrEmpty(target)||!Path.IsPathRooted(target))return;
// Hashing the upper-invariant full path means a relative spelling and a differently cased spelling
// of the same folder map to the same area.
string id=Wire.Hash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(target).ToUpperInvariant()))[..24];if(historical)AddHistoricalWork(target,id);
foreach(FileEvidence file in files.Where(f=>f.InstalledByOPS)){
// installedPaths makes each resolved path queue once, even when several targets list it. A path
// that fails to resolve is counted in OmittedInstalledEvidence instead of stopping the loop.
try{string path=SafePaths.Resolve(target,file.Path);if(installedPaths.Add(path))installedFiles.Enqueue(Tuple.Create(id,path,file));}catch(Exception ex)when(ex is not OutOfMemoryException){report.OmittedInstalledEvidence++;}}}
/// <summary>
/// Drains the queue until it is empty, maximumEntries items are done or the time limit passes, so a
/// call with maximumEntries 2 handles at most two files. Each file counts toward its profile's
/// InstalledContent area only if it exists, is not a reparse point and opens to a handle whose
/// identity matches the recorded evidence. Area Complete flags are set only once the queue is
/// empty, and only for areas with no errors and no skipped links.
/// </summary>
private void MeasureInstalled(int maximumEntries,Stopwatch clock,int maximumMilliseconds){while(installedFiles.Count>0&&maximumEntries-->0&&clock.ElapsedMilliseconds<maximumMilliseconds){Tuple<string,string,FileEvidence> item=installedFiles.Dequeue();SupportStorageArea? area=report.Areas.FirstOrDefault(a=>a.Role=="InstalledContent"&&a.ProfileId==item.Item1);if(area==null){area=new SupportStorageArea{Role="InstalledContent",ProfileId=item.Item1,Category="OwnedFiles"};report.Areas.Add(area);}try{using IDisposable pins=NativeFiles.PinAncestors(Path.GetDirectoryName(item.Item2)!,false);var info=new FileInfo(item.Item2);if(!info.Exists){area.Errors++;report.MissingInstalledFiles++;continue;}area.Exists=true;if((info.Attributes&FileAttributes.ReparsePoint)!=0){area.SkippedLinks++;continue;}using(SafeFileHandle h=NativeFiles.OpenUnbrokered(info.FullName,0x80,7,3,2*1024*1024)){if(h.IsInvalid||NativeFiles.Identity(h)!=item.Item3.Identity){area.Errors++;continue;}}long length=info.Length;area.Files++;area.LogicalBytes+=length;AccountFile(info,area,"Content","InstalledByOPS",length);}catch(Exception ex)when(ex is not OutOfMemoryException){area.Errors++;area.LastErrorHResult=ex.HResult;}}if(installedFiles.Count==0)foreach(SupportStorageArea area in report.Areas.Where(a=>a.Role=="InstalledContent"))area.Complete=area.Errors==0&&area.SkippedLinks==0;}
/// <summary>
/// Adds the target's .GALREDOR folder as a TargetWork root unless SamePath finds it already listed.
/// Past 512 roots the root is dropped and counted as omitted. The recovery root is added only when
/// the work root itself was new.
/// </summary>
private void AddHistoricalWork(string target,string profile){var full=Path.Combine(Path.GetFullPath(target),".GALREDOR");if(roots.Any(r=>SamePath(r.Path,full)))return;if(roots.Count>=512){report.OmittedInstalledEvidence++;return;}roots.Add(new(){Role="TargetWork",Path=full,Id=profile});report.Scopes.Add(new(){Role="TargetWork",ProfileId=profile});report.KnownRoots=roots.Count;AddPrivateRecoveryRoot(target,profile);}
private void AddPrivateRecoveryRoot(string target,string profile){var recovery=Path.Combine(Path.GetFullPath(target),".GALREDOR-Recovery");if(roots.Any(r=>SamePath(r.Path,recovery)))return;if(roots.Count>=512){report.OmittedInstalledEvidence++;return;}roots.Add(new(){Role="PrivateRecovery",Path=recovery,Id=profile});report.Scopes.Add(new(){Role="PrivateRecovery",ProfileId=profile});report.KnownRoots=roots.Count;}
/// <summary>
/// A lazy iterator that does nothing until enumerated. It reads an installation binding from each
/// distinct candidate folder, compared case-insensitively, and yields its rooted install and data
/// paths. A failed read is swallowed, so that candidate yields nothing. The fixed per-user, temp
/// and machine locations follow in every case.
/// </summary>
public static IEnumerable<SupportStorageRoot> KnownMachineRoots(string dataRoot,string installRoot){foreach(string candidate in new[]{dataRoot,installRoot,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GALREDOR"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GALREDOR_Preview")}.Distinct(StringComparer.OrdinalIgnoreCase)){InstallationBinding? binding=null;try{string bindingRoot=Path.Combine(candidate,"installation-binding");if(Directory.Exists(bindingRoot)){using var pins=NativeFiles.PinAncestors(bindingRoot,false);binding=new ProtectedLocalState(bindingRoot).Read<InstallationBinding>("binding.state");}}catch(Exception ex)when(ex is not OutOfMemoryException){}if(binding!=null){if(Path.IsPathRooted(binding.InstallPath))yield return new() {Role="LegacyInstallation",Path=binding.InstallPath};if(Path.IsPathRooted(binding.DataPath))yield return new() {Role="LegacyData",Path=binding.DataPath};}}string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
foreach(string p in new[]{"GALREDOR","GALREDOR_Preview"})yield return new(){Role="LegacyData",Path=Path.Combine(local,p)};
yield return new(){Role="LegacyInstallation",Path=Path.Combine(local,"Programs","GALREDOR")};
yield return new(){Role="UninstallRecovery",Path=Path.Combine(local,"GALREDOR-removal")};
yield return new(){Role="DiagnosticExports",Path=Path.Combine(local,"GALREDOR-Diagnose")};yield return new(){Role="DiagnosticExports",Path=Path.Combine(Path.GetTempPath(),"GALREDOR-Diagnose")};yield return new(){Role="TemporaryArtifacts",Path=Path.Combine(Path.GetTempPath(),"GALREDOR_removal")};
yield return new(){Role="FileServiceProgram",Path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"GALREDOR FileService")};yield return new(){Role="FileServiceState",Path=FileServicePolicyStore.MachineRoot};}}
