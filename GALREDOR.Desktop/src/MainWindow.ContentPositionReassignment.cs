/*
 * Re-points a content location issue at a folder the user picks. The issue comes from the clicked
 * element's data context, and the user then chooses a folder and confirms. The move runs off the
 * UI thread inside a user operation. Content recovery then resumes, the recovery notice is cleared
 * and locations are rechecked, so the final status reflects the state after that recheck.
 * Identity, Win32 and invalid-operation failures are recorded and reported in the status instead
 * of being rethrown.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GALREDOR.Infrastructure;

namespace GALREDOR.Desktop;
public partial class MainWindow
{
    /// <summary>Confirms and assigns a new position for a moved package or root folder.</summary>
    private async void ReassignContentPosition(object sender, RoutedEventArgs e)
    {
        object context = (sender as FrameworkElement)?.DataContext;
        ContentLocationIssue issue = context as ContentLocationIssue;
        // Returns silently when the sender is not bound to an issue or mod changes are currently
        // not allowed.
        if (issue == null || !CanChangeMods) return;
        using System.Windows.Forms.FolderBrowserDialog dialog = new()
        {
            Description = "Verschobenen Zielordner oder Paketordner auswählen",
            ShowNewFolderButton = false
        };
        // Cancelling the dialog only updates the status, because nothing has been changed at this
        // point.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) { Status = "Wiederzuordnung abgebrochen. Vorhandene Dateien bleiben erhalten."; return; }
        string selected = dialog.SelectedPath;
        string question = "Neue Position prüfen und zuordnen?\n\nBisher: " + issue.ExpectedPath
            + "\nAuswahl: " + selected + "\n\nEin verschobener Stammordner wird neu registriert. Ein einzelner Paketordner wird an seine vorgesehene Position zurückgeführt. Einen Kategorienwechsel bereitest du in Administration mit „Neue Position zuordnen“ vor.";
        // When a confirmManagement delegate is set, it replaces the message box; only an explicit
        // true or Yes proceeds.
        if (!(confirmManagement?.Invoke(question)
            ?? MessageBox.Show(this, question, "Zuordnung prüfen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)) return;
        using IDisposable operation = await BeginUserOperation("Paketaktion"); if (operation == null || !CanManageContent) return;
        try
        {
            Status = "Neue Position wird geprüft …";
            ModSyncState queue = synchronization.InspectQueue();
            // The queue snapshot is taken before Task.Run, and MoveScope carries the path,
            // snapshot and issue so Apply can run on a pool thread, cancellable through closing.
            await Task.Run(new MoveScope { selected = selected, queue = queue, issueScope = new IssueScope { window = this, issue = issue } }.Apply, closing.Token);
            await ResumeContentRecovery(closing.Token);
            ClearRecoveryNotice();
            await CheckContentLocations(closing.Token);
            // contentRecoveryBlocked is read after CheckContentLocations, so it reflects the
            // rechecked state.
            Status = contentRecoveryBlocked
                ? "Position korrigiert. Weitere betroffene Zuordnungen bitte prüfen."
                : "Position zugeordnet. OPS prüft den erhaltenen Bestand im Hintergrund.";
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is Win32Exception or InvalidOperationException)
        {
            RecordFailure("content-position-failed", ex);
            Status = "Die Position konnte nicht übernommen werden. Wähle den tatsächlich verschobenen Ordner. Bei geändertem Installationsziel das Paket in Administration neu zuordnen; vorhandene Dateien bleiben erhalten.";
        }
    }
}
