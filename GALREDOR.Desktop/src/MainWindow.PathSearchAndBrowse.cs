/*
 * Finds and lets the user pick DCS installation and Saved Games profile paths for the main window.
 * An idle retry runs a search only when no busy, handoff or closing flag is set, the policy is
 * usable, setup is not configured, the search backoff has elapsed, and at least one of the two
 * choice lists is empty. Button handlers start a full or single-kind search, open a folder picker,
 * or switch management of the selected path. A manually picked folder replaces any entry with the
 * same path and then requests a path save.
 */
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using GALREDOR.Presentation;
using GALREDOR.Admin;
using GALREDOR.Backup;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;

namespace GALREDOR.Desktop;
public partial class MainWindow:Window,INotifyPropertyChanged
{
    /// <summary>
    /// Windows broadcasts this registered message when the taskbar is recreated.
    /// </summary>
    static readonly uint taskbarCreated=RegisterWindowMessage("TaskbarCreated");
    private static DcsCandidate[] ReadRegisteredTargets(string file)
    {
        // ToArray materializes the targets before the store is disposed at the end of the method.
        using var inspector=new StateStore(file);
        return inspector.GetTargets().ToArray();
    }
    /// <summary>
    /// Allowed only if the policy's declared path for this kind is empty or matches
    /// case-insensitively, and, when the store already registers a target of this kind, the path
    /// matches a managed target of that kind. For example, an empty declared path with no
    /// registered installation admits any installation.
    /// </summary>
    bool AutomaticPathAllowed(DcsCandidate target,DcsCandidate[] registered)=>
        (target.Kind==DcsPathKind.Installation?contentPolicy.Installation:contentPolicy.SavedGames) is var declared &&
        (declared=="" || declared.Equals(target.Path,StringComparison.OrdinalIgnoreCase)) &&
        (!registered.Any(k=>k.Kind==target.Kind) || ManagedTargets().Any(k=>k.Kind==target.Kind && k.Path.Equals(target.Path,StringComparison.OrdinalIgnoreCase)));
    async Task RetryAutomaticPaths()
    {
        // Any one of these flags skips the whole retry, including the save below.
        if(preparedApplicationRoot!=null || automaticUpdatePending ||
           searching || identityBusy || backgroundWorkBusy || userOperationPending || pathsSaveRequested || durableProcessing || durableAdmissions!=0 || modeSwitchBusy ||
           handoffPreparing || applicationHandoff || waitingToClose || closing.IsCancellationRequested || contentRecoveryBlocked || !policyUsable) return;
        SaveDiscoveredPaths();
        // A true result ends the retry before any search.
        if(ApplyObservedDcsSession()) return;
        if(setupConfigured || pathDiscoveryClock.Elapsed<nextAutomaticPathSearch) return;
        // With both lists holding at least one entry, no search is needed.
        if(InstallationChoices.Count>0 && ProfileChoices.Count>0) return;
        await Search();
    }
    async void SearchAll(object sender,RoutedEventArgs e)=>await Search();
    /// <summary>
    /// Only the tag "Installation" searches installations; any other tag, including null, searches
    /// Saved Games.
    /// </summary>
    async void SearchPath(object sender,RoutedEventArgs e)=>await SearchOnly(((FrameworkElement)sender).Tag as string==DcsPathKind.Installation.ToString()?DcsPathKind.Installation:DcsPathKind.SavedGames);
    void ManagePath(object sender,RoutedEventArgs e)
    {
        Selected=((FrameworkElement)sender).Tag as string==DcsPathKind.Installation.ToString()?SelectedInstallation:SelectedProfile;
        ChangeManagement(sender,e);
    }
    void Browse(object sender,RoutedEventArgs e)
    {
        using var dialog=new WinForms.FolderBrowserDialog{Description="DCS-Installation oder Saved-Games-DCS-Profil auswählen",ShowNewFolderButton=false};
        if(dialog.ShowDialog()!=WinForms.DialogResult.OK) return;
        var path=dialog.SelectedPath;
        var declared=(sender as FrameworkElement)?.Tag as string;
        // An explicit tag wins; without one, a folder that is not a plausible installation is
        // treated as Saved Games.
        var kind=declared==DcsPathKind.Installation.ToString() ? DcsPathKind.Installation : declared==DcsPathKind.SavedGames.ToString() ? DcsPathKind.SavedGames :
            DcsDiscovery.IsPlausible(path,DcsPathKind.Installation)?DcsPathKind.Installation:DcsPathKind.SavedGames;
        SelectManualPath(path,kind);
    }
    void SelectManualPath(string path,DcsPathKind kind)
    {
        var candidate=new DcsCandidate(path,kind,"Manuell ausgewählt",true);
        var choices=kind==DcsPathKind.Installation ? InstallationChoices : ProfileChoices;
        // Removing a same-path entry, compared case-insensitively, from both lists keeps one entry
        // per path; the new candidate goes at the end.
        if(choices.FirstOrDefault(c=>c.Path.Equals(candidate.Path,StringComparison.OrdinalIgnoreCase)) is {} existing)
        {choices.Remove(existing);Candidates.Remove(existing);}
        choices.Add(candidate);
        Candidates.Add(candidate);
        if(kind==DcsPathKind.Installation) SelectedInstallation=candidate;
        else SelectedProfile=candidate;
        Changed(nameof(SelectedInstallation));Changed(nameof(SelectedProfile));
        // While this flag is set, RetryAutomaticPaths does nothing.
        pathsSaveRequested=true;
        SavePathsIfChanged();
    }
    private sealed partial class RegistryAutostartStore(string install): ISessionAutostartStore
    {
        const string Run=@"Software\Microsoft\Windows\CurrentVersion\Run";
        private VerifiedWindowsAutostart Context()=>WindowsInstallationRegistration.OpenAutostart(install,p=>new WindowsInstallationRegistry(p));
        /// <summary>
        /// The raw value is read without expanding environment variables. A missing key or value
        /// gives null, and a non-string value throws an IOException.
        /// </summary>
        public string? ReadCommand(){using var context=Context();using var key=Registry.CurrentUser.OpenSubKey(Run);var value=key?.GetValue(context.RunName,null,RegistryValueOptions.DoNotExpandEnvironmentNames);if(value!=null && value is not string)throw new IOException("Unrecognized autostart value preserved");return value as string;}
    }
}
