// Built: the closure classes of MainWindow.Closures.Repeat.cs that the window uses (reporting bearer, approved diagnostic upload, planned manifest, moved-position reassignment). The rest of MainWindow.Closures.Repeat.cs is out of the build.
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
    /// <summary>
    /// Binds a reporting token to the diagnostic owner captured with the window; the token is
    /// returned only while that owner still matches.
    /// </summary>
    private sealed class ReportingBearerScope
    {
        public MainWindow window;
        public string owner;

        internal async Task<string> BearerAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The lease is read without the cache both before and after the await. A sign-out or
            // an owner change during the token request therefore throws
            // UnauthorizedAccessException instead of returning a token for another owner.
            if (window.signingOut || DiagnosticOwner(window.identity.ReportingLease(DateTimeOffset.UtcNow, allowCache: false)) != owner)
                throw new UnauthorizedAccessException();
            var token = await window.identity.ReportingBearerAsync(ct);
            if (window.signingOut || DiagnosticOwner(window.identity.ReportingLease(DateTimeOffset.UtcNow, allowCache: false)) != owner)
                throw new UnauthorizedAccessException();
            return token;
        }
    }

    /// <summary>
    /// An approved diagnostic upload is refused during sign-out or when the approved owner differs
    /// from the captured one. The captured owner is then passed to the upload.
    /// </summary>
    private sealed class DiagnosticUploadScope
    {
        public MainWindow window;
        public string owner;

        internal Task<DiagnosticPackageReceipt> UploadAsync(string id, long created, byte[] bytes, CancellationToken ct)
        {
            if (window.signingOut || window.identity.ApprovedDiagnosticOwner != owner)
                throw new UnauthorizedAccessException();
            return window.identity.UploadApprovedDiagnosticAsync(owner, id, created, bytes, ct);
        }

        /// <summary>
        /// Same double owner check as ReportingBearerScope.BearerAsync, without its initial
        /// cancellation check.
        /// </summary>
        internal async Task<string> BearerAsync(CancellationToken ct)
        {
            if (window.signingOut || DiagnosticOwner(window.identity.ReportingLease(DateTimeOffset.UtcNow, allowCache: false)) != owner)
                throw new UnauthorizedAccessException();
            var token = await window.identity.ReportingBearerAsync(ct);
            if (window.signingOut || DiagnosticOwner(window.identity.ReportingLease(DateTimeOffset.UtcNow, allowCache: false)) != owner)
                throw new UnauthorizedAccessException();
            return token;
        }
    }

    /// <summary>
    /// IsChosen matches the id exactly and case-sensitively. SamePack compares content-pack keys
    /// against chosen, which only SamePack reads.
    /// </summary>
    private sealed class ContentChoiceScope
    {
        public string id;
        public MainWindow window;
        public ContentManifest chosen;

        internal ContentManifest ReadManifest(PlannedContent p)
        {
            // Manifests are read from the displayed content plan.
            return window.displayedContentPlan.Packages.ReadManifest(p.Id);
        }

        internal bool IsChosen(ContentManifest m)
        {
            return m.Id==id;
        }

        internal bool SamePack(ContentManifest m)
        {
            return ContentPackRules.Key(m)==ContentPackRules.Key(chosen);
        }
    }

    private sealed class IssueScope
    {
        public MainWindow window;
        public ContentLocationIssue issue;
        public Func<DcsCandidate,bool> matchesRegistered;

        /// <summary>
        /// The candidate's path is compared with the issue's registered target, ignoring case.
        /// </summary>
        internal bool IsRegistered(DcsCandidate t)
        {
            return t.Path.Equals(issue.RegisteredTarget,StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class MoveScope
    {
        public string selected;
        public ModSyncState queue;
        public MainWindow.IssueScope issueScope;

        internal void Apply()
        {
            // The recovery engine gets the selected path only when it is plausible as an
            // installation path, otherwise null.
            var transactions=issueScope.window.RecoveryEngine(DcsDiscovery.IsPlausible(selected,DcsPathKind.Installation)
                ? selected:null);
            using(var store=new StateStore(Path.Combine(issueScope.window.dataRoot,"state","ops.db")))
            {
                var candidates=store.GetTargets(true);
                // Single throws when the registered target is missing from the store or listed
                // more than once, so Apply stops instead of picking a target.
                var expected=candidates.Single(t=>t.Path.Equals(issueScope.issue.RegisteredTarget,
                    StringComparison.OrdinalIgnoreCase));
                // A selection plausible for the registered target's kind reassigns that target in
                // the active group. Any other selection restores the issue's package at the
                // selected path. Both receive the window's closing token, and the store is
                // disposed after either call.
                if(DcsDiscovery.IsPlausible(selected,expected.Kind))
                    transactions.ReassignMovedTarget(store,queue.ActiveGroup,
                        issueScope.issue.RegisteredTarget,selected,issueScope.window.closing.Token);
                else
                    transactions.RestoreMovedPackage(queue.ActiveGroup,issueScope.issue.PackageId,
                        selected,issueScope.window.closing.Token);
            }
        }
    }
}
