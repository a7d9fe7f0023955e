/*
 * Handles several window actions: retrying authorization, button handlers that act on the clicked
 * item's DataContext, sending diagnostics to the server, and switching content packages on or off.
 * Diagnostic sending first tries the package upload and then the journal reporter. Each keeps an
 * uploader built for one owner and rebuilds it, disposing the previous ServerApi, when the owner
 * changes. Activation and deactivation load the action plan and read the manifests in activation
 * order. They then widen the change to whole pack groups and their dependencies before saving
 * policy and selection and applying the change.
 */
using System.Runtime.InteropServices;
using GALREDOR.Backup;
using GALREDOR.Admin;
using GALREDOR.Protocol;
using System.IO.Compression;
using System.Windows;
using Forms = System.Windows.Forms;
using GALREDOR.Infrastructure;
namespace GALREDOR.Desktop;

public partial class MainWindow : Window
{
    async void RetryAuthorization()
    {
        // Nothing is retried without a maintenance object, while the window is closing, or during
        // sign-out.
        if(authorizationMaintenance is null||closing.IsCancellationRequested||signingOut)return;
        authorizationMaintenance.RequestRun(null);
        try
        {
            await authorizationMaintenance.TickAsync(closing.Token);
            ShowAccess();
            // Content maintenance is requested only when a current lease exists after the tick,
            // with true passed as the second argument.
            if(identity?.CurrentLease(DateTimeOffset.UtcNow,true) is not null)contentMaintenance?.RequestRun(null);
        }
        catch(Exception ex) when(IsIdentityFailure(ex))
        {
            // Failures that arrive while the window shuts down are dropped rather than reported.
            if(closing.IsCancellationRequested)return;
            WorkFailed("authorization",ex);RecordFailure("authorization-retry-failed",ex);
        }
    }

    async void RecoverRemoveContent(object sender,RoutedEventArgs _)
    {
        if((sender as FrameworkElement)?.DataContext is not ContentLocationIssue issue||!CanChangeMods)return;
        // A Tag of "MetadataOnly" selects the metadata-only recovery, and any other Tag passes
        // false.
        await RecoverRemoveContentCore(issue.PackageId,(sender as FrameworkElement)?.Tag as string=="MetadataOnly",true);
    }

    async void DeactivateLivery(object sender,RoutedEventArgs _)
    {
        if(!CanEditPackages||(sender as FrameworkElement)?.DataContext is not LiveryItem livery)return;
        await SetOfficialActivation(livery.Id,false);
    }

    void ShowPackageRights(object sender,RoutedEventArgs _)
    {
        if((sender as FrameworkElement)?.DataContext is LiveryItem package)ShowInformation("Rechte und Hinweise",PackageRightsText(package));
    }

    void ShowReleaseDocument(object sender,RoutedEventArgs _)
    {
        if((sender as FrameworkElement)?.DataContext is not string name)return;
        // The resource name is the namespace prefix plus the bound file name; a missing resource
        // yields null, which StreamReader rejects with an exception.
        using var text=new StreamReader(typeof(ReleaseInformation).Assembly.GetManifestResourceStream("GALREDOR.Information."+name)!);
        ShowInformation(Path.GetFileNameWithoutExtension(name),text.ReadToEnd());
    }

    async Task ReportDiagnosticPackage()
    {
        // Every exception except OutOfMemoryException is swallowed, so a failed upload never
        // reaches the caller and leaves DiagnosticStatus unchanged.
        try
        {
            if(identity is null||configuration is null||signingOut)return;
            string owner=DiagnosticUploadOwner();
            // An empty owner means there is nothing to upload.
            if(owner=="")return;
            // With no reporting lease, upload only for the approved diagnostic owner. This path
            // goes through the approved diagnostic upload with no ServerApi, so any API from a
            // lease path is disposed.
            if(identity.ReportingLease(DateTimeOffset.UtcNow,false) is null)
            {
                if(owner!=identity.ApprovedDiagnosticOwner)return;
                // The uploader is reused while the owner stays the same.
                if(diagnosticPackageUploader is null||diagnosticPackageOwner!=owner)
                {
                    diagnosticPackageApi?.Dispose();diagnosticPackageApi=null;diagnosticPackageOwner=owner;
                    diagnosticPackageUploader=new DiagnosticPackageUploader(DiagnosticUploads(),new DiagnosticUploadScope{window=this,owner=owner}.UploadAsync);
                }
            }
            else if(diagnosticPackageUploader is null||diagnosticPackageOwner!=owner)
            {
                diagnosticPackageApi?.Dispose();diagnosticPackageOwner=owner;
                diagnosticPackageApi=new ServerApi(configuration,token=>new ReportingBearerScope{window=this,owner=owner}.BearerAsync(token),null,identity.RefreshReportingAuthorizationAsync);
                diagnosticPackageUploader=new DiagnosticPackageUploader(DiagnosticUploads(),diagnosticPackageApi);
            }
            // Only a successful send writes the journey entry and the status text.
            if(await diagnosticPackageUploader.TrySend(owner,DateTimeOffset.UtcNow,closing.Token))
            {
                DiagnosticJourney.Write(JourneyWork.Diagnostics,JourneyKind.Completed,"DiagnosticUpload");
                DiagnosticStatus="Diagnosepaket auf dem Server gespeichert.";
            }
        }
        catch(Exception ex) when(ex is not OutOfMemoryException){}
    }

