/*
 * Decides whether to show the administration view: it needs a current admin lease and a successful
 * server probe, and the view is built only once. Forwards that view's publication progress,
 * transfer and commit events into the readiness display and the content catalog. Schedules
 * automatic diagnostic packages through a throttling cadence and a single background build task,
 * which a final queue waits for before writing its own package. Also sets up update-offer polling
 * and handles the autostart and desktop-shortcut settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GALREDOR.Admin;
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Pb = GALREDOR.Protocol;

namespace GALREDOR.Desktop;
public partial class MainWindow:Window, INotifyPropertyChanged
{
async Task CheckAdministration()
{
	if(waitingToClose)return;
	// When TryEnter returns null, this check is skipped rather than queued.
	using var operation=applicationOperations.TryEnter();
	if(operation is null)return;
	// Without an admin lease there is nothing to probe, so the admin section is hidden at once.
	if(identity is null||configuration is null||identity.CurrentLease(DateTimeOffset.UtcNow)?.IsAdmin!=true){HideAdministration();return;}
	var epoch=adminEpoch;
	try
	{
		RepositoryView? view;
		using var api=new ServerApi(configuration,identity);
		// The linked token ends the probe after 15 seconds or when the window starts closing,
		// whichever comes first.
		using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(closing.Token)){
			deadline.CancelAfter(TimeSpan.FromSeconds(15));
			view=await api.ProbeAdministrationAsync(deadline.Token);}
		if(view is null){HideAdministration();return;}
		// The lease is checked again after the await because it may have expired or been replaced
		// while the probe ran.
		if(epoch!=adminEpoch||closing.IsCancellationRequested||identity.CurrentLease(DateTimeOffset.UtcNow,true)is null){HideAdministration();return;}
		adminAllowed=true;
		ScheduleGuidePreload();
		try
		{
			var directory=Path.Combine(dataRoot,"administration");
			// The first successful check attaches a new view. Later checks resume an approved
			// distribution stored in the directory if there is one, and otherwise preload the
			// existing view with the fresh probe result. The preload tasks are not awaited.
			if(administration is null)
			{
				AttachAdministration(new AdminView(directory,identity,configuration));
				administration!.PreloadAsync(view);
			}
			else if(AdminView.HasApprovedDistribution(directory))administration.ResumeApprovedDistributionAsync();
			else administration.PreloadAsync(view);
		}
		catch(Exception ex)when(IsIdentityFailure(ex))
		{
			// adminAllowed is already true here, so a failed attach or resume is only recorded and
			// the section stays available.
			RecordFailure("publisher-resume-unavailable",ex);
		}
		PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(AdministrationVisibility)));
		Changed(nameof(AdministrationNavigationEnabled));
	}
	catch(Exception ex)when(IsIdentityFailure(ex))
	{
		// A 401/403 response or a missing lease revokes access. Other identity failures keep the
		// current state and are recorded as temporary.
		if(ex is ServerApiException { Status:401 or 403 }||identity.CurrentLease(DateTimeOffset.UtcNow)is null){HideAdministration();return;}
		RecordFailure("admin-access-temporarily-unavailable",ex);
	}
}
/// <summary>
/// Every handler first checks administration!=view, so events from a view that has since been
/// replaced are ignored.
/// </summary>
void AttachAdministration(AdminView view)
{
	view.Operations=applicationOperations;
	administration=view;
	publisherTransfer=null;
	view.PublicationProgress+=(phase,percent)=>
	{
		if(administration!=view)return;
		PerformanceTrace.State(PerformanceChannel.Publisher,ParsePerformanceState(phase));
		supportPublisherState=phase;
		// The last transfer sample is kept only while the phase is Uploading.
		if(phase!="Uploading")publisherTransfer=null;
		// Completed, Reset and Attention end the publisher readiness entry. Any other phase maps
		// to a German title and detail, and an unrecognised phase falls back to the package-file
		// check text.
		if(phase is "Completed" or "Reset" or "Attention")
			readiness.End("publisher");
		else
			readiness.Begin(
				"publisher",
				phase=="AwaitingServer"?"Upload wird abgeglichen":phase=="Waiting"?"Upload wartet auf Verbindung":phase=="Uploading"?"Pakete werden hochgeladen":phase=="Publishing"?"Änderungen werden bestätigt":"Paketdateien werden geprüft",
				phase=="AwaitingServer"?"Server bestätigt bereits übertragene Daten …":phase=="Waiting"?"Der Auftrag ist gespeichert und wird automatisch fortgesetzt.":phase=="Uploading"?"Paketupload zum OPS-Server läuft …":phase=="Publishing"?"Upload abgeschlossen. Übernahme wird bestätigt …":"Paketdateien werden geprüft …",
				percent);
		RefreshReadiness();
	};
	view.PublicationTransfer+=sample=>
	{
		if(administration!=view)return;
		supportUploadCompleted=sample.CompletedBytes;
		supportUploadTotal=sample.TotalBytes;
		supportUploadRate=sample.BytesPerSecond;
		publisherTransfer=sample;
		// The percentage is CompletedBytes/TotalBytes, so 250 of 1000 bytes gives 25. A TotalBytes
		// of 0 reports 100 instead of dividing by zero.
		readiness.Begin("publisher","Pakete werden hochgeladen",sample.Detail,sample.TotalBytes==0 ? 100 : 100d*sample.CompletedBytes/sample.TotalBytes);
		RefreshReadiness();
	};
	view.ContentCommitted+=documents=>
	{
		if(administration!=view)return;
		// The server has accepted new content, so the cached status and restored display are
		// dropped and readiness is recomputed.
		lastConfirmedStatus=null;
		restoredContentDisplay=null;
		readiness.Invalidate();
		var subject=identity?.CurrentLease(DateTimeOffset.UtcNow)?.Subject;
		// Each document is verified against the configured trusted keys and kept only if its
		// manifest is available to the current lease subject.
		var accepted=documents.Select(d=>new {Document=d,Manifest=Wire.Verify<ContentManifest>(d,configuration!.TrustedKeys)})
			.Where(p=>ContentPackRules.Available(p.Manifest,subject)).ToArray();
		ShowCatalog(accepted.Select(p=>p.Document).ToArray(),accepted.Select(p=>p.Manifest).ToArray());
		// Catalog rows stay yellow until local maintenance has applied the committed content.
		foreach(var row in ContentRows)
			row.SetState("Lokale Übernahme ausstehend","Yellow");
		publisherContentRefreshPending=true;
		readiness.Begin("publisher","Lokale Übernahme wird vorbereitet","Serverübernahme bestätigt. Lokaler Inhaltsabgleich startet …",null);
		contentMaintenance?.RequestRun();
		RefreshReadiness();
	};
	view.AccessDenied+=(_,_)=>{if(administration==view)HideAdministration();};
	AdminHost.Content=view;
}
async void OpenAdministration(object sender,RoutedEventArgs e)
{
	if(!adminAllowed||identity?.CurrentLease(DateTimeOffset.UtcNow,true)is null)await CheckAdministration();
	if(waitingToClose||!adminAllowed||identity is null||configuration is null||identity.CurrentLease(DateTimeOffset.UtcNow,true)is null)return;
	if(administration is null)AttachAdministration(new AdminView(Path.Combine(dataRoot,"administration"),identity,configuration));
	AdminHost.Content=administration;SelectSection("Administration");
	administration!.PreloadAsync();
}
AutomaticDiagnosticCadence DiagnosticCadence()
{
	// The lock ensures only one cadence instance is ever created, even when called from background
	// work.
	lock(diagnosticUploadGate)return automaticDiagnosticCadence??=new(new ProtectedLocalState(Path.Combine(dataRoot,"logs","uploads")),automaticDiagnosticsStarted);
}
static string AutomaticDiagnosticSignal(PerformanceReport? performance,SupportArchive? support)
{
	// The signal hashes the session, the last Complete/Error transition, the failure count
	// including omitted failures, and whether storage finished. Identical inputs give an identical
	// hash, so the cadence can recognise an unchanged state. The "R" format with the invariant
	// culture keeps the timestamp text stable across locales.
	var last=performance?.Transitions.LastOrDefault(t=>t.State is "Complete" or "Error");
	var report=support?.Sessions.FirstOrDefault();
	return Wire.Hash(System.Text.Encoding.UTF8.GetBytes(
		$"{performance?.Session}|{last?.Channel}|{last?.State}|{last?.AtMilliseconds.ToString("R",System.Globalization.CultureInfo.InvariantCulture)}|{(report?.Failures.Count??0)+(report?.OmittedFailures??0)}|{report?.LastStorageFinishedUtc>0}"));
}
void ScheduleAutomaticDiagnostics(PerformanceReport? performance,SupportArchive? support)
{
	// Skips while closing, signing out, stopping diagnostics, or while the previous build task is
	// still running.
	if(closing.IsCancellationRequested||signingOut||Volatile.Read(ref automaticDiagnosticsStopping)!=0||!automaticDiagnosticBuild.IsCompleted)return;
	// After a failure, nothing is attempted until the backoff time written by the catch block.
	if(DateTimeOffset.UtcNow.ToUnixTimeSeconds()<Interlocked.Read(ref nextAutomaticDiagnosticAttempt))return;
	try
	{
		var owner=DiagnosticUploadOwner();if(owner=="")return;
		var signal=Wire.Hash(System.Text.Encoding.UTF8.GetBytes(AutomaticDiagnosticSignal(performance,support)+"|"+moduleConfiguration.OfficialAccessRevoked+"|"+moduleConfiguration.OfficialAccessRemovalPending));
		// A step counts as active if it has Running>0 and its name ends in none of the listed
		// states. For example, "x.Uploading" with Running 1 counts, but "x.Complete" does not. A
		// pending removal of official access also counts as active.
		var desiredState=performance?.States.Any(s=>s.Running>0&&!new[]{"Idle","Complete","Error","Paused"}.Any(state=>s.Step.EndsWith("."+state,StringComparison.Ordinal)))==true;
		desiredState|=moduleConfiguration.OfficialAccessRemovalPending;
		var cadence=DiagnosticCadence();
		if(!cadence.Due(owner,signal,desiredState,DateTimeOffset.UtcNow))return;
		RefreshDiagnosticContext();
		// The encode/decode round trip gives the background task its own copy of the context,
		// separate from diagnosticContext.
		var context=Wire.Decode<DiagnosticContext>(Wire.Encode(diagnosticContext));
		ScheduleStorageDiagnostics(true);
		// The package is built only after the storage diagnostics scheduled just above have
		// finished.
		var dependency=supportStorageWork;
		var records=DiagnosticRecords();var previous=PreviousPerformanceReport();
		var detailed=SupportReport(false)??support;var queue=DiagnosticUploads();
		automaticDiagnosticBuild=Task.Run(async()=>
		{
			await dependency.ConfigureAwait(false);
			queue.Enqueue(owner,LocalDiagnostics.CreatePackage(context,records,performance,previous,detailed,ReadUpdateDiagnostics()));
			// The signal is marked as queued only after the enqueue succeeds. Exceptions inside
			// this task do not reach the catch below.
			cadence.Queued(owner,signal,DateTimeOffset.UtcNow);
		});
	}
	catch(Exception ex)when(ex is not OutOfMemoryException)
	{Interlocked.Exchange(ref nextAutomaticDiagnosticAttempt,DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds());}
}
List<DiagnosticRecord> DiagnosticRecords()
{
	try{return diagnosticJournal?.Snapshot()??new();}
	catch(Exception ex)when(ex is not OutOfMemoryException){return new();}
}
void QueueFinalAutomaticDiagnostics(PerformanceReport? performance,SupportArchive? support)
{
	try
	{
		// The stopping flag is set first so ScheduleAutomaticDiagnostics starts no new build; then
		// any running build is waited for synchronously.
		Interlocked.Exchange(ref automaticDiagnosticsStopping,1);
		automaticDiagnosticBuild.GetAwaiter().GetResult();
		support=supportDiagnostics?.Snapshot()??support;
		var owner=DiagnosticUploadOwner();
		if(owner==""||signingOut)return;
		DiagnosticContext context;
		lock(diagnosticGate)
		{
			// If the diagnostic owner changed after this owner was read, no package is queued for
			// the outdated owner.
			if(diagnosticOwner!=owner)return;
			context=Wire.Decode<DiagnosticContext>(Wire.Encode(diagnosticContext));
		}
		DiagnosticUploads().Enqueue(owner,LocalDiagnostics.CreatePackage(context,DiagnosticRecords(),performance,PreviousPerformanceReport(),support,ReadUpdateDiagnostics()));
		DiagnosticCadence().Queued(owner,AutomaticDiagnosticSignal(performance,support),DateTimeOffset.UtcNow);
	}
	catch(Exception ex)when(ex is not OutOfMemoryException){}
}
void InitializeAutomaticUpdatePolling()
{
	// A single update-offer job runs on a five-minute interval. EventDriven reports whether server
	// events are connected.
	automaticUpdatePolling=new([
		new("update-offer",TimeSpan.FromMinutes(5),
			TryAutomaticUpdateProbeAsync,false)
	])
	{
		EventDriven=()=>serverEventsConnected,
		Failed=(name,error)=>RecordFailure("background-update-offer-failed",error)
	};
}
bool CanProbeAutomaticUpdate()
{
	return ClientWorkflowPolicy.CanProbeUpdate(
		ObserveWorkflow(),
		()=>identity?.CurrentLease(DateTimeOffset.UtcNow,true)is not null);
}
public string AutostartStatus
{
	get=>autostartStatus;
	private set{autostartStatus=value;Changed(nameof(AutostartStatus));}
}
public string DesktopShortcutStatus
{
	get=>desktopShortcutStatus;
	private set{desktopShortcutStatus=value;Changed(nameof(DesktopShortcutStatus));}
}
AutostartSettings CreateAutostartSettings(string install,string command)
{
	// The bootstrap path is quoted so that install paths containing spaces stay one argument.
	var bootstrap="\""+Path.Combine(install,"bootstrap","CYVATO_Bootstrap.exe")+"\"";
	// The three bootstrap launch command forms are passed along with the command.
	return new AutostartSettings(new RegistryAutostartStore(install),command,true,new[]{
		bootstrap+" --launch-bound \""+install+"\"",
		bootstrap+" --launch-bound \""+install+"\" --autostart",
		bootstrap+" --launch \""+install+"\" \""+dataRoot+"\""});
}
void RefreshAssignedLauncherAutostart(string install)
{
	if(autostart is null)return;
	// The current enabled state is read first and reapplied to settings rebuilt from the
	// registered launcher command, so a launcher change does not toggle autostart.
	var enabled=autostart.Enabled;
	var store=new RegistryAutostartStore(install);
	using var registered=WindowsInstallationRegistration.OpenAutostart(install,p=>new WindowsInstallationRegistry(p));
	var settings=new AutostartSettings(store,registered.Command,true,new[]{store.ReadCommand()??registered.Command});
	settings.Apply(enabled);
	autostart=settings;
}
static bool AutostartFailure(Exception ex)=>ex is UnauthorizedAccessException or SecurityException or IOException;
void CreateDesktopShortcut(object sender,RoutedEventArgs e)
{
	try
	{
		// The trailing separator is trimmed so GetParent goes up one directory: the install root
		// is the parent of the application's base directory.
		var install=Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!.FullName;
		using(WindowsInstallationRegistration.OpenAutostart(install,p=>new WindowsInstallationRegistry(p)))
			DesktopShortcutStatus=WindowsShortcutBranding.CreateDesktopShortcut(install)?"Desktopverknüpfung erstellt.":"Desktopverknüpfung ist bereits vorhanden.";
	}
	catch(Exception ex)when(AutostartFailure(ex)||ex is COMException||ex is System.Reflection.TargetInvocationException)
	{
		RecordFailure("desktop-shortcut-create-failed",ex);
		DesktopShortcutStatus="Desktopverknüpfung konnte nicht erstellt werden. Bitte erneut versuchen.";
	}
}
void ChangeAutostart(object sender,RoutedEventArgs e)
{
	if(!autostartReady||!AutostartOption.IsEnabled||autostart is null)return;
	try
	{
		autostart.Apply(AutostartOption.IsChecked==true);
		AutostartStatus=string.Empty;
	}
	catch(Exception ex)when(AutostartFailure(ex))
	{
		RecordFailure("autostart-write-failed",ex);
		AutostartStatus="Autostart konnte nicht gespeichert werden. Bitte die Einstellung erneut prüfen.";
		// autostartReady is cleared while the checkbox is reset, so the change event raised by
		// setting IsChecked returns early. If reading Enabled fails as well, the option is
		// disabled.
		autostartReady=false;
		try{AutostartOption.IsChecked=autostart.Enabled;}
		catch(Exception inner)when(AutostartFailure(inner)){AutostartOption.IsEnabled=false;}
		finally{autostartReady=true;}
	}
}
/// <summary>
/// Visible only while the Backup &amp; Recovery section is selected.
/// </summary>
public Visibility BackupVisibility=>currentSection=="Backup & Recovery"?Visibility.Visible:Visibility.Collapsed;
public bool BackupEnabled=>moduleConfiguration.BackupRecovery;
}
