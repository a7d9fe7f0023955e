// Out of the build (Compile Remove): the foreign access grant (RobloxStaging, RobloxPackage, Interop.GrantAccess) moved out of AuthorizeContentAccess_Click in MainWindow.UpdateProbeAndContentAccess.cs; the program grants access through FileServiceRegistration.Configure there.
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window
{
    private async Task<bool> GrantContentAccessRepeat(string installRoot, string identity)
    {
            // The staging request and the Windows grant run off the UI thread, in this order. The
            // grant targets content\s2 for the current user.
            var granted = await Task.Run(() => {
                    RobloxStaging.RequestS2Access(installRoot, RobloxPackage.ContentPackageId,
                        identity);
                    var outcome = Interop.GrantAccess(
                        Path.Combine(installRoot, "content", "s2"),
                        Environment.UserName);
                    return outcome == Interop.AccessOutcome.Granted;
                });
        return granted;
    }
}
