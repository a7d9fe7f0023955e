// Out of the build (see GALREDOR.Admin.csproj): BuildHistoryPanel's second wiring of historyMore,
// moved out of AdminView.PublisherActionsAndHistory.cs. The button is wired once, where the constructor creates it.
using System.Windows.Controls;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    void WireHistoryMoreRepeat()
    {
        historyMore.Click += async (_, _) => await RunSelectedRead(LoadMoreHistory);
    }
}
