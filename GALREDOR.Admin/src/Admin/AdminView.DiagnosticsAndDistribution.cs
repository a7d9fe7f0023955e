/*
 * Builds the admin diagnostics tab and runs livery distribution, plus a small cache for feature
 * reads. Diagnostic reports are fetched page by page from the admin API into diagnosticReports.
 * RenderDiagnostics then turns them into reused grid rows, and at most one row has its details
 * open. diagnosticEpoch is raised by every load and clear, and an older load drops its results
 * when it sees the change. Distribution goes through a workflow object that is built fresh on each
 * call; a failed step backs off exponentially before the next attempt. A drag-and-drop handler
 * takes a single folder or ZIP to prepare a livery.
 */
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
namespace GALREDOR.Admin;
public sealed partial class AdminView:UserControl,IDisposable
{
TabItem BuildDiagnosticTab()
{
var page=new DockPanel();
var filters=new StackPanel();DockPanel.SetDock(filters,Dock.Top);page.Children.Add(filters);
filters.Children.Add(diagnosticPilots);
// Choosing a pilot writes its Id into the filter, and TextChanged then re-renders the grid. With
// no pilot chosen the filter becomes empty, which shows every report. The choosingDiagnosticPilot
// guard lets code change the selection without touching the filter.
diagnosticPilots.SelectionChanged += (_,_)=>{if(!choosingDiagnosticPilot)diagnosticFilter.Text=(diagnosticPilots.SelectedItem as DiagnosticPilotChoice)?.Id??"";};
diagnosticFilter.TextChanged += (_,_)=>RenderDiagnostics();
diagnosticGrid.AutoGenerateColumns=false;
// Each tuple is (header, binding path, minimum width). Error is a star column that takes the
// remaining width, Time and Version size to their cells, and Pilot and Area stay fixed at their
// minimum width.
foreach(var column in new[]{("Pilot","Pilot",120),("Zeitpunkt","Time",130),("Bereich","Area",145),("Fehler","Error",230),("Version","Version",80)})diagnosticGrid.Columns.Add(new DataGridTextColumn {Header=column.Item1,Binding=new Binding(column.Item2),MinWidth=column.Item3,Width=column.Item2 is "Error"?new DataGridLength(1,DataGridLengthUnitType.Star):column.Item2 is "Time" or "Version"?DataGridLength.SizeToCells:new DataGridLength(column.Item3)});
var markHandled=new MenuItem {Header="Als erledigt markieren"};var menu=new ContextMenu();menu.Items.Add(markHandled);diagnosticGrid.ContextMenu=menu;
// The item is enabled only for a row with a 64-character event hash; MarkDiagnosticHandled checks
// the same condition again before sending.
menu.Opened+=(_,_)=>markHandled.IsEnabled=diagnosticGrid.SelectedItem is DiagnosticRow row && row.Report.EventHash.Length==64;
markHandled.Click+=async(_,_)=>await Run(MarkDiagnosticHandled);
diagnosticGrid.ItemsSource=diagnosticRows;
// Selection changes caused by RenderDiagnostics moving or removing rows are ignored, so only user
// selection expands a row.
diagnosticGrid.SelectionChanged+=(_,_)=>{if(!renderingDiagnostics)ExpandDiagnostic(diagnosticGrid.SelectedItem as DiagnosticRow);};
diagnosticGrid.PreviewMouseLeftButtonDown+=DiagnosticClick;
diagnosticGrid.PreviewMouseLeftButtonUp+=DiagnosticRelease;
// Space or Enter on a focused cell toggles the selected row, like a mouse click, and marks the key
// handled so the grid does not process it as well.
diagnosticGrid.PreviewKeyDown+=(_,e)=>{if((e.Key is Key.Space or Key.Enter)&&Keyboard.FocusedElement is DependencyObject source&&DiagnosticAncestor<DataGridCell>(source)!=null&&diagnosticGrid.SelectedItem is DiagnosticRow row){ToggleDiagnostic(row);e.Handled=true;}};
// The details are a read-only, wrapping, borderless TextBox. Its template is reduced to a
// non-focusable ScrollViewer named PART_ContentHost, the part a TextBox needs to host its text,
// with scroll bars disabled. The text can be selected and copied, and it takes its full height
// instead of scrolling inside the row.
var detailText=new FrameworkElementFactory(typeof(TextBox));detailText.SetBinding(TextBox.TextProperty,new Binding(nameof(DiagnosticRow.Detail)){Mode=BindingMode.OneWay});detailText.SetValue(TextBoxBase.IsReadOnlyProperty,true);detailText.SetValue(TextBoxBase.AcceptsReturnProperty,true);detailText.SetValue(TextBox.TextWrappingProperty,TextWrapping.Wrap);detailText.SetValue(Control.BorderThicknessProperty,new Thickness(0));detailText.SetValue(Control.BackgroundProperty,Brushes.Transparent);detailText.SetValue(Control.PaddingProperty,new Thickness(9,8,9,10));detailText.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Top);var content=new FrameworkElementFactory(typeof(ScrollViewer),"PART_ContentHost");content.SetValue(FrameworkElement.FocusableProperty,false);detailText.SetValue(Control.TemplateProperty,new ControlTemplate(typeof(TextBox)){VisualTree=content});detailText.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,ScrollBarVisibility.Disabled);detailText.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,ScrollBarVisibility.Disabled);diagnosticGrid.RowDetailsTemplate=new DataTemplate {VisualTree=detailText};
var diagnosticTable=new Grid();diagnosticTable.Children.Add(CardTable(diagnosticGrid));diagnosticGrid.SetResourceReference(DataGrid.RowStyleProperty,"JgDiagnosticRow");
DockPanel.SetDock(diagnosticTable,Dock.Top);page.Children.Add(diagnosticTable);
return diagnosticTab=new TabItem {Header="Diagnose",Content=PageScrolling.Create(page)};
}
/// <summary>
/// Keeps at most one expanded row by collapsing the previous one first; passing null collapses all
/// rows.
/// </summary>
void ExpandDiagnostic(DiagnosticRow? row)
{if(expandedDiagnosticRow!=null)expandedDiagnosticRow.IsExpanded=false;expandedDiagnosticRow=row;if(row!=null)row.IsExpanded=true;}
/// <summary>
/// wasExpanded is read before SelectedItem is set, because the SelectionChanged handler calls
/// ExpandDiagnostic and replaces expandedDiagnosticRow.
/// </summary>
void ToggleDiagnostic(DiagnosticRow row){bool wasExpanded=row==expandedDiagnosticRow;diagnosticGrid.SelectedItem=row;ExpandDiagnostic(wasExpanded?null:row);}
static T? DiagnosticAncestor<T>(DependencyObject? source) where T:DependencyObject
{
// Climbs visual parents and falls back to logical parents for non-visual elements such as text
// runs, which have no visual parent; the start element itself can match.
for(DependencyObject? current=source;current!=null;current=current is Visual?VisualTreeHelper.GetParent(current):LogicalTreeHelper.GetParent(current))
if(current is T found)return found;
return null;
}
/// <summary>
/// A press inside the details panel only records the row and position, so text selection still
/// works; DiagnosticRelease decides later. A press elsewhere in a row toggles it. The event is
/// marked handled, so the current cell and focus are set here by hand.
/// </summary>
void DiagnosticClick(object sender,MouseButtonEventArgs e)
{
// Cleared first so a press that did not start in the details cannot be paired with a later
// release.
detailClickRow=null;
var source=e.OriginalSource as DependencyObject;
var row=DiagnosticAncestor<DataGridRow>(source)?.Item as DiagnosticRow;
if(row==null)return;
if(DiagnosticAncestor<DiagnosticDetailsPanel>(source)!=null){detailClickRow=row;detailClickStart=e.GetPosition(diagnosticGrid);return;}
var cell=DiagnosticAncestor<DataGridCell>(source);
ToggleDiagnostic(row);
if(cell!=null){diagnosticGrid.CurrentCell=new DataGridCellInfo(row,cell.Column);cell.Focus();}
e.Handled=true;
}
/// <summary>
/// A release collapses the expanded row only if the press began in that row's details and the
/// release is inside a details panel. The pointer must also have moved less than the system drag
/// distance, and no text may be selected. With a threshold of 4, a 10-pixel drag keeps the row
/// open.
/// </summary>
void DiagnosticRelease(object sender,MouseButtonEventArgs e)
{
var row=detailClickRow;detailClickRow=null;
if(row==null||row!=expandedDiagnosticRow)return;
if(DiagnosticAncestor<DiagnosticDetailsPanel>(e.OriginalSource as DependencyObject)==null)return;
Vector drag=e.GetPosition(diagnosticGrid)-detailClickStart;
if(Math.Abs(drag.X)>=SystemParameters.MinimumHorizontalDragDistance||Math.Abs(drag.Y)>=SystemParameters.MinimumVerticalDragDistance)return;
if(DiagnosticAncestor<TextBox>(e.OriginalSource as DependencyObject) is {SelectionLength:>0})return;
ExpandDiagnostic(null);e.Handled=true;
}
/// <summary>
/// Raising the epoch makes any LoadDiagnostics still running discard its pages at its next check.
/// </summary>
void ClearDiagnostics()
{
diagnosticEpoch++;
ExpandDiagnostic(null);
diagnosticReports.Clear();
diagnosticRows.Clear();
}
/// <summary>
/// Rows are matched to the filtered reports by (Subject, DeviceId, Event.Id) and updated in place,
/// moved to their index or inserted, and the leftover tail is removed. Example: rows [A,B,C] and
/// reports [C,A]. C moves from 2 to 0, giving [C,A,B], A is already at 1, and B is trimmed.
/// </summary>
void RenderDiagnostics()
{
var selected=diagnosticGrid.SelectedItem as DiagnosticRow;
var expanded=expandedDiagnosticRow;
// Set while rows move so the grid's own selection changes do not expand rows; the finally block
// always resets it.
renderingDiagnostics=true;
try
{
var filter=diagnosticFilter.Text.Trim();
// The rows come from reports that LoadDiagnostics has already checked for duplicate keys, so
// ToDictionary sees unique keys.
var existing=diagnosticRows.ToDictionary(r=>(r.Report.Subject,r.Report.DeviceId,r.Report.Event.Id));
int index=0;
// After trimming, an empty filter shows everything; otherwise Subject must match the filter
// exactly.
foreach(var report in diagnosticReports.Where(r=>filter==""||r.Subject==filter))
{
if(existing.TryGetValue((report.Subject,report.DeviceId,report.Event.Id),out var row))
{
row.Update(report);
int current=diagnosticRows.IndexOf(row);
if(current!=index)diagnosticRows.Move(current,index);
}
else diagnosticRows.Insert(index,new DiagnosticRow {Report=report});
index++;
}
while(diagnosticRows.Count>index)diagnosticRows.RemoveAt(diagnosticRows.Count-1);
// Selection and expansion are restored by row reference, so a report that vanished from the
// filtered set simply loses them.
diagnosticGrid.SelectedItem=diagnosticRows.FirstOrDefault(r=>ReferenceEquals(r,selected));
var expandedRow=diagnosticRows.FirstOrDefault(r=>ReferenceEquals(r,expanded));
// Calls ExpandDiagnostic only when the result differs, so a row that is still expanded is not
// collapsed and expanded again.
if(!ReferenceEquals(expandedRow,expandedDiagnosticRow))ExpandDiagnostic(expandedRow);
}
finally{renderingDiagnostics=false;}
}
/// <summary>
/// Pages go backwards through the before cursor, 100 items per request, until the server returns no
/// Before. After each await the call gives up silently on a newer epoch, on closing or when the
/// tabs are disabled. Reports replace the list only after every page is read, so partial results
/// never show.
/// </summary>
async Task LoadDiagnostics()
{
if(api==null)return;
int epoch=++diagnosticEpoch;
var watch=Stopwatch.StartNew();var reports=new List<PilotDiagnostic>();var seen=new HashSet<string>(StringComparer.Ordinal);long? before=null;
do
{
// The whole read shares a two-minute budget and fails with a TimeoutException once it passes.
if(watch.Elapsed>TimeSpan.FromMinutes(2))throw new TimeoutException("Diagnostic read budget exceeded");
var page=await ReadAdmin<DiagnosticPage>($"/api/v1/admin/diagnostics?limit=100{(before.HasValue?$"&before={before.Value}":"")}");
if(epoch!=diagnosticEpoch||closing.IsCancellationRequested||!tabs.IsEnabled)return;
// A page with items and a next cursor must have a positive cursor equal to the last item's
// Sequence and lower than the previous cursor, so the loop keeps moving and ends. Example: after
// before=500, Before 420 ending at Sequence 420 passes, but Before 500 fails.
if(page.Items==null||page.Items.Count>100||(page.Before is {} older&&page.Items.Count!=0&&(older<=0||older!=page.Items.Last().Sequence||(before is {} loaded&&older>=loaded))))throw new InvalidDataException("Invalid diagnostic page");
// Each event is validated, and a report whose Subject, DeviceId and event Id repeat on any page
// fails the whole load.
foreach(var report in page.Items){DiagnosticRules.Validate(report.Event);if(!seen.Add(report.Subject+":"+report.DeviceId+":"+report.Event.Id))throw new InvalidDataException("Duplicate diagnostic report");reports.Add(report);}
before=page.Before;
}while(before.HasValue);
diagnosticReports=reports;RenderDiagnostics();
}
/// <summary>
/// Sends one handling item with its event hash and requires the server to confirm exactly one
/// update. It reloads only if no clear or reload happened while the request ran.
/// </summary>
async Task MarkDiagnosticHandled()
{
if(api==null||diagnosticGrid.SelectedItem is not DiagnosticRow row||row.Report.EventHash.Length!=64)return;
var report=row.Report;
int epoch=diagnosticEpoch;
var receipt=await api.Send<DiagnosticHandlingReceipt>("POST","/api/v1/admin/diagnostics/handling",new DiagnosticHandlingRequest{Items=new(){new DiagnosticHandlingItem{Subject=report.Subject,DeviceId=report.DeviceId,EventId=report.Event.Id,EventHash=report.EventHash}}},closing.Token);
if(receipt.Updated!=1)throw new InvalidDataException("Diagnostic handling was not confirmed");
if(epoch==diagnosticEpoch&&!closing.IsCancellationRequested&&tabs.IsEnabled)await LoadDiagnostics();
}
/// <summary>
/// Validates the event, then builds the multi-line text shown in the row details: name and subject,
/// description, operation and report ids, versions, HRESULT and HTTP status, update and sync state,
/// then one stack frame per line.
/// </summary>
internal static string Detail(PilotDiagnostic report)
{
var record=report.Event;
DiagnosticRules.Validate(record);
return $"{report.DisplayName} · {report.Subject}{Environment.NewLine}{DiagnosticRules.Description(record)}{Environment.NewLine}Vorgang: {record.OperationId} · Bericht: {record.Id}{Environment.NewLine}Windows: {record.Context.WindowsVersion} · OPS: {record.Context.OPSVersion}{Environment.NewLine}HRESULT: {record.HResult} · HTTP: {record.HttpStatus}{Environment.NewLine}Update: {record.Context.UpdateState} · Synchronisation: {record.Context.SyncState}{Environment.NewLine}{string.Join(Environment.NewLine,record.Frames)}";
}
/// <summary>
/// &amp;&amp; binds tighter than ||, so either an approved batch file or an active distribution job
/// file is enough to return true.
/// </summary>
public static bool HasApprovedDistribution(string root)
{
PrivateState.Check(root);
return File.Exists(Path.Combine(root,"distribution-batch.json"))&&BatchWorkflow.Approved(new PrivateState(root).Read<BatchJob>("distribution-batch.json"))||File.Exists(Path.Combine(root,"distribution-job.json"))&&DistributionWorkflow.Active(new PrivateState(root).Read<DistributionJob>("distribution-job.json"));
}
public async Task ResumeApprovedDistributionAsync()
{
// busy and closing are checked again after awaiting HasDuePublisherWork, since either may have
// changed during the await.
if(busy||closing.IsCancellationRequested||DateTimeOffset.UtcNow<nextAdminAttempt||!await HasDuePublisherWork()||busy||closing.IsCancellationRequested)return;
await Run(async()=>{await Refresh();await ContinueDistribution();});
}
/// <summary>
/// Needs a current lease and a loaded API and config, else it throws UnauthorizedAccessException.
/// The workflow is rooted at the parent of importStorageRoot and bound to the lease subject.
/// </summary>
DistributionWorkflow Distribution()
{
var lease=identity?.CurrentLease(DateTimeOffset.UtcNow,true)??throw new UnauthorizedAccessException();if(api==null||config==null)throw new UnauthorizedAccessException();
return new(store,Path.GetDirectoryName(importStorageRoot)!,api,config.BackendOrigin,lease.Subject,config.TrustedKeys);
}
void RequireNoBatch()
{if(BatchWorkflow.Open(store.Read<BatchJob>("distribution-batch.json")))throw new ImportProblem("Bitte den Gesamtentwurf zuerst abschließen oder zurücksetzen.");}
void RequireNoDistribution()
{
RequireNoBatch();
if(DistributionWorkflow.Active(store.Read<DistributionJob>("distribution-job.json")))throw new ImportProblem("Ein freigegebener Verteilauftrag ist noch offen. Bei Konflikten zuerst die Auswahl verwerfen; veröffentlichte Inhalte bleiben erhalten.");
}
/// <summary>
/// Approves only if the refreshed server revision still equals the revision the livery was prepared
/// against. It then resets the backoff so ContinueDistribution runs at once.
/// </summary>
async Task DistributeLivery()
{
if(preparedLivery==null)throw new ImportProblem("Bitte zuerst eine Livery auswählen.");
await Refresh();
if(repository==null||repository.Revision!=preparedLivery.BaseRevision)throw new ImportProblem("Der Serverstand hat sich geändert. Bitte die Quelle erneut auswählen.");
Distribution().Approve(preparedLivery,importPackageName.Text);
importPackageName.IsReadOnly=true;nextDistributionAttempt=DateTimeOffset.MinValue;distributionFailures=0;
await ContinueDistribution();
}
async Task ContinueDistribution()
{
await ContinueBatch();
// Returns without work when there is no job file or the backoff delay has not yet passed.
if(store.Read<DistributionJob>("distribution-job.json")==null||DateTimeOffset.UtcNow<nextDistributionAttempt)return;
var workflow=Distribution();var job=workflow.ReadBound();
// For a completed job only the summary text is restored, and only when no new livery is prepared.
if(job?.Phase=="Completed")
{if(preparedLivery==null){importPackageName.Text=job.Request.Manifest.Name;importPackageName.IsReadOnly=true;importSummary.Text="Veröffentlicht: "+job.Request.Manifest.Name+" · Version "+job.Request.Manifest.Version+". Die Mitglieder gleichen den Inhalt automatisch ab.";}return;}
try{
publisherWaiting=false;
await workflow.Continue(closing.Token,(phase,percent)=>{
if(closing.IsCancellationRequested)return;
// The bar is indeterminate while no percent is given, except in Conflict and Attention. It is
// visible only in the active phases, and any unlisted phase gets the paused, check-the-source
// message.
progress.IsIndeterminate=percent==null&&phase!="Conflict"&&phase!="Attention";
progress.Visibility=new[]{"Checking","Uploading","AwaitingServer","Publishing","Resetting"}.Contains(phase)?Visibility.Visible:Visibility.Collapsed;
progress.Value=percent??0;importPackageName.IsReadOnly=true;
importSummary.Text=phase=="AwaitingServer"?"Server bestätigt bereits übertragene Daten …":phase=="Checking"?"Freigegebene Dateien werden geprüft …":phase=="Uploading"?"Verteilung läuft · Upload"+(percent.HasValue?" "+percent.Value.ToString("F1",CultureInfo.CurrentCulture)+" %":" …"):phase=="Publishing"?"Upload vollständig · Veröffentlichung wird bestätigt …":phase=="Completed"?"Veröffentlicht. Die Mitglieder übernehmen den Inhalt beim automatischen Abgleich.":phase=="Conflict"?"Verteilung pausiert: Der Serverstand hat sich geändert. Auswahl verwerfen und den aktuellen Stand neu prüfen.":"Verteilung pausiert: Die freigegebene Quelle oder Serverantwort muss geprüft werden. Auswahl verwerfen und erneut vorbereiten.";
status.Text=importSummary.Text;PublicationProgress?.Invoke(phase,percent);
},sample=>{importSummary.Text=status.Text=CompactProgressText.Format(sample.Detail,false);PublicationTransfer?.Invoke(sample);});
distributionFailures=0;nextDistributionAttempt=DateTimeOffset.MinValue;
// Read again after Continue so that prepared state is cleared only once the job is really
// completed.
var completed=workflow.Read();
if(completed?.Phase=="Completed")
{preparedLivery=null;simpleUploadId=null;importFiles.ItemsSource=null;importPackageName.Text=completed.Request.Manifest.Name;}
}catch(Exception exception)
{nextDistributionAttempt=DateTimeOffset.UtcNow.AddSeconds(Math.Min(300,15*Math.Pow(2,Math.Min(++distributionFailures,5))));publisherWaiting=TransientPublisherFailure(exception)&&!closing.IsCancellationRequested;PublicationProgress?.Invoke(publisherWaiting?"Waiting":"Attention",null);throw;
}finally{progress.IsIndeterminate=publisherWaiting;}
}
/// <summary>
/// Accepts exactly one dropped path that is a folder or a file ending in .zip, in any case.
/// </summary>
static string? DroppedLivery(IDataObject data)
{
if(!data.GetDataPresent(DataFormats.FileDrop))return null;
var paths=data.GetData(DataFormats.FileDrop) as string[];
if(paths==null||paths.Length!=1)return null;
var path=paths[0];
if(!Directory.Exists(path)&&(!File.Exists(path)||!Path.GetExtension(path).Equals(".zip",StringComparison.OrdinalIgnoreCase)))return null;
return path;
}
void ImportDragOver(object sender,DragEventArgs e)
{e.Effects=!busy&&tabs.IsEnabled&&!DistributionWorkflow.Active(store.Read<DistributionJob>("distribution-job.json"))&&DroppedLivery(e.Data)!=null?DragDropEffects.Copy:DragDropEffects.None;e.Handled=true;}
async void ImportDrop(object sender,DragEventArgs e)
{
e.Handled=true;
if(busy||!tabs.IsEnabled)return;
var dropped=DroppedLivery(e.Data);
// The missing-drop error is thrown inside Run so it is shown like other import problems; the
// second argument says whether the drop is a file rather than a folder.
await Run(()=>dropped==null?throw new ImportProblem("Bitte genau einen Livery-Ordner oder ein ZIP ablegen."):PrepareLivery(dropped,!Directory.Exists(dropped)));
}
void ClearFeatureCache()
{featureCache.Clear();featureReads.Clear();featureReadVersions.Clear();featureCatalogCache=null;featureCatalogRead=null;featurePreloadStarted=false;featurePreload=null;ClearFeatures();}
long FeatureReadVersion(string subject)=>featureReadVersions.TryGetValue(subject,out var version)?version:0;
/// <summary>
/// Raises the subject's read version and drops its cached read, so the next read starts anew.
/// </summary>
void InvalidateFeatureRead(string subject){featureReadVersions[subject]=FeatureReadVersion(subject)+1;featureReads.Remove(subject);}
/// <summary>
/// Returns the cached catalog, else shares a read still in progress; a finished read that left no
/// cache starts a new one.
/// </summary>
Task<FeatureDefinition[]> ReadFeatureCatalog()
{
if(featureCatalogCache!=null)return Task.FromResult(featureCatalogCache);
if(featureCatalogRead is {IsCompleted:false})return featureCatalogRead;
return featureCatalogRead=ReadFeatureCatalogCore();
}
}
