// Out of the build (Compile Remove): the foreign storage scan start (LessonBoundary, DiagnosticUploadPolicy) moved out of ScheduleStorageDiagnostics in MainWindow.WindowStartupAndTray.cs; the scan runs EnsureSupportStorageAsync of MainWindow.SyncProgressCallbacks.cs there.
using System.Threading.Tasks;
using System.Windows;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window
{
    void ScheduleStorageDiagnosticsRepeat(string install)
    {
        supportStorageWork = Task.Run(async () =>
        {
            var activity = await LessonBoundary.ReadActivityAsync(closing.Token);
            supportStorage?.Publish(() => DiagnosticUploadPolicy.Prepare(supportDiagnostics, activity, install, dataRoot));
        });
    }
}
