/*
 * Wraps the updater's apply, health-confirm and recovery steps in the locks and records each one
 * needs. Each entry takes the installation lease, then a content hold on the data root, and then
 * opens a diagnostic session. These are disposed in reverse order on return or throw. Confirm and
 * recovery record Started first. On success they record a result from a fresh Inspect snapshot. On
 * failure they record it from the earlier snapshot with the exception, then rethrow.
 */
namespace GALREDOR.Infrastructure;
public static class ApplicationUpdateCoordinator {
  public static UpdateState Apply(string dataRoot,ApplicationUpdater updater,bool confirmed){
    // Missing confirmation throws before any lease or hold is taken.
    if(!confirmed) throw new InvalidOperationException("Update requires confirmation");using var currentFormat=ApplicationInstallationLease.Acquire(updater.InstallationRoot,dataRoot);currentFormat.RequireCurrentDataFormat();using var hold=ContentManagement.HoldForApplicationUpdate(dataRoot);using var diagnostic=DiagnosticSession.TryOpen(dataRoot,"Applying");
    updater.BindAssignmentData(dataRoot);return updater.Apply(true);
  }
  public static void ConfirmHealthy(string dataRoot,ApplicationUpdater updater,string nonce){
    using var currentFormat=ApplicationInstallationLease.Acquire(updater.InstallationRoot,dataRoot);currentFormat.RequireCurrentDataFormat();using var hold=ContentManagement.HoldForApplicationUpdate(dataRoot);using var diagnostic=DiagnosticSession.TryOpen(dataRoot,"Healthy");
    var attempt=updater.Inspect();if(attempt is not null)UpdateDiagnostics.Record(updater.InstallationRoot,attempt,UpdateDiagnosticStage.Confirm,UpdateDiagnosticResult.Started);
    try{updater.ConfirmHealthy(nonce);if(attempt is not null)UpdateDiagnostics.Record(updater.InstallationRoot,updater.Inspect(),UpdateDiagnosticStage.Confirm,UpdateDiagnosticResult.Passed);}
    catch(Exception e){if(attempt is not null)UpdateDiagnostics.Record(updater.InstallationRoot,attempt,UpdateDiagnosticStage.Confirm,UpdateDiagnosticResult.Failed,e);throw;}
  }
  public static void Recover(string dataRoot,ApplicationUpdater updater){
    using var binding=ApplicationInstallationLease.Acquire(updater.InstallationRoot,dataRoot);
    // The data format is checked only when recovery is needed, and only then is a RollingBack
    // session opened.
    if(updater.RequiresRecovery())binding.RequireRecoveryDataFormat();using var hold=ContentManagement.HoldForApplicationUpdate(dataRoot);using var diagnostic=updater.RequiresRecovery()?DiagnosticSession.TryOpen(dataRoot,"RollingBack"):null;
    var attempt=updater.Inspect();var recovering=updater.RequiresRecovery();
    // Interrupted is added only when no earlier entry for this operation has a result other than
    // None, Passed or RetrySuppressed.
    if(recovering&&attempt!=null){if(!UpdateDiagnostics.Read(updater.InstallationRoot).Entries.Exists(e=>e.Operation==attempt.Operation&&e.Result!=UpdateDiagnosticResult.None&&e.Result!=UpdateDiagnosticResult.Passed&&e.Result!=UpdateDiagnosticResult.RetrySuppressed)) UpdateDiagnostics.Record(updater.InstallationRoot,attempt,UpdateDiagnosticStage.Recovery,UpdateDiagnosticResult.Interrupted);UpdateDiagnostics.Record(updater.InstallationRoot,attempt,UpdateDiagnosticStage.Recovery,UpdateDiagnosticResult.Started);}
    // RecoverFailedStart runs even when no recovery was required, but diagnostics are written only
    // when it was.
    try{updater.RecoverFailedStart();if(recovering&&attempt!=null)UpdateDiagnostics.Record(updater.InstallationRoot,updater.Inspect(),UpdateDiagnosticStage.Recovery,UpdateDiagnosticResult.RolledBack);}
    catch(Exception e){if(recovering&&attempt!=null)UpdateDiagnostics.Record(updater.InstallationRoot,attempt,UpdateDiagnosticStage.Recovery,UpdateDiagnosticResult.RecoveryFailed,e);throw;}
  }
}
