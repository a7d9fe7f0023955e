/*
 * Moves a package's staged files into a target directory under a saved journal, so that an
 * interrupted install, or a committed one, can be undone by replaying that journal backwards.
 * Install checks that the staging area and any existing files belong to this package. It then
 * records one change per file (old file to a numbered backup, staged file to the target), saves
 * the journal and performs the renames. Last, it writes the package ledger and marks the journal
 * Committed. RollbackLatest and Recover share RecoverCore, which reverses those renames;
 * FileVerificationWork runs a verify callback over files, concurrently only on fixed disks.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;
public sealed class FileTransactions
{
 /// <summary>
 /// stateRoot and work hold full paths; checkpoint, when supplied, receives a label after each
 /// saved or moved step, such as "Prepared" or "OldMoved:0".
 /// </summary>
 private readonly ProtectedLocalState state;private readonly string stateRoot,work;private readonly IGameGuard game;private readonly Action<string>? checkpoint;
 /// <summary>
 /// The empty using block only runs NativeFiles.PinOrCreateAncestors on the work path and releases
 /// the pin at once.
 /// </summary>
 public FileTransactions(string stateRoot,string workRoot,IGameGuard game,Action<string>? checkpoint=null){this.stateRoot=Path.GetFullPath(stateRoot);state=new(stateRoot);work=Path.GetFullPath(workRoot);using(NativeFiles.PinOrCreateAncestors(work)){}this.game=game;this.checkpoint=checkpoint;}
 public PackageEvidence Install(string targetRoot,string operation,ContentManifest manifest)=>DiagnosticTrace.Run(DiagnosticWorkflow.Mutation,()=>InstallLoggedCore(targetRoot,operation,manifest));
 /// <summary>
 /// The install is refused while state records pending files or a pending removal for the target;
 /// the mod-group pin on the manifest's resolved root lasts for the whole install.
 /// </summary>
 private PackageEvidence InstallLoggedCore(string targetRoot,string operation,ContentManifest manifest){using(ContentMutationSafety.Enter(stateRoot,targetRoot))using(ModGroupTransactions.PinLegacyMutation(state,targetRoot,SafePaths.Resolve(targetRoot,manifest.Root))){ContentMutationSafety.RequireNoPendingFiles(state,targetRoot);ContentMutationSafety.RequireNoPendingRemoval(state,targetRoot);return InstallCore(targetRoot,operation,manifest);}}
 private PackageEvidence InstallCore(string targetRoot,string operation,ContentManifest manifest)
 {
  PackageStaging.Validate(manifest);CheckOperation(operation);string key=PackageStaging.Key(targetRoot,manifest.Id);
  // A journal in any phase other than Committed or RolledBack is an install that stopped midway,
  // and Recover or RollbackLatest must finish it first.
  var existing=state.Read<FileJournal>(key+".files");if(existing!=null&&existing.Phase!="Committed"&&existing.Phase!="RolledBack")throw new IOException("Interrupted installation requires recovery");
  string target=SafePaths.Resolve(targetRoot,manifest.Root);
  // Slashes are normalised before comparing; any recorded package with a different id whose target
  // overlaps this one blocks the install.
  foreach(var other in state.ReadAll<PackageEvidence>(".package"))if(other.PackageId!=manifest.Id&&ContentClient.Overlaps(other.TargetPath.Replace('\\','/'),target.Replace('\\','/')))throw new IOException("Another package already manages an overlapping target");
  string staged=SafePaths.Resolve(work,operation+"/new"),backup=SafePaths.Resolve(work,operation+"/previous-files");
  // Staging, backup and target must share a path root, so the later renames stay within one
  // volume.
  if(Path.GetPathRoot(target)!=Path.GetPathRoot(work))throw new IOException("Staging must use target volume");
  using(game.Acquire())
  using(NativeFiles.PinOrCreateAncestors(target))
  using(NativeFiles.PinAncestors(staged,false))
  using(NativeFiles.PinOrCreateAncestors(backup))
   {
  // The .stage evidence must name this package, version and staged path, and the staged
  // directory's current identity, or the staging is rejected.
  var evidence=state.Read<PackageEvidence>(operation+".stage")??throw new IOException("Missing staging ownership evidence");
  using(var s=new DirectoryPin(staged,false,false))if(!evidence.InstalledByOPS||evidence.PackageId!=manifest.Id||evidence.Version!=manifest.Version||evidence.TargetPath!=staged||evidence.RootIdentity!=s.Identity)throw new IOException("Staging ownership does not match this operation");
  // An empty recorded RootIdentity skips this check; otherwise a target whose identity differs
  // from the recorded one counts as replaced.
  var before=state.Read<PackageEvidence>(key+".package");using(var t=new DirectoryPin(target,false,false))if(before!=null&&before.RootIdentity!=""&&t.Identity!=before.RootIdentity)throw new IOException("Package root was replaced");
  var after=new PackageEvidence{PackageId=manifest.Id,Version=manifest.Version,TargetPath=target,InstalledByOPS=true};
  using(var targetIdentity=new DirectoryPin(target,false,false))after.RootIdentity=targetIdentity.Identity;
  var j=new FileJournal{TargetRoot=Path.GetFullPath(targetRoot),Operation=operation,Before=before,After=after};
  var pins=new List<IDisposable>();
  try{
   foreach(var file in manifest.Files){
    var destination=SafePaths.Resolve(target,file.Path);pins.Add(NativeFiles.PinOrCreateAncestors(Path.GetDirectoryName(destination)!));
    // previous is the earlier install's record for the same path, matched case-insensitively.
    var previous=before?.Files.FirstOrDefault(f=>f.Path.Equals(file.Path,StringComparison.OrdinalIgnoreCase));
    FileEvidence? old=null;bool existingFile=File.Exists(destination);
    if(existingFile){
     var current=Capture(destination,file.Path,false);var owned=before?.InstalledByOPS==true&&previous is{InstalledByOPS:true}&&Same(previous,current);
     // A file already matching the manifest entry stays in place with no change recorded, and it
     // keeps ownership only if the previous install owned it and it is unchanged since.
     if(current.Size==file.Size&&current.Hash.Equals(file.Sha256,StringComparison.OrdinalIgnoreCase)){current.InstalledByOPS=owned;after.Files.Add(current);continue;}
     // Differing content is replaced only if this package owned it; the current file becomes the
     // Before side and will be moved to backup.
     if(!owned)throw new IOException("Different private file preserved");old=current;old.InstalledByOPS=true;
    }else if(Directory.Exists(destination))throw new IOException("Private directory conflicts with file");
    var from=SafePaths.Resolve(staged,file.Path);pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(from)!,false));var evidenceFile=Capture(from,file.Path,true);
    var stagedOwner=evidence.Files.SingleOrDefault(f=>f.Path.Equals(file.Path,StringComparison.OrdinalIgnoreCase));if(stagedOwner is null||!stagedOwner.InstalledByOPS||!Same(stagedOwner,evidenceFile))throw new IOException("Staged file ownership changed");
    if(evidenceFile.Size!=file.Size||!evidenceFile.Hash.Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("Staging differs from manifest");
    // Backup names are the change index padded to eight digits, so the fourth change uses
    // previous-files/00000003; RecoverCore rebuilds these names to validate the journal.
    after.Files.Add(evidenceFile);j.Changes.Add(new(){Target=destination,Staged=from,Backup=Path.Combine(backup,j.Changes.Count.ToString("D8")),Before=old,After=evidenceFile});
   }
   // Files owned by the previous install but missing from the new manifest get a removal change
   // with only Before set. Opening and closing an OwnedFilePin checks that the file on disk still
   // matches that record. Files already gone are skipped.
   if(before?.InstalledByOPS==true)foreach(var f in before.Files.Where(f=>f is{InstalledByOPS:true}&&!after.Files.Any(n=>n.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase)))){var destination=SafePaths.Resolve(target,f.Path);pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(destination)!,false));if(File.Exists(destination)){using(new OwnedFilePin(destination,f)){}j.Changes.Add(new(){Target=destination,Backup=Path.Combine(backup,j.Changes.Count.ToString("D8")),Before=f});}}
   // The journal is saved before any rename, so a stop at any later checkpoint can be reversed;
   // for each change, the old file goes to backup before the staged file takes its place.
   Save(key,j);checkpoint?.Invoke("Prepared");for(int i=0;i<j.Changes.Count;i++){var c=j.Changes[i];if(c.Before!=null)using(var old=new OwnedFilePin(c.Target,c.Before))old.Rename(c.Backup);checkpoint?.Invoke("OldMoved:"+i);if(c.After!=null)using(var add=new OwnedFilePin(c.Staged!,c.After))add.Rename(c.Target);checkpoint?.Invoke("NewMoved:"+i);}
   // The ledger is written before the journal turns Committed, so a stop between the two leaves a
   // journal that recovery still processes.
   state.Write(key+".package",after);checkpoint?.Invoke("LedgerWritten");j.Phase="Committed";Save(key,j);return after;
  }finally{for(int i=pins.Count-1;i>=0;i--)pins[i].Dispose();}
  }
 }
 public void RollbackLatest(string targetRoot,string packageId)=>DiagnosticTrace.Run(DiagnosticWorkflow.Recovery,()=>RollbackLoggedCore(targetRoot,packageId));
 private void RollbackLoggedCore(string targetRoot,string packageId){using(ContentMutationSafety.Enter(stateRoot,targetRoot))using(CheckModReservation(targetRoot,packageId,true)){RollbackLatestCore(targetRoot,packageId);return;}}
 /// <summary>
 /// A Committed journal is first marked RollbackRequested and saved, because RecoverCore ignores
 /// terminal phases; an already RolledBack journal makes this do nothing.
 /// </summary>
 private void RollbackLatestCore(string targetRoot,string packageId){string key=PackageStaging.Key(targetRoot,packageId);var j=state.Read<FileJournal>(key+".files")??throw new IOException("No rollback journal");if(j.Phase=="RolledBack")return;if(j.Phase=="Committed"){j.Phase="RollbackRequested";Save(key,j);}RecoverCore(targetRoot,packageId);}
 public void Recover(string targetRoot,string packageId){using(ContentMutationSafety.Enter(stateRoot,targetRoot)){using(CheckModReservation(targetRoot,packageId,false))RecoverCore(targetRoot,packageId);}}
 /// <summary>
 /// Pending removals block only a rollback or the recovery of an unfinished journal. The pin uses
 /// the journal's recorded target path, or null when no journal exists.
 /// </summary>
 private IDisposable CheckModReservation(string targetRoot,string packageId,bool rollback){var journal=state.Read<FileJournal>(PackageStaging.Key(targetRoot,packageId)+".files");if(rollback||(journal is not null&&journal.Phase!="Committed"&&journal.Phase!="RolledBack"))ContentMutationSafety.RequireNoPendingRemoval(state,targetRoot);return ModGroupTransactions.PinLegacyMutation(state,targetRoot,journal?.After.TargetPath);}
 private void RecoverCore(string targetRoot,string packageId)
 {
  // Nothing is done when there is no journal or it is already terminal.
  string key=PackageStaging.Key(targetRoot,packageId);var journal=state.Read<FileJournal>(key+".files");if(journal is null||journal.Phase=="Committed"||journal.Phase=="RolledBack")return;
  // The journal must belong to this full target root and package id.
  CheckOperation(journal.Operation);if(journal.TargetRoot!=Path.GetFullPath(targetRoot)||journal.After.PackageId!=packageId)throw new IOException("Invalid transaction journal");
  string staged=SafePaths.Resolve(work,journal.Operation+"/new"),backup=SafePaths.Resolve(work,journal.Operation+"/previous-files");
  using(game.Acquire())
  using(NativeFiles.PinAncestors(journal.After.TargetPath,false))
  using(NativeFiles.PinAncestors(backup,false))
  {
   // Files are never moved back into a directory whose identity differs from the one recorded at
   // install time.
   using(var root=new DirectoryPin(journal.After.TargetPath,false,false))if(root.Identity!=journal.After.RootIdentity)throw new IOException("Recovery preserves replaced directory");
   // Changes are undone in the reverse of the order they were applied.
   for(int i=journal.Changes.Count-1;i>=0;i--)
   {
    var c=journal.Changes[i];FileEvidence identity=c.After??c.Before??throw new IOException("Empty change");
    // Every recorded path must equal what InstallCore derives for that entry and index, so a
    // journal cannot direct files anywhere else.
    if(c.Target!=SafePaths.Resolve(journal.After.TargetPath,identity.Path)||c.Backup!=Path.Combine(backup,i.ToString("D8"))||(c.After!=null&&c.Staged!=SafePaths.Resolve(staged,identity.Path)))throw new IOException("Invalid recovery path");
    using(NativeFiles.PinAncestors(Path.GetDirectoryName(c.Target)!,false)){
    // If the target holds the installed file, it goes back to staging. If it matches neither the
    // installed file nor the previous one, recovery stops. If the target is absent, the staged
    // file was never moved in or has already been moved back.
    if(c.After!=null&&File.Exists(c.Target)){var current=Capture(c.Target,identity.Path,true);if(Same(current,c.After)){using(NativeFiles.PinAncestors(Path.GetDirectoryName(c.Staged)!,false))using(var added=new OwnedFilePin(c.Target,c.After))added.Rename(c.Staged);}else if(c.Before==null||!Same(current,c.Before))throw new IOException("Recovery preserves private replacement");}
    // The previous file returns from backup if it is there; otherwise it must still sit at the
    // target, meaning its move to backup had not yet happened.
    if(c.Before!=null){if(File.Exists(c.Backup))using(var old=new OwnedFilePin(c.Backup,c.Before))old.Rename(c.Target);else using(new OwnedFilePin(c.Target,c.Before)){}}
   }
   }
   // Without earlier evidence, an owned record with no files is written, keeping the recorded root
   // path and identity.
   state.Write(key+".package",journal.Before??new PackageEvidence{PackageId=packageId,TargetPath=journal.After.TargetPath,RootIdentity=journal.After.RootIdentity,InstalledByOPS=true});
   journal.Phase="RolledBack";Save(key,journal);
  }
 }
 /// <summary>
 /// Terminal phases use state.Write and other phases state.WriteCheckpoint; either way the
 /// per-operation history copy is written before the package's .files journal.
 /// </summary>
 private void Save(string key,FileJournal journal){if(journal.Phase=="Committed"||journal.Phase=="RolledBack"){state.Write(journal.Operation+".history",journal);checkpoint?.Invoke("HistorySaved:"+journal.Phase);state.Write(key+".files",journal);}else{state.WriteCheckpoint(journal.Operation+".history",journal);checkpoint?.Invoke("HistorySaved:"+journal.Phase);state.WriteCheckpoint(key+".files",journal);}}
 /// <summary>
 /// The file is opened with FileShare.Read, so no writer can hold it while it is hashed; files with
 /// more than one hard link or with attribute bit 1024 set are rejected.
 /// </summary>
 private static FileEvidence Capture(string path,string relative,bool owned){SafePaths.EnsureNoReparsePoints(path);using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);var handle=NativeFiles.Info(s.SafeFileHandle);if(handle.Links!=1||(handle.Attributes&1024u)!=0)throw new IOException("Linked content is not supported");return new(){Path=relative,Identity=NativeFiles.Identity(s.SafeFileHandle),Hash=Wire.Hash((Stream)s),Size=s.Length,InstalledByOPS=owned};}
 /// <summary>
 /// Hashes are compared ordinally here, while comparisons against manifest hashes ignore case.
 /// </summary>
 private static bool Same(FileEvidence a,FileEvidence b)=>a.Identity==b.Identity&&a.Size==b.Size&&a.Hash==b.Hash;
 /// <summary>
 /// Operation ids must be exactly 64 lowercase hexadecimal characters, and uppercase letters are
 /// rejected; they become directory names under the work root and state keys.
 /// </summary>
 private static void CheckOperation(string id){if(id.Length!=64||id.Any(c=>!"0123456789abcdef".Contains(c)))throw new IOException("Invalid operation identifier");}
}
public static class FileVerificationWork
{
 /// <summary>
 /// UNC roots, and roots whose drive type cannot be read, fall back to sequential verification. On
 /// a fixed disk, files over 4194304 bytes (4 MiB) are verified one at a time first. Smaller ones
 /// then go through BoundedWork.RunAsync with 2, and the call blocks until it completes. files is
 /// enumerated twice on that path, so it must yield the same items each time.
 /// </summary>
 public static void Run<T>(IEnumerable<T> files,string root,Func<T,long> size,Action<T> verify,CancellationToken ct){bool fixedDisk=false;try{fixedDisk=!root.StartsWith(@"\\",StringComparison.Ordinal)&&new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).DriveType==DriveType.Fixed;}catch(IOException){}catch(UnauthorizedAccessException){}if(!fixedDisk){foreach(var file in files){ct.ThrowIfCancellationRequested();verify(file);}return;}foreach(var file in files.Where(f=>size(f)>4194304))
 {ct.ThrowIfCancellationRequested();verify(file);} BoundedWork.RunAsync(files.Where(f=>size(f)<=4194304),2,(file,token)=>{token.ThrowIfCancellationRequested();verify(file);return Task.CompletedTask;},ct).GetAwaiter().GetResult();}
}