    async Task ReportDiagnosticsCore()
    {
        // The package upload runs first, even when the journal step below returns early.
        await ReportDiagnosticPackage();
        if(diagnosticJournal is null||identity is null||configuration is null||signingOut)return;
        RefreshDiagnosticContext();
        string owner=diagnosticOwner;
        // Journal reporting requires a reporting lease and, unlike the package path, has no
        // fallback without one.
        if(owner==""||identity.ReportingLease(DateTimeOffset.UtcNow,false) is null)return;
        if(diagnosticReporter is null||diagnosticReporterOwner!=owner)
        {
            diagnosticApi?.Dispose();diagnosticReporterOwner=owner;
            diagnosticApi=new ServerApi(configuration,token=>new ReportingBearerScope{window=this,owner=owner}.BearerAsync(token),null,identity.RefreshReportingAuthorizationAsync);
            diagnosticReporter=new DiagnosticReporter(diagnosticJournal,owner,diagnosticApi);
        }
        await diagnosticReporter.TrySend(DateTimeOffset.UtcNow,closing.Token);
    }

    async Task SetOfficialActivationCore(string id,bool activate)
    {
        // While content recovery is blocked, activation is refused, and deactivation goes through
        // the recovery removal instead.
        if(activate&&contentRecoveryBlocked)
        {
            Status="Bitte zuerst die betroffene Ordnerzuordnung korrigieren. Vorhandene Pakete lassen sich weiterhin gezielt entfernen.";
            durableHandled=true;return;
        }
        if(!activate&&contentRecoveryBlocked){await RecoverRemoveContentCore(id,false,false);return;}
        if(!CanManageContent||!await LoadActionPlan())return;
        // Manifests are read in activation order and cached in displayedManifests, which the
        // confirmation and removal steps below reuse.
        displayedManifests=displayedContentPlan.Packages.ActivationOrder.Select(new ContentChoiceScope{window=this,id=id}.ReadManifest).ToArray();
        var chosen=displayedManifests.SingleOrDefault(m=>m.Id==id);
        if(chosen is null){Status="Paket ist im aktuellen freigegebenen Katalog nicht vorhanden.";return;}
        // Every manifest sharing the chosen package's pack key is switched together with it.
        var group=displayedManifests.Where(m=>ContentPackRules.Key(m)==ContentPackRules.Key(chosen)).ToArray();
        if(activate)
        {
            try
            {
                // ForActivation expands the group to every package it requires, and those packages
                // are restored in the policy. The selection becomes the defaults plus the required
                // ids, with Distinct dropping duplicates.
                string[] required=displayedContentPlan.Packages.ForActivation(group.Select(m=>m.Id)).Select(p=>p.Id).ToArray();
                contentPolicy.Restore(displayedManifests.Where(m=>required.Contains(m.Id)));
                SavePolicy();
                SaveSelection(displayedManifests,DefaultSelection(displayedManifests).Concat(required).Distinct().ToArray());
                durableHandled=true;
                MarkPackageChange(required,true);
                await ApplyPolicyChange();
            }
            catch(Exception ex) when(IsIdentityFailure(ex)){WorkFailed("content",ex);}
            return;
        }
        var removed=group;
        // Repeats until the set stops growing: each pass adds packages affected by the removal,
        // then widens them to their whole pack groups. Example: removing {A}, where B depends on A
        // and shares a key with C, gives {A,B,C} on pass one; pass two adds nothing, so the loop
        // ends.
        while(true)
        {
            string[] affected=displayedContentPlan.Packages.ForDeactivation(displayedManifests.Select(m=>m.Id),removed.Select(m=>m.Id)).Select(p=>p.Id).ToArray();
            string[] groups=displayedManifests.Where(m=>affected.Contains(m.Id)).Select(ContentPackRules.Key).ToArray();
            var next=displayedManifests.Where(m=>groups.Contains(ContentPackRules.Key(m))).ToArray();
            if(next.Length==removed.Length)break;
            removed=next;
        }
        bool livery=ContentPackRules.Kind(chosen)=="Livery";
        string question="„"+ContentPackRules.Name(chosen)+(livery?"“ deaktivieren?":"“ lokal entfernen?")+" Originaldateien werden wiederhergestellt. Mit „Aktivieren“ kannst du das Paket wieder einschalten.";
        // Dependent packages are named only when the loop widened the set beyond the chosen group.
        if(removed.Length>group.Length)question+="\n\nAbhängige Pakete: "+string.Join(", ",removed.Select(ContentPackRules.Name).Distinct());
        // No confirmation is asked when every package is already removed in the policy.
        if(!removed.All(contentPolicy.Removed))
        {
            // An injected confirmManagement delegate, when set, replaces the message box.
            bool confirmed=confirmManagement is {} confirm?confirm(question):MessageBox.Show(this,question,livery?"Paket deaktivieren":"Paket entfernen",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;
            if(!confirmed){durableHandled=true;return;}
        }
        try
        {
            // The policy is saved before the change is marked and applied.
            contentPolicy.Remove(removed);
            SavePolicy();
            durableHandled=true;
            MarkPackageChange(removed.Select(m=>m.Id).ToArray(),false);
            await ApplyPolicyChange();
        }
        catch(Exception ex) when(IsIdentityFailure(ex)){WorkFailed("content",ex);}
    }
}
