// Out of the build (see GALREDOR.Admin.csproj): the async void ResetBatch moved out of
// AdminView.BatchImportAndRows.cs. It stood twice with the Task version in AdminView.Batch.cs, which
// RequestBatchReset awaits; this one would call back into RequestBatchReset.
using System.Windows.Controls;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    // Stapel vollständig zurücksetzen.
    async void ResetBatch() => await RequestBatchReset();
}
