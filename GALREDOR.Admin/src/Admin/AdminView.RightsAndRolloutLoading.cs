/*
 * Loads, shows and edits administrative data for one admin view: it keeps a cache of member names
 * from reported devices, opens a modal dialog that edits a package's name, kind and rights
 * information, and loads the pilot rollout page. RefreshRollouts drives the rollout path. It reads
 * every page slice through ReadCurrentRollout and then refreshes app assignments. It fills
 * reported progress, content states, placement hints and setup, rendering once early and once at
 * the end. Several caches are shared across calls, including the repository, reported devices and
 * assignments, each with its own next-refresh time. loadingEpoch lets a refresh abandon itself
 * when a newer load has started. The three Edit…Rights methods all go through EditRights and
 * differ only in where they store the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
namespace GALREDOR.Admin
{
    public sealed partial class AdminView : UserControl, System.IDisposable
    {
	/// <summary>
	/// Groups devices by DiscordId and caches, per id, the display name of the most recently seen
	/// device whose name is not blank and not just the id itself. A null LastSeenUtc counts as 0,
	/// so it sorts as the oldest. For example, names "A" seen at 100 and "B" seen at 200 store "B".
	/// Returns true when any cached entry was added or changed.
	/// </summary>
	bool RememberMemberNames(IEnumerable<DeviceStatusView> devices)
	{
		bool changed=false;
		foreach(var group in devices.GroupBy(d=>d.DiscordId))
		{
			DeviceStatusView named=group.Where(d=>!string.IsNullOrWhiteSpace(d.DisplayName)&&d.DisplayName!=group.Key)
				.OrderByDescending(d=>d.LastSeenUtc??0).FirstOrDefault();
			if(named!=null&&(!memberNames.TryGetValue(group.Key,out string previous)||previous!=named.DisplayName))
			{
				memberNames[group.Key]=named.DisplayName;
				changed=true;
			}
		}
		return changed;
	}
	/// <summary>
	/// Refreshes the name cache as a side effect, then builds one row per DiscordId from that id's
	/// most recently seen device. The row uses that device's DisplayName as is, unfiltered, and
	/// rows are sorted by that name.
	/// </summary>
	List<object> MemberRows(IEnumerable<DeviceStatusView> devices)
	{
		RememberMemberNames(devices);
		return devices.GroupBy(d=>d.DiscordId).Select(group=>{
				var current=group.OrderByDescending(d=>d.LastSeenUtc??0).First();
				return (object)new MemberRow{Discord=group.Key,Mitglied=current.DisplayName};
			}).OrderBy(row=>((MemberRow)row).Mitglied).ToList();
	}
	void ConfigureMemberDetails()
	{
		members.SelectionMode=DataGridSelectionMode.Single;
		members.RowDetailsVisibilityMode=DataGridRowDetailsVisibilityMode.Collapsed;
		members.AutoGenerateColumns=false;
		members.CanUserSortColumns=false;
		members.FontFamily=(FontFamily)FindResource("JgFontFamily");
		// Basing the style on the column's default element style keeps its other settings and
		// overrides only the foreground.
		var onAccent=new Style(typeof(TextBlock),DataGridTextColumn.DefaultElementStyle);
		onAccent.Setters.Add(new Setter(TextBlock.ForegroundProperty,FindResource("JgOnAccent")));
		members.Columns.Add(new DataGridTextColumn{Header="Mitglied",Binding=new Binding("Mitglied"),ElementStyle=onAccent,Width=DataGridLength.Auto});
	}
	/// <summary>
	/// Shows a modal dialog and returns null when it is closed without confirming. When selected is
	/// given, the dialog also shows version, install target, a kind selector and an editable
	/// package name. Without it, the result name is taken from the view's own name box.
	/// </summary>
	RightsEdit EditRights(string package,ContentRights existing,string evidence,ContentManifest selected=null)
	{
		var dlg=new Window{Title="Erweitert · "+package,Owner=Window.GetWindow(this),Width=720,Height=780,MinWidth=500,MinHeight=480,WindowStartupLocation=WindowStartupLocation.CenterOwner,
			Background=new SolidColorBrush(Color.FromRgb(32,36,39)),Foreground=(Brush)FindResource("JgText")};
		dlg.Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("/GALREDOR.Admin;component/Theme.xaml",UriKind.Relative)});
		GALREDOR.Presentation.WindowAppearance.Attach(dlg,"GALREDOR.Admin");
		var layout=new StackPanel{Margin=new Thickness(20)};
		dlg.Content=GALREDOR.Presentation.PageScrolling.Create(layout);
		var heading=new TextBlock{Text=selected==null?"Optionale Urheberangaben und Hinweise":"Paketname und Urheberangaben",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,26)};
		heading.SetResourceReference(FrameworkElement.StyleProperty,"JgPageHeading");
		layout.Children.Add(heading);
		// Without a selected manifest the selector is never added to the layout, but ok still
		// reads it, so the result kind is then "Livery".
		var kind=new ComboBox{ItemsSource=new[]{"Livery","Mod","Mission"},SelectedItem=selected==null?"Livery":ContentPackRules.Kind(selected)};
		// Each field is appended to the layout in call order; only the notice field is multi-line.
		TextBox Field(string label,string value,int limit,bool multi=false)
		{
			layout.Children.Add(new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,4)});
			var box=Box(value);box.MaxLength=limit;box.AcceptsReturn=multi;box.TextWrapping=TextWrapping.Wrap;
			if(multi){box.MinHeight=100;box.VerticalScrollBarVisibility=ScrollBarVisibility.Disabled;}
			layout.Children.Add(box);return box;
		}
		if(selected!=null)
		{
			layout.Children.Add(new TextBlock{Text=package+" · Version "+selected.Version,FontSize=18,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
			layout.Children.Add(new TextBlock{Text="Installationsziel: "+(selected.Target=="DcsInstallation"?"DCS Installation":"Saved Games"),TextWrapping=TextWrapping.Wrap});
			layout.Children.Add(new TextBlock{Text="Paketart",Margin=new Thickness(0,8,0,4)});layout.Children.Add(kind);
		}
		// The package name field exists only for a selected manifest; ok reads it only in that
		// same case.
		var packageName=selected==null?null:Field("Paketname",package,120);
		if(packageName!=null)packageName.Name="PackageName";
		var creator=Field("Urheber / Rechteinhaber",existing?.Creator??"",500);
		var source=Field("Herkunft / öffentliche Quelle",existing?.Source??"",2000);
		var originDescription=Field("Verteilungsgrundlage, z. B. eigene Arbeit, Lizenz oder ausdrückliche Erlaubnis",existing?.DistributionBasis??"",2000);
		var notice=Field("Lizenz- / Autorenhinweise (optional)",existing?.Notice??"",65536,true);
		var proof=Field("Interne Notiz / Fundstelle (optional, nur für Administratoren, keine Zugangsdaten)",evidence??"",2000);
		var msg=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=StatusPalette.Error};
		layout.Children.Add(msg);RightsEdit result=null;
		layout.Children.Add(Button("Für diese Paketversion übernehmen",ok));
		// Checks run in a fixed order: name, then source, then distribution basis. The first
		// failure writes its message and leaves the dialog open. Creator, notice and internal note
		// may be empty.
		void ok(object sender,RoutedEventArgs e)
		{
			string resultName=selected==null?name.Text:packageName.Text;
			msg.Text="";
			if(string.IsNullOrWhiteSpace(resultName)){msg.Text="Paketname fehlt.";return;}
			// The source must parse as an absolute URL with scheme http or https, so a relative
			// path or an ftp link is rejected here.
			if(!Uri.TryCreate(source.Text,UriKind.Absolute,out Uri parsedOrigin)||(parsedOrigin.Scheme!=Uri.UriSchemeHttp&&parsedOrigin.Scheme!=Uri.UriSchemeHttps)){msg.Text="Quelle ist keine gültige HTTP(S)-URL.";return;}
			if(parsedOrigin.UserInfo.Length>0||(!IPAddress.TryParse(parsedOrigin.DnsSafeHost,out IPAddress originAddress)&&parsedOrigin.DnsSafeHost.EndsWith(".local",StringComparison.OrdinalIgnoreCase))||(originAddress!=null&&!AdministrationRules.IsPublicAddress(originAddress))){msg.Text="Quelle muss eine öffentliche URL ohne Zugangsdaten sein.";return;}
			if(string.IsNullOrWhiteSpace(originDescription.Text)){msg.Text="Ursprung fehlt.";return;}
			// Setting DialogResult closes the dialog and makes ShowDialog return true, so result
			// is returned.
			result=new RightsEdit{Name=resultName,Rights=new ContentRights{Creator=creator.Text,Source=source.Text,DistributionBasis=originDescription.Text,Notice=notice.Text??""},Evidence=proof.Text,Kind=kind.SelectedItem as string};dlg.DialogResult=true;}
		// "!" on the nullable result gives null for a null ShowDialog value; "?? false" then turns
		// that into false, and the still-null result is returned.
		if(!dlg.ShowDialog()??false)return null;
		return result;
	}
	/// <summary>
	/// Edits one batch row's package in the draft. Open batches take packages from the proposal;
	/// otherwise they come from the repository catalog, each verified against the trusted keys.
	/// Single throws unless exactly one package has the row's id.
	/// </summary>
	Task EditBatchRights()
	{
		BatchRow row=SelectedBatch;
		if(row==null||repository==null||config==null)throw new ImportProblem("Bitte ein Paket auswählen.");
		BatchWorkflow mut=Batch();
		var batch=mut.ReadBound();
		if(BatchWorkflow.Approved(batch))throw new ImportProblem("Der freigegebene Auftrag wird bereits verteilt.");
		var packages=BatchWorkflow.Open(batch)?mut.Proposed(batch):repository.Catalog.Select(d=>Wire.Verify<ContentManifest>(d,config.TrustedKeys)).ToList();
		var package=packages.Single(p=>p.Id==row.Id);
		// Evidence is only looked up when a batch and its evidence map exist; otherwise it stays
		// null.
		string evidence=batch?.Request.RightsEvidence!=null&&batch.Request.RightsEvidence.TryGetValue(row.Id,out string current)?current:null;
		// True when every package sharing this package's key has byte-identical encoded rights.
		// Only then is the dialog prefilled. With differing rights it opens empty, and SetRights
		// receives true for its last argument.
		bool packageOnce=packages.Where(p=>ContentPackRules.Key(p)==ContentPackRules.Key(package)).Select(p=>
			Wire.Hash(Wire.Encode(p.Rights))).Distinct().Count()==1;
		ContentRights rightsView=packageOnce?package.Rights:null;
		string evidenceView=packageOnce?evidence:null;
		var rights=EditRights(ContentPackRules.Name(package),rightsView,evidenceView,package);
		if(rights!=null)
		{
			// The row is first passed to EditPublished; the name, rights and kind changes then go
			// into the draft and are not published yet.
			mut.EditPublished(repository,row.Id);
			mut.Rename(row.Id,rights.Name);
			mut.SetRights(row.Id,rights.Rights,rights.Evidence,!packageOnce);
			mut.SetKind(row.Id,rights.Kind);
			RenderBatch();
			status.Text="Paketname und Angaben im Entwurf übernommen. Erst Änderungen übernehmen veröffentlicht die Änderung.";
		}
		else status.Text="Paketbearbeitung abgebrochen. Der Entwurf bleibt erhalten.";
		return Task.CompletedTask;
	}
	/// <summary>
	/// Works only on a freshly prepared livery that has no simpleUploadId. The dialog's name and
	/// kind are ignored; only rights and evidence go into the prepared manifest.
	/// </summary>
	Task EditLiveryRights()
	{
		if(preparedLivery==null||simpleUploadId!=null)throw new ImportProblem("Bitte eine neue Liveryauswahl vorbereiten.");
		var rights=EditRights(preparedLivery.Manifest.Name,preparedLivery.Manifest.Rights,preparedLivery.RightsEvidence);
		if(rights!=null)
		{
			preparedLivery.Manifest.Rights=rights.Rights;
			preparedLivery.RightsEvidence=rights.Evidence;
			ShowLivery();
		}
		return Task.CompletedTask;
	}
	Task EditManualRights()
	{
		// Stores rights and evidence in view fields; the name is read from and kept in the name
		// box.
		var rights=EditRights(name.Text,manualRights,manualRightsEvidence);
		if(rights!=null){manualRights=rights.Rights;manualRightsEvidence=rights.Evidence;}
		return Task.CompletedTask;
	}
	/// <summary>
	/// Builds per-device content states for the rollout page. The map is cleared first, so every
	/// early return leaves it empty rather than stale. It skips work without api or config, for
	/// another target, or when every device is Unknown or Disabled.
	/// </summary>
	async Task FillRolloutContent(RolloutPage page)
	{
		rolloutContentStates.Clear();
		if(api==null||config==null||page.TargetId!=RolloutId||!page.Items.Any(p=>p.Devices.Any(d=>d.State!="Unknown"&&d.State!="Disabled"))){return;}
		try
		{
			var now=System.DateTimeOffset.UtcNow;
			// The repository is fetched again after 30 seconds or sooner when its revision differs
			// from the page's.
			if(now>=nextRolloutContentRepository||rolloutContentRepository?.Revision!=page.Revision)
			{
				rolloutContentRepository=await ReadAdmin<RepositoryView>("/api/v1/admin/repository?history=paged");
				nextRolloutContentRepository=now.AddSeconds(30);
			}
			var repo=rolloutContentRepository;
			if(repo==null||repo.Revision!=page.Revision)return;
			var catalog=ContentPackRules.ProjectDocuments(repo.Catalog,repo.RolloutCatalog,config.TrustedKeys,null);
			// Hashing the projected catalog with the repository revision must reproduce the page's
			// snapshot hash. This ensures states are described against exactly the catalog the
			// page was computed from; on a mismatch no states are filled.
			if(Wire.Hash(Wire.Encode(new ContentSetSnapshot{Revision=repo.Revision,Catalog=catalog}))!=page.SnapshotHash)
			{return;}
			var accepted=catalog.Select(d=>Wire.Verify<ContentManifest>(d,config.TrustedKeys)).ToArray();
			if(now>=nextReportedDevices){reportedDevices=await ReadDevices();nextReportedDevices=now.AddSeconds(10);}
			foreach(var pilot in page.Items)foreach(var device in pilot.Devices)
			{
				var current=reportedDevices.FirstOrDefault(d=>d.DiscordId==pilot.Subject&&d.DeviceId==device.DeviceId&&d.Status?.OPSVersion==device.OPSVersion);
				if(current?.Status?.Rollout!=null&&(current.Status.RolloutObservedUtc??current.LastSeenUtc)==(device.ContentObservedUtc??device.LastSeenUtc))rolloutContentStates[SetupKey(pilot.Subject,device.DeviceId)]=RolloutContentState.Describe(current.Status,accepted);
			}
		}
		catch(ServerApiException exception)when(exception.Status==401||exception.Status==403){throw;}
		catch(Exception exception)when(exception is IOException||exception is ServerApiException||exception is HttpRequestException||exception is OperationCanceledException)
		{closing.Token.ThrowIfCancellationRequested();}
	}
	TabItem BuildRolloutTab()
	{
		var tab=new TabItem{Header="Piloten-Rollout",Content=GALREDOR.Presentation.PageScrolling.Create(rolloutRows)};
		return tab;
	}
	void ClearRollouts()
	{
		rolloutSetup.Clear();
		// MinValue makes the next FillRolloutContent fetch the repository immediately.
		rolloutContentStates.Clear();rolloutContentRepository=null;nextRolloutContentRepository=System.DateTimeOffset.MinValue;pilotRows.Clear();
		rolloutRows.Children.Clear();rolloutPage=null;
	}
	/// <summary>
	/// Each await may let a newer load begin. Current(epoch) is therefore checked after them, and a
	/// stale refresh returns without rendering. App assignments are reread at most every 30
	/// seconds. An early render happens only when no page is shown yet, so rows appear before the
	/// slower fills finish.
	/// </summary>
	async Task RefreshRollouts(string snapshot=null,string roster=null)
	{
		if(api==null)return;
		long epoch=loadingEpoch;
		RolloutPage page=await ReadCurrentRollout(snapshot,roster);
		if(!Current(epoch))return;
		if(System.DateTimeOffset.UtcNow>=nextRolloutAssignments)
		{
			appAssignments=await ReadAdmin<AppAssignmentPage>("/api/v1/admin/app-versions");
			nextRolloutAssignments=System.DateTimeOffset.UtcNow.AddSeconds(30);
		}
		if(!Current(epoch))return;
		await FillReportedProgress(page);
		if(rolloutPage==null)RenderRollouts(page);
		await FillRolloutContent(page);
		await RefreshPlacementHints(page);
		await FillRolloutSetup(page);
		closing.Token.ThrowIfCancellationRequested();
		if(!Current(epoch))return;
		if(Current(epoch))RenderRollouts(page);
	}
	/// <summary>
	/// Calls without hashes share one in-flight read, so overlapping refreshes issue a single
	/// request chain. Calls with a snapshot or roster hash always start their own read.
	/// </summary>
	Task<RolloutPage> ReadCurrentRollout(string snapshot=null,string roster=null)
	{
		if(snapshot!=null||roster!=null)return ReadCurrentRolloutCore(snapshot,roster);
		if(currentRosterRead!=null&&!currentRosterRead.IsCompleted)return currentRosterRead;
		return currentRosterRead=ReadCurrentRolloutCore(null,null);
	}
	/// <summary>
	/// Reads the rollout in slices of at most 25. Only the first request carries the caller's
	/// optional hashes; later ones pin the first slice's snapshot and roster hash. Any slice that
	/// breaks the rules throws InvalidDataException. It must name this target, hold at most 25
	/// items and repeat no subject across pages. The total must stay at most 10000. When continuing
	/// it must be non-empty with NextOffset equal to offset plus count. Its revision and hashes
	/// must match the first slice. For example, offset 0 with 25 items must report NextOffset 25; a
	/// value of 30 throws.
	/// </summary>
	async Task<RolloutPage> ReadCurrentRolloutCore(string snapshot,string roster)
	{
		RolloutPage page=null; int offset=0; HashSet<string> subjects=new(System.StringComparer.Ordinal);
		do
		{
			string path="/api/v1/admin/rollouts/current?offset="+offset+"&limit=25"+(page==null?(snapshot==null?"":"&snapshotHash="+Uri.EscapeDataString(snapshot))+(roster==null?"":"&rosterHash="+Uri.EscapeDataString(roster)):"&snapshotHash="+Uri.EscapeDataString(page.SnapshotHash)+"&rosterHash="+Uri.EscapeDataString(page.RosterHash));
			var slice=await ReadAdmin<RolloutPage>(path);
			if(slice.TargetId!=RolloutId||slice.Items==null||slice.Items.Count>25||slice.Items.Any(p=>!subjects.Add(p.Subject))||subjects.Count>10000||(slice.NextOffset.HasValue&&(slice.Items.Count==0||slice.NextOffset!=offset+slice.Items.Count))||(page!=null&&(slice.Revision!=page.Revision||slice.SnapshotHash!=page.SnapshotHash||slice.RosterHash!=page.RosterHash)))throw new System.IO.InvalidDataException("Invalid rollout page");
			AdministrationRules.Hash(slice.SnapshotHash);AdministrationRules.Hash(slice.RosterHash);
			// The first slice becomes the page; later items are appended and its NextOffset is
			// replaced, which ends the loop when null.
			if(page==null)page=slice;else{page.Items.AddRange(slice.Items);page.NextOffset=slice.NextOffset;}
			offset=slice.NextOffset??0;
		} while(page.NextOffset.HasValue);
		return page;
	}
	/// <summary>
	/// Rereads reported devices at most every 10 seconds. On a transport failure the old list is
	/// kept and the next try waits 30 seconds, while 401 and 403 still propagate. Progress is
	/// filled only for DifferentDistribution devices that have none, matched by subject and device
	/// id without the OPS version check.
	/// </summary>
	async Task FillReportedProgress(RolloutPage page)
	{
		if(System.DateTimeOffset.UtcNow>=nextReportedDevices)
		{
			try{reportedDevices=await ReadDevices();nextReportedDevices=System.DateTimeOffset.UtcNow.AddSeconds(10);}
			catch(ServerApiException exception)when(exception.Status==401||exception.Status==403){throw; }
			catch(Exception exception)when(exception is ServerApiException||exception is IOException||exception is HttpRequestException||exception is OperationCanceledException)
			{closing.Token.ThrowIfCancellationRequested();nextReportedDevices=System.DateTimeOffset.UtcNow.AddSeconds(30);}
		}
		RolloutContentState.ApplyDisabledStatus(page,reportedDevices);
		foreach(var pilot in page.Items)
			foreach(var device in pilot.Devices.Where(d=>d.State=="DifferentDistribution"&&d.ReportedProgress==null))
			{
				var current=reportedDevices.FirstOrDefault(d=>d.DiscordId==pilot.Subject&&d.DeviceId==device.DeviceId);
				if(current!=null)device.ReportedProgress=RolloutRules.ReportedProgress(current);
			}
	}
}
}
