/*
 * Nested helper classes that hold the values shared by callbacks and predicates in the window's
 * backup, restore-preview, content-sync and recovery flows. Each class keeps its values in fields
 * and exposes small instance methods that are passed on as delegates or run as steps. Several
 * scopes link to one another instead of copying state: RenameScope reaches the window through
 * TargetScope, RepairScope, QueueRecoveryScope and RecoveryScope in turn, so they all share one
 * window and one cancellation token. Some scopes cache their delegate in a field on first use, so
 * the same delegate instance is reused on later calls.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using GALREDOR.Backup;
using GALREDOR.Desktop;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace GALREDOR.Desktop;

public partial class MainWindow : System.Windows.Window, INotifyPropertyChanged
{
    private sealed partial class WorkChainScope
    {
        public Task previous;
        public MainWindow window;
        public UserWork work;
    }

private sealed partial class OtherProfilesScope
{
        /// <summary>
        /// Runs the current profile's coordinator first, then one coordinator for each other
        /// registered profile path, with backup and settings both passed as false.
        /// </summary>
        internal async Task RunOtherProfilesAsync()
        {
            // This call sits outside the try block, so a failure here ends the method before any
            // other profile runs.
            await current.RunAreas(window.closing.Token, backup: false, settings: false);
            foreach (var path in others)
            {
                try
                {
                    // Each coordinator is built through Task.Run, so its constructor does not run
                    // on the calling thread. Its AreaEnabled check asks the module configuration
                    // using the area's string name.
                    var runner = await Task.Run(
                        () => new BackupCoordinator(Path.Combine(window.dataRoot, "backups"), lease.Subject,
                            lease.DeviceId, path, transport, allowed)
                        {
                            AreaEnabled = area => window.moduleConfiguration.BackupAreaEnabled(area.ToString())
                        });
                    await runner.RunAreas(window.closing.Token, backup: false, settings: false);
                    // A profile that needs recovery is recorded as paused, but the loop still goes
                    // on to the next path.
                    if (runner.RecoveryRequired)
                        window.RecordFailure("backup-profile-paused",
                            new IOException("Another registered profile requires recovery review"));
                }
                catch (LocalOperationBusyException)
                {
                    // A busy local operation is not treated as a failure. The flag is set so the
                    // push can happen later, and the loop continues.
                    window.backupPushPending = true;
                }
                catch (Exception error) when (
                    BackupFailure(error)
                    && error is not UnauthorizedAccessException
                    && error is not RemoteRequestException)
                {
                    window.RecordFailure("backup-profile-paused", error);
                }
            }
        }
}

    private sealed class SettingsAreaFilter
    {
        /// <summary>
        /// A null value turns the filter off, so every area matches.
        /// </summary>
        public DcsSettingsArea? only;

        internal bool Matches(KeyValuePair<DcsSettingsArea, ComboBox> p)
        {
            // With only set to one area, only the pair for that area matches. With only null,
            // every combo box pair matches.
            return !only.HasValue||p.Key==only.Value;
        }
    }

    private sealed class RestorePreviewScope
    {
        public Dictionary<string,BackupDocument> documents;
        public ConfigurationRestore restore;
        public string profile;
        public BackupAreaSource[] sources;
        public string[] installations;
        public bool vr;
        public Func<AttachedHardware> hardwareReader;

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException if no document was loaded for the
        /// point's id.
        /// </summary>
        internal BackupAreaSource ToSource(n<DcsSettingsArea,BackupPoint> p)
        {
            return new BackupAreaSource(p.Area,p.Point,documents[p.Point.Id]);
        }

        internal RestorePreview Preview()
        {
            // On the first call, the reader delegate is assigned to ReadHardware and stored. Later
            // previews reuse the same delegate instance.
            return restore.PreviewAttached(profile,sources,hardwareReader??(hardwareReader=ReadHardware));
        }

        internal AttachedHardware ReadHardware()
        {
            return WindowsAttachedHardware.Read(installations,vr);
        }
    }

    private sealed class AreaChoiceScope
    {
        public n<DcsSettingsArea,BackupPoint> choice;

        internal bool InArea(BackupPayload p)
        {
            return DcsSettingsAreas.Area(p)==choice.Area;
        }
    }

    private sealed class LocalContentScope
    {
        public string[] pausedMods;
        public MainWindow window;
        public HashSet<string> allowed;
        public VerifiedContentPlan plan;
        public Func<PlannedContent,bool> removedFilter;

        internal bool IsActiveLocal(ContentManifest m)
        {
            // To be active, an item must be a Livery or Mission, must not be paused or removed by
            // policy, and its id must be in the allowed set. For example, an allowed Livery whose
            // id is in pausedMods returns false.
            if (m.Type=="Livery"||m.Type=="Mission"){if (!pausedMods.Contains(m.Id)&&!window.contentPolicy.Removed(m)){return allowed.Contains(m.Id);}}
            return false;
        }

        internal bool NoneRemoved(string id)
        {
            // Returns true when no package that activating this id would pull in is removed by
            // policy. The predicate is cached the same way as the hardware reader.
            return !plan.Packages.ForActivation([id]).Any(removedFilter??(removedFilter=IsRemoved));
        }

        internal bool IsRemoved(PlannedContent p)
        {
            return window.contentPolicy.Removed(plan.Packages.ReadManifest(p.Id));
        }
    }

    private sealed class RequiredScope
    {
        public string[] required;

        internal bool IsRequired(ContentManifest m)
        {
            return required.Contains(m.Id);
        }
    }

    private sealed class AffectedScope
    {
        public string[] affected;
        public string[] groups;

        internal bool IsAffected(ContentManifest m)
        {
            return affected.Contains(m.Id);
        }

        internal bool InGroup(ContentManifest m)
        {
            // Groups are matched by the pack key from ContentPackRules, not by the manifest id.
            return groups.Contains(ContentPackRules.Key(m));
        }
    }

    private sealed class PauseScope
    {
        public LocalContentManager manager;
        public string[] modIds;
        public MainWindow window;

        internal void ResumeOfficial()
        {
            manager.Resume(window.OfficialLocalTargets());
        }

        internal bool IsPaused(ModGroupBinding p)
        {
            return modIds.Contains(p.PackageId);
        }
    }

    private sealed class DisabledContentScope
    {
        public VerifiedContentPlan plan;
        public string[] disabledIds;
        public MainWindow.PauseScope pause;

        internal ContentManifest ReadManifest(PlannedContent p)
        {
            return plan.Packages.ReadManifest(p.Id);
        }

        internal bool IsActiveLocal(ContentManifest m)
        {
            // Differs from LocalContentScope.IsActiveLocal in two ways: it excludes disabled ids
            // instead of paused ones, and it has no allowed-set check. It reaches the window
            // through the pause scope.
            if (m.Type=="Livery"||m.Type=="Mission"){if (!disabledIds.Contains(m.Id)){return !pause.window.contentPolicy.Removed(m);}}
            return false;
        }

        internal bool IsDisabled(PlannedContent p)
        {
            return disabledIds.Contains(p.Id);
        }
    }

    private sealed class RecoveryScope
    {
        public MainWindow window;
        public CancellationToken ct;

        internal bool RestoreReceipts()
        {
            return window.synchronization.RestoreInstallationReceipts(ct);
        }
        internal bool ReconfirmTargets()
        {
            return window.synchronization.ReconfirmTargetIdentities(ct);
        }
        internal bool CanResume()
        {
            return window.synchronization.CanResumeMissingContent(ct);
        }
    }

    private sealed class QueueRecoveryScope
    {
        public ModSyncState queue;
        public MainWindow.RecoveryScope recovery;

        /// <summary>
        /// LocationIssues and RecheckLocationIssues make the same call. ReviewLocationIssues adds a
        /// trailing true argument.
        /// </summary>
        internal IReadOnlyList<ContentLocationIssue> LocationIssues()
        {
            return recovery.window.RecoveryEngine().LocationIssues(queue.ActiveGroup,recovery.ct);
        }
        internal IReadOnlyList<ContentLocationIssue> RecheckLocationIssues()
        {
            return recovery.window.RecoveryEngine().LocationIssues(queue.ActiveGroup,recovery.ct);
        }
        internal IReadOnlyList<ContentLocationIssue> ReviewLocationIssues()
        {
            return recovery.window.RecoveryEngine().LocationIssues(queue.ActiveGroup,recovery.ct,true);
        }
    }

    private sealed class RepairScope
    {
        public VerifiedContentPlan plan;
        public MainWindow.QueueRecoveryScope queueScope;

        internal bool AllowsRepair(PlannedContent p)
        {
            return queueScope.recovery.window.synchronization.AllowsRepair(plan.Packages.ReadManifest(p.Id));
        }
    }

    private sealed class TargetScope
    {
        public IReadOnlyList<DcsCandidate> selected;
        public MainWindow.RepairScope repair;
        public Func<ContentLocationIssue,bool> unavailableFilter;

        internal bool IsUnavailableSavedGames(ContentLocationIssue i)
        {
            // Matches only TargetUnavailable issues whose registered target equals, ignoring case,
            // the path of a selected Saved Games track. For example, "C:\X" matches a selected
            // track at "c:\x".
            return i.DiagnosticReason=="TargetUnavailable"
                && selected.Any(t=>t.Kind==DcsPathKind.SavedGamesTrack
                    && string.Equals(t.Path,i.RegisteredTarget,StringComparison.OrdinalIgnoreCase));
        }
    }

    private sealed class RenameScope
    {
        public MainWindow.TargetScope targets;
        public string oldPath;

        internal bool TryReassign()
        {
            // The store is opened at dataRoot/state/ops.db for this single call and is disposed
            // when the method returns.
            using var store=new StateStore(Path.Combine(targets.repair.queueScope.recovery.window.dataRoot,"state","ops.db"));
            return targets.repair.queueScope.recovery.window.RecoveryEngine().TryReassignRenamedProfile(store,
                targets.repair.queueScope.queue.ActiveGroup,oldPath,targets.repair.queueScope.recovery.ct);
        }
    }


    private sealed class SyncScope
    {
        public string stateRoot;
        public MainWindow window;
        public CancellationToken ct;
        public VerifiedContentPlan plan;
        public VerifiedContentPlan retained;
        public string[] expanded;
        public string[] pausedMods;
        public LegacyContentBridge bridge;
        public bool appliedObservation;
        public VerifiedContentPlan installedPlan;
        public Func<ContentManifest,bool> officialFilter;

        internal void RecoverLegacyHandoffs()
        {
            // The transactions are built with the configured trusted keys and a fresh content
            // guard. Pending handoffs are recovered one by one, so an exception leaves the later
            // ones unrecovered.
            var transactions=new ModGroupTransactions(stateRoot,window.configuration.TrustedKeys,
                window.CreateContentGuard());
            foreach (var queue in transactions.PendingLegacyLiveryHandoffs())
                transactions.RecoverLegacyLiveryHandoff(queue);
        }

        internal bool PrepareTargetChange()
        {
            return window.synchronization.PrepareTargetChange(ct);
        }
        /// <summary>
        /// ApplyPending, ApplyPendingAgain and ApplyPendingFinal all make the same call. They are
        /// separate methods so that each can be handed over as its own step.
        /// </summary>
        internal int ApplyPending()
        {
            return window.synchronization.ApplyPending(ct);
        }
        internal int ApplyPendingAgain()
        {
            return window.synchronization.ApplyPending(ct);
        }
        internal void Retry()
        {
            window.synchronization.Retry();
        }
        internal ContentManifest ReadManifest(PlannedContent p)
        {
            return plan.Packages.ReadManifest(p.Id);
        }
        internal ContentManifest ReadRetainedManifest(PlannedContent p)
        {
            return retained.Packages.ReadManifest(p.Id);
        }
        internal SignedDocument ReadPackageDocument(ContentManifest m)
        {
            return plan.ReadPackageDocument(m.Id);
        }
        internal bool IsExpanded(ContentManifest m)
        {
            return expanded.Contains(m.Id);
        }
        internal RolloutTargetProfile ToRolloutProfile(DcsCandidate t)
        {
            // Installation candidates map to "DcsInstallation", and every other kind maps to
            // "SavedGames".
            return new RolloutTargetProfile
            {
                Profile=window.profileNames.ForPath(t.Path),
                Kind=t.Kind==DcsPathKind.Installation?"DcsInstallation":"SavedGames"
            };
        }
        internal bool IsWanted(ContentManifest m)
        {
            // Because && binds tighter than ||, an expanded id is wanted whatever its type, pause
            // or policy state. Any other item must be an allowed, unpaused, unremoved Mod. For
            // example, an expanded Livery returns true.
            return expanded.Contains(m.Id)||window.moduleConfiguration.AllowsOfficial(m)
                && !pausedMods.Contains(m.Id) && !window.contentPolicy.Removed(m)
                && m.Type=="Mod";
        }
        internal bool CanApply()
        {
            return window.CanManageContent && window.OfficialContentEnabled;
        }
        internal Task<bool> EnsureSharedAsync()
        {
            // The last flag is true only when no flight is running.
            return bridge.EnsureSharedAsync(plan.ReadDocument(),window.content,!IsFlightRunning(),ct);
        }

        internal Task PrepareAsync()
        {
            return window.synchronization.PrepareAsync(plan.ReadDocument(),expanded,window.content,ct);
        }

        internal bool IsNewOfficial(ContentManifest m)
        {
            // Uses the same official-Mod test as IsWanted, but also requires that the id is not
            // already expanded. This expanded check ignores case, while the one in IsWanted uses
            // default string equality.
            return window.moduleConfiguration.AllowsOfficial(m) && !pausedMods.Contains(m.Id)
                && !window.contentPolicy.Removed(m) && m.Type=="Mod"
                && !expanded.Contains(m.Id,StringComparer.OrdinalIgnoreCase);
        }

        internal int ApplyPendingFinal()
        {
            return window.synchronization.ApplyPending(ct);
        }

        internal ModGroupJournal Observe()
        {
            // When an applied observation is expected, the completed observation is taken.
            // Otherwise the installed state is inspected directly.
            return appliedObservation
                ? window.synchronization.TakeCompletedObservation(ct)
                : window.synchronization.InspectInstalled(ct);
        }

        internal InstalledContent ToInstalled(ModGroupBinding b)
        {
            // The manifest comes from installedPlan, not from plan, so bindings must refer to
            // packages in that plan.
            var m=installedPlan.Packages.ReadManifest(b.PackageId);
            return new InstalledContent
            {
                Id=m.Id,Version=m.Version,
                Profile=window.profileNames.ForPath(b.TargetRoot)
            };
        }

        internal StagingRetentionResult MaintainStaging()
        {
            return window.synchronization.MaintainCompletedStaging(ct);
        }

    }

    private sealed class PackScope
    {
        public List<string> disabled;
        public ContentManifest[] previous;
        public string[] inactivePacks;
        public MainWindow.SyncScope sync;

        internal bool IsExcluded(ContentManifest m)
        {
            // A manifest is excluded if policy removed it, if its package id is disabled by
            // policy, or if its pack key is in the disabled list.
            return sync.window.contentPolicy.Removed(m)
                || sync.window.contentPolicy.DisabledPackages.Contains(m.Id)
                || disabled.Contains(ContentPackRules.Key(m));
        }

        internal bool IsNewlyActiveLivery(ContentManifest m)
        {
            // A livery counts as newly active when its id was not in the previous set, its pack
            // key was inactive, and policy has not removed it.
            return m.Type=="Livery" && !previous.Any(p=>p.Id==m.Id)
                && inactivePacks.Contains(ContentPackRules.Key(m))
                && !sync.window.contentPolicy.Removed(m);
        }
    }

    private sealed class ManifestScope
    {
        public ContentManifest manifest;
        public MainWindow.SyncScope sync;

        internal bool IsPrepared()
        {
            return sync.window.content.IsPrepared(manifest,sync.ct);
        }
        internal bool MatchesTarget(DcsCandidate t)
        {
            // Uses the same kind-to-destination mapping as ToRolloutProfile and compares the
            // result with the manifest's declared target.
            var destination=t.Kind==DcsPathKind.Installation?"DcsInstallation":"SavedGames";
            return destination==manifest.Target;
        }
    }

    private sealed class PrepareScope
    {
        public DcsCandidate target;
        public MainWindow.ManifestScope manifestScope;

        internal Task PrepareAsync()
        {
            // With no target, a null destination is passed on. Otherwise the manifest root is
            // resolved under the target path.
            var destination=target is null?null:SafePaths.Resolve(target.Path,manifestScope.manifest.Root);
            return manifestScope.sync.window.content.PrepareAsync(manifestScope.manifest,destination,manifestScope.sync.ct);
        }
    }

    private sealed class LiveryRowScope
    {
        public LiveryItem row;

        internal bool Matches(ContentManifest m)
        {
            // Ids are compared with ordinal, case-sensitive string equality.
            return m.Id==row.Id;
        }
    }

    private sealed class ModRowScope
    {
        public ModItem row;

        internal bool Matches(ContentManifest m)
        {
            // Uses the same case-sensitive id comparison as LiveryRowScope.Matches.
            return m.Id==row.Id;
        }
    }
}
