/*
 * Deletes leftover staging and journal artifacts for the app, helper and update-runner areas,
 * keeping what rollback may still need. All work runs under a global gate keyed on bootstrap
 * state. It returns 0 at once if either bootstrap update state is in a phase other than Healthy or
 * RolledBack. For each state and work directory pair that exists, it builds a set of operation ids
 * to keep and passes it to OwnedArtifacts.CleanupRetaining.
 */
using System.Collections.Concurrent;

namespace GALREDOR.Infrastructure;
/// <summary>Removal of owned revisions outside retained rollback evidence.</summary>
public static class ApplicationStorageMaintenance {
  /// <summary>
  /// The data format is checked before the borrowed run starts, so an old layout is never cleaned.
  /// </summary>
  public static Task<int> RunAsync(ApplicationInstallationLease binding,string installation,string data,CancellationToken cancellation=default){
    binding.RequireCurrentDataFormat();
    return binding.RunBorrowedAsync(installation,data,()=>RunCore(installation,cancellation));
  }
  internal static int Run(string installation) => RunCore(installation,CancellationToken.None);
  private static int RunCore(string installation,CancellationToken cancellation){
    cancellation.ThrowIfCancellationRequested();
    // Normalising the path and dropping the trailing backslash lets the later journal TargetRoot
    // equality check and the work-prefix match compare exactly.
    installation=Path.GetFullPath(installation).TrimEnd('\\');ApplicationSetupTransaction.RequireStable(installation);
    var bootstrap=Path.Combine(installation,"bootstrap-state");
    using(new LocalOperationGate("Global\\GALREDOR.ApplicationUpdate.",bootstrap)){
      var bootstrapState=new ProtectedLocalState(bootstrap);
      foreach(var name in new[]{"app-update.state","app-assigned-update.state"}) {
        var s=bootstrapState.Read<UpdateState>(name);
        // An update still in progress may need everything on disk, so nothing is touched.
        if(s is not null&&s.Phase!="Healthy"&&s.Phase!="RolledBack")return 0;
      }
      var removed=0;
      // Each triple lists the state directory, the work directory and the package id whose
      // evidence it owns.
      foreach(var pair in new[]{new[]{"bootstrap-state","updates","cyvato-ops-app"},new[]{"helper-state","helper-updates","cyvato-ops-helper"},new[]{"update-runners\\state","update-runners\\files","cyvato-ops-helper"}}){
        cancellation.ThrowIfCancellationRequested();
        var state=Path.Combine(installation,pair[0]);var work=Path.Combine(installation,pair[1]);
        if(Directory.Exists(state)&&Directory.Exists(work)) {
          var owner=new ProtectedLocalState(state);var keep=new HashSet<string>(StringComparer.Ordinal);
          string StageOperation(PackageEvidence stage){
            // A stage target must be work\<64 lowercase hex>\new, and that hex folder name is the
            // operation id. Any other shape throws and stops the whole run.
            var parts=stage.TargetPath.StartsWith(work+"\\",StringComparison.OrdinalIgnoreCase)?stage.TargetPath[(work.Length+1)..].Split('\\'):[];
            if(parts.Length!=2||parts[1]!="new"||parts[0].Length!=64||parts[0].Any(c=>!"0123456789abcdef".Contains(c)))throw new IOException("Unexpected application staging evidence");
            return parts[0];
          }
          // Only the two newest stages are kept, by parsed version and then by operation id. A
          // version string Version.Parse cannot read throws.
          foreach(var stage in owner.ReadAll<PackageEvidence>(".stage").Where(s=>s.PackageId==pair[2]).OrderByDescending(s=>Version.Parse(s.Version)).ThenByDescending(StageOperation,StringComparer.Ordinal).Take(2)) {
            keep.Add(StageOperation(stage));
          }
          foreach(var journal in owner.ReadAll<FileJournal>(".files")) {
            var closed=journal.Phase=="Committed"||journal.Phase=="RolledBack";
            // An open or foreign journal throws before this pair is cleaned, but pairs already
            // cleaned stay cleaned.
            if(journal.TargetRoot!=installation||journal.After.PackageId!=pair[2]||!closed)throw new IOException("Unfinished application transaction preserved");
            keep.Add(journal.Operation);
          }
          if(pair[0]=="bootstrap-state") foreach(var name in new[]{"app-update.state","app-assigned-update.state"}){var s=bootstrapState.Read<UpdateState>(name);if(s!=null)keep.Add(s.Operation);}
          if(pair[0]=="update-runners\\state"){
            var runner=owner.Read<ApplicationRunner>("application-launcher.runner");if(runner!=null)keep.Add(runner.Stage);
            foreach(var name in new[]{"app-update.state","app-assigned-update.state"}){var s=bootstrapState.Read<UpdateState>(name);if(s!=null){var r=owner.Read<ApplicationRunner>(s.Operation+".runner");if(r!=null)keep.Add(r.Stage);}}
          }
          // The return counts pairs processed, not files deleted.
          OwnedArtifacts.CleanupRetaining(state,work,keep,true,cancellation);removed++;
        }
      }
      return removed;
    }
  }
}
