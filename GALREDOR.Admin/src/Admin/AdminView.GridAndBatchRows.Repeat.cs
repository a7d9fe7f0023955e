// Out of the build (see GALREDOR.Admin.csproj): repeats moved out of AdminView.LifecycleAndBatchRun.cs.
// Grid() was never called and hid the WPF Grid type; the 13-argument BatchRow form of the batch
// rows is replaced by BatchRowOf (AdminView.BatchImportAndRows.cs).
using System.Windows;
using System.Windows.Controls;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView
{
    static DataGrid Grid() => new() { IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false, Margin = new Thickness(4) };

    void RenderBatchRowsRepeat(Dictionary<string, ContentManifest> desired, Dictionary<string, ContentManifest> confirmed)
    {
        // Packages are grouped by pack key. A row counts as unchanged when any manifest in its
        // group already exists in the confirmed catalog, and it then shows that confirmed ID
        // instead of the desired one.
        List<BatchRow> rows = desired.Values.GroupBy(ContentPackRules.Key).Select(g =>
        {
            ContentManifest d = g.First(), current = g.FirstOrDefault(m => confirmed.ContainsKey(m.Id));
            bool same = current is not null;
            return new BatchRow(d.Kind+"/"+d.Key,d.Name,d.Version,same ? current.Id : d.Id,d.Kind,d.Level,d.Level is "Member"or"MemberOnly",d.Version,
                same?"Unverändert":"Bereitstellen",current?.Id??"Server entscheidet",d.ContentFiles.Count(),d.ContentFiles.Sum(f=>f.Size),d.RemovalPaths.Count());
        }).ToList();
    }
}
