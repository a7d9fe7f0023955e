/*
 * Builds the per-member feature permission matrix of the admin view. It reads the feature catalog,
 * adds one checkbox column per feature, and fills each member row with that member's assignment
 * from the admin API. Per-subject reads go through ReadFeatureAssignment, which reuses a cached
 * result or a running task before it starts a throttled read. Results land in featureCache and are
 * then pushed into featureRows. Work captures loadingEpoch and rechecks it, tabs.IsEnabled and the
 * closing token after awaits, so results that arrive after a reset or shutdown are dropped. A 401
 * or 403 reply locks the view and raises AccessDenied.
 */
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clipboard=System.Windows.Clipboard;
using Brushes=System.Windows.Media.Brushes;
using Color=System.Windows.Media.Color;
using ColorConverter=System.Windows.Media.ColorConverter;
using Cursors=System.Windows.Input.Cursors;
using MessageBox=System.Windows.MessageBox;
using Point=System.Windows.Point;
using WinForms=System.Windows.Forms;

namespace GALREDOR.Admin;

public sealed partial class AdminView:UserControl,IDisposable
{
    private async Task<GALREDOR.Protocol.FeatureDefinition[]> ReadFeatureCatalogCore()
    {
        var definitions=await ReadAdmin<GALREDOR.Protocol.FeatureDefinition[]>("/api/v1/admin/features/catalog");
        // The catalog is rejected before any column is rebuilt if it has more than 128 entries or
        // a repeated id under ordinal comparison. For example, ids a, b, a give 2 distinct ids for
        // 3 entries, so it throws InvalidDataException.
        if(definitions.Length>128||
           definitions.Select(d=>d.Id).Distinct(StringComparer.Ordinal).Count()!=definitions.Length)throw new InvalidDataException("Invalid feature catalog");
        ConfigureFeatureColumns(definitions);
        return featureCatalogCache=definitions;
    }
    private Task<GALREDOR.Protocol.FeatureAssignment> ReadFeatureAssignment(string subject,bool cached)
    {
        // With cached set, an assignment already in featureCache is returned without a request.
        if(cached&&featureCache.TryGetValue(subject,out var assignment))return Task.FromResult(assignment);
        // A caller asking for a subject whose read is still running gets the same task, so
        // concurrent callers share one request; a finished task is replaced by a new read.
        if(featureReads.TryGetValue(subject,out var running)&&!running.IsCompleted)return running;
        // The read version is captured now so the core read can tell whether the subject was
        // invalidated while its request was in flight.
        return featureReads[subject]=ReadFeatureAssignmentCore(subject,FeatureReadVersion(subject));
    }
    private async Task<GALREDOR.Protocol.FeatureAssignment> ReadFeatureAssignmentCore(string subject,long version)
    {
        // The epoch is taken before waiting for a slot, because the wait on featureReadSlots can
        // be long and a reset may happen meanwhile.
        var epoch=loadingEpoch;
        await featureReadSlots.WaitAsync(closing.Token);
        try
        {
            // This is rechecked after the slot is acquired, so a stale read never reaches the
            // server.
            if(epoch!=loadingEpoch||!tabs.IsEnabled||closing.IsCancellationRequested)throw new OperationCanceledException();
            var assignment=await ReadAdmin<GALREDOR.Protocol.FeatureAssignment>("/api/v1/admin/members/"+Uri.EscapeDataString(subject)+"/features");
            // A changed version means InvalidateFeatureRead ran during the request, for example
            // from an uncached LoadMemberFeatures, so this response is discarded.
            if(FeatureReadVersion(subject)!=version)throw new OperationCanceledException();
            if(assignment.Subject!=subject)throw new InvalidDataException("Invalid feature response");
            // An older response never replaces a newer one. With cached revision 7 and response
            // revision 5, the cache keeps 7, and 7 is applied and returned; an equal revision
            // replaces the entry.
            if(!featureCache.TryGetValue(subject,out var cached)||cached.Revision<=assignment.Revision)featureCache[subject]=assignment;
            ApplyMemberAssignment(subject,featureCache[subject]);
            return featureCache[subject];
        }
        finally{featureReadSlots.Release();}
    }
    private Task PreloadFeatures()
    {
        // If the view is not ready, the start flag stays false, so a later call can still begin
        // the preload.
        if(!initialized||!tabs.IsEnabled||closing.IsCancellationRequested)return Task.CompletedTask;
        // The preload runs at most once; later calls get the same task.
        if(featurePreloadStarted)return featurePreload??Task.CompletedTask;
        featurePreloadStarted=true;return featurePreload=PreloadFeaturesCore();
    }
    private async Task PreloadFeaturesCore()
    {
        var epoch=loadingEpoch;
        // A null from TryEnter skips the whole preload; otherwise the operation stays entered
        // until this method ends.
        using var operation=Operations.TryEnter();if(operation==null)return;
        try
        {
            await ReadFeatureCatalog();if(epoch!=loadingEpoch||!tabs.IsEnabled||closing.IsCancellationRequested)return;
            var devices=await ReadDevices();if(epoch!=loadingEpoch||!tabs.IsEnabled||closing.IsCancellationRequested)return;
            // The signed-in subject is left out of the preload.
            var own=identity?.CurrentLease(DateTimeOffset.UtcNow,true)?.Subject;
            // CYVATO_Default is read first, repeats are removed, and at most 10000 subjects are
            // kept.
            var subjects=new[]{"CYVATO_Default"}.Concat(devices.Select(d=>d.DiscordId).Where(s=>s!=own)).Distinct(StringComparer.Ordinal).Take(10000).ToArray();
            // The two-minute deadline and the reset checks in the loop stop the preload early. Ten
            // subjects, for example, are read in batches of 4, 4 and 2.
            var deadline=DateTimeOffset.UtcNow.AddMinutes(2);
            for(var index=0;index<subjects.Length&&epoch==loadingEpoch&&tabs.IsEnabled&&!closing.IsCancellationRequested&&DateTimeOffset.UtcNow<deadline;index+=4)
                await Task.WhenAll(subjects.Skip(index).Take(4).Select(async s=>
                {
                    // Reading with cached set means subjects that are already loaded cost nothing.
                    try{await ReadFeatureAssignment(s,true);}
                    catch(OperationCanceledException){}
                    catch(ServerApiException e)when(e.Status==401||e.Status==403)
                    {
                        // A denial only locks the view if the preload still belongs to the current
                        // epoch.
                        if(epoch==loadingEpoch&&tabs.IsEnabled&&!closing.IsCancellationRequested)
                        {
                            Lock();
                            AccessDenied?.Invoke(this,EventArgs.Empty);
                        }
                    }
                    catch(Exception e)when(!(e is OutOfMemoryException)){}
                }));
        }
        catch(OperationCanceledException){}
        catch(Exception e)when(!(e is OutOfMemoryException)){}
    }
    /// <summary>
    /// This is null when no row is selected.
    /// </summary>
    private string SelectedSubject=>(members.SelectedItem as MemberRow)?.Discord;
    private UIElement BuildMemberPanel()
    {
        ConfigureMemberDetails();
        // The removal state is refreshed both on selection change and when the context menu opens.
        members.SelectionChanged+=(s,e)=>RefreshMemberRemoval();
        var removeMenu=new ContextMenu{Items={removeMember}};members.ContextMenu=removeMenu;removeMenu.Opened+=(s,e)=>RefreshMemberRemoval();
        removeMember.Click+=async(s,e)=>await RemoveSelectedMember();
        // A right-click selects the row under the pointer, or clears the selection when the click
        // is not on a row, so the context menu always acts on the row that was clicked.
        members.PreviewMouseRightButtonDown+=(s,e)=>members.SelectedItem=(e.OriginalSource as DependencyObject is {} source&&
            ItemsControl.ContainerFromElement(members,source) is DataGridRow row)?row.Item:null;
        var table=CardTable(members);
        // Only the member column header is centered here; feature headers get their own style in
        // ConfigureFeatureColumns.
        var headerStyle=new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),(Style)FindResource("JgCardTableHeader"));
        headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Center));
        members.Columns[0].HeaderStyle=headerStyle;
        return PageScrolling.Create(table);
    }
    private void ClearFeatures()
    {
        foreach(var row in featureRows.Values)
        {
            // Rows are reset before the dictionary is cleared, so any row still shown by the grid
            // displays an empty state.
            row.Assignment=null;row.Saving=false;row.Loading=false;row.Pending.Clear();row.Feedback="";row.Refresh();
        }
        // Raising featureRowsVersion ends a running refresh loop after its pass. Nulling
        // featureMatrixLoad lets the next RefreshFeatureMatrix start a new task. Column 0, the
        // member name, is kept.
        featureRowsVersion++;featureRows.Clear();featureDefinitions=System.Array.Empty<GALREDOR.Protocol.FeatureDefinition>();featureMatrixLoad=null;
        while(members.Columns.Count>1)members.Columns.RemoveAt(members.Columns.Count-1);
    }
    private bool CurrentFeatureRow(MemberRow row,long epoch)
    {
        // A row only counts as current if the very same object is still registered under its
        // subject. A replacement row with the same key fails ReferenceEquals.
        return epoch==loadingEpoch&&!closing.IsCancellationRequested&&tabs.IsEnabled&&
               featureRows.TryGetValue(row.Discord,out var current)&&ReferenceEquals(current,row);
    }
    private void EnsureFeatureCells(MemberRow row)
    {
        // Cells are rebuilt only when their id order differs from the definitions, so existing
        // cell objects survive unchanged catalogs.
        if(row.Cells.Select(c=>c.Id).SequenceEqual(featureDefinitions.Select(d=>d.Id)))return;
        row.Cells=featureDefinitions.Select(d=>new MemberFeatureCell(row,d)).ToList();
        row.RefreshCells();
    }
    private void ConfigureFeatureColumns(GALREDOR.Protocol.FeatureDefinition[] definitions)
    {
        // Ids and names are compared together, so renaming a feature also rebuilds the columns,
        // while an identical catalog keeps them.
        if(featureDefinitions.Select(d=>d.Id+"\0"+d.Name).SequenceEqual(definitions.Select(d=>d.Id+"\0"+d.Name)))return;
        featureDefinitions=definitions;
        // Rows get matching cells before the columns are created, so each Cells[i] binding
        // resolves.
        foreach(var row in featureRows.Values)EnsureFeatureCells(row);
        while(members.Columns.Count>1)members.Columns.RemoveAt(members.Columns.Count-1);
        var cellStyle=(Style)FindResource("JgCardTableChoiceCell");
        for(var index=0;index<definitions.Length;index++)
        {
            // Column i binds to Cells[i], which relies on EnsureFeatureCells building cells in
            // catalog order.
            var bindingPath="Cells["+index+"]";
            var visual=new FrameworkElementFactory(typeof(Grid));
            visual.SetBinding(FrameworkElement.DataContextProperty,new Binding(bindingPath));
            // The Grid's DataContext is the cell, so CanChange here is read from the cell.
            visual.SetBinding(UIElement.IsEnabledProperty,new Binding("CanChange"));
            var button=new FrameworkElementFactory(typeof(CheckBox));
            button.SetValue(FrameworkElement.MinHeightProperty,46d);
            button.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Stretch);
            button.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Stretch);
            button.SetValue(FrameworkElement.MarginProperty,new Thickness(0));
            button.SetValue(System.Windows.Controls.Primitives.ButtonBase.ClickModeProperty,ClickMode.Press);
            button.SetValue(FrameworkElement.FocusVisualStyleProperty,null);
            button.SetResourceReference(Control.ForegroundProperty,"JgOnAccent");
            button.SetResourceReference(Control.TemplateProperty,"JgTableSquareChoice");
            // The binding is OneWay, so a click only toggles the box visually and never writes
            // Allowed. SaveMemberFeature receives the new IsChecked as the requested value.
            button.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new Binding("Allowed"){Mode=BindingMode.OneWay});
            button.SetBinding(System.Windows.Automation.AutomationProperties.NameProperty,new Binding("AccessibleName"));
            button.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,new RoutedEventHandler(async(s,e)=>
            {
                if(s is CheckBox button&&button.DataContext is MemberFeatureCell cell)await SaveMemberFeature(cell,button.IsChecked==true);
            }));
            visual.AppendChild(button);
            var headerStyle=new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),members.ColumnHeaderStyle);
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Center));
            var header=new System.Windows.Controls.Primitives.DataGridColumnHeader
            {
                Content=definitions[index].Name,Style=headerStyle,
                FontFamily=members.FontFamily,FontSize=members.FontSize,FontWeight=members.FontWeight,
                FontStyle=members.FontStyle,FontStretch=members.FontStretch
            };
            // The header is measured without limits to get its text width. The column minimum is
            // that width rounded up, but at least 50; for example, 63.2 gives 64.
            header.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
            members.Columns.Add(new DataGridTemplateColumn
            {
                Header=definitions[index].Name,HeaderStyle=headerStyle,CellStyle=cellStyle,
                MinWidth=Math.Max(50,Math.Ceiling(header.DesiredSize.Width)),
                Width=new DataGridLength(1,DataGridLengthUnitType.Star),
                CellTemplate=new DataTemplate{VisualTree=visual}
            });
        }
    }
    private void BindMemberMatrix(List<object> source)
    {
        // The version bump makes a running RefreshFeatureMatrixCore pass repeat over the rebound
        // rows.
        featureRowsVersion++;
        var selected=SelectedSubject;
        var rows=new List<object>();
        var keep=new HashSet<string>(StringComparer.Ordinal);
        // A CYVATO_Default row is always placed first, and any source row with that subject is
        // skipped, so it appears only once.
        foreach(var r in new[]{new MemberRow{Discord="CYVATO_Default",Mitglied="CYVATO_Default"}}.Concat(source.Cast<MemberRow>().Where(row=>row.Discord!="CYVATO_Default")))
        {
            keep.Add(r.Discord);
            // Existing row objects are reused, so loads already in flight still pass
            // CurrentFeatureRow; new subjects register the incoming object.
            if(!featureRows.TryGetValue(r.Discord,out var row))featureRows[r.Discord]=row=r;
            row.Mitglied=r.Mitglied;EnsureFeatureCells(row);
            // A row that is saving keeps its own assignment instead of the cached one.
            if(!row.Saving&&featureCache.TryGetValue(row.Discord,out var cached))row.Assignment=cached;
            row.Refresh();
            rows.Add(row);
        }
        // Subjects missing from the new source are dropped, which makes their pending loads stale.
        foreach(var subject in featureRows.Keys.Where(s=>!keep.Contains(s)).ToArray())featureRows.Remove(subject);
        // The member column is as wide as its widest name, with the header text Mitglied included.
        // Each name is measured inside a cell that uses the grid's cell style, plus 4.
        members.Columns[0].MinWidth=Math.Ceiling(rows.Cast<MemberRow>().Select(r=>r.Mitglied).Append("Mitglied").Max(name=>
        {
            var text=new TextBlock{Text=name,Style=((DataGridBoundColumn)members.Columns[0]).ElementStyle,
                FontFamily=members.FontFamily,FontSize=members.FontSize,FontWeight=members.FontWeight,
                FontStyle=members.FontStyle,FontStretch=members.FontStretch};
            var measure=new System.Windows.Controls.DataGridCell{Style=members.CellStyle??(Style)FindResource(typeof(System.Windows.Controls.DataGridCell)),Content=text};
            measure.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
            return measure.DesiredSize.Width+4;
        }));
        members.Columns[0].Width=new DataGridLength(members.Columns[0].MinWidth);
        // The selection is restored by subject; it becomes null if that subject is gone.
        members.ItemsSource=rows;members.SelectedItem=rows.Cast<MemberRow>().FirstOrDefault(r=>r.Discord==selected);
        RefreshMemberRemoval();RefreshFeatureMatrix();
    }
    private Task RefreshFeatureMatrix()
    {
        if(api==null||!tabs.IsEnabled||closing.IsCancellationRequested)return Task.CompletedTask;
        // A running load is returned instead of starting a second one.
        return featureMatrixLoad!=null&&!featureMatrixLoad.IsCompleted?featureMatrixLoad:
            featureMatrixLoad=RefreshFeatureMatrixCore();
    }
    private async Task RefreshFeatureMatrixCore()
    {
        var epoch=loadingEpoch;
        try
        {
            await ReadFeatureCatalog();if(epoch!=loadingEpoch||!tabs.IsEnabled||closing.IsCancellationRequested)return;
            // Passes repeat until none of them overlapped a rebind, so rows added during a pass
            // are loaded too.
            while(true)
            {
                var version=featureRowsVersion;
                var rows=featureRows.Values.ToArray();
                // Rows are loaded four at a time, all from cache where possible.
                for(var index=0;index<rows.Length&&epoch==loadingEpoch&&tabs.IsEnabled;index+=4)
                    await Task.WhenAll(rows.Skip(index).Take(4).Select(r=>LoadMemberFeatures(r,true)));
                if(version==featureRowsVersion||epoch!=loadingEpoch||!tabs.IsEnabled||closing.IsCancellationRequested)break;
            }
        }
        catch(Exception e)when(!(e is OutOfMemoryException))
        {
            if(epoch!=loadingEpoch||closing.IsCancellationRequested)return;
            if(e is ServerApiException server&&(server.Status==401||server.Status==403)){Lock();AccessDenied?.Invoke(this,EventArgs.Empty);return;}
            // Any other failure puts the load-failure message on every row.
            foreach(var row in featureRows.Values){row.Feedback="Modulfreigaben konnten nicht geladen werden.";row.Refresh();}
        }
    }
    private void ApplyMemberAssignment(string subject,GALREDOR.Protocol.FeatureAssignment assignment)
    {
        // Rows that are saving are not overwritten by fetched data.
        if(featureRows.TryGetValue(subject,out var row)&&!row.Saving)
        {
            row.Assignment=assignment;row.Refresh();
        }
    }
    private async Task LoadMemberFeatures(MemberRow row,bool cached)
    {
        var epoch=loadingEpoch;
        // Rows that are stale, saving or already loading are skipped, so a row never has two loads
        // at once.
        if(!CurrentFeatureRow(row,epoch)||row.Saving||row.Loading)return;
        // An uncached load drops the cache entry, invalidates any running read so its result is
        // discarded, and clears the shown assignment.
        row.Loading=true;row.Feedback="";if(!cached){featureCache.Remove(row.Discord);InvalidateFeatureRead(row.Discord);row.Assignment=null;}row.Refresh();
        // When no operation can be entered, the row shows a message and no read is made.
        using var operation=Operations.TryEnter();if(operation==null){row.Loading=false;row.Feedback="Appupdate läuft.";row.Refresh();return;}
        try
        {
            var assignment=await ReadFeatureAssignment(row.Discord,cached);
            // The result is applied only while the row is still current; the finally block below
            // clears Loading under the same check.
            if(CurrentFeatureRow(row,epoch)){row.Assignment=assignment;row.Feedback="";}
        }
        catch(Exception e)when(!(e is OutOfMemoryException))
        {
            if(!CurrentFeatureRow(row,epoch))return;
            if(e is ServerApiException server&&(server.Status==401||server.Status==403)){Lock();AccessDenied?.Invoke(this,EventArgs.Empty);return;}
            row.Assignment=null;row.Feedback="Modulfreigaben konnten nicht geladen werden.";
        }
        finally{if(CurrentFeatureRow(row,epoch)){row.Loading=false;row.Refresh();}}
    }
}
