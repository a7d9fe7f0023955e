/*
 * Nested helpers for the window: one keeps the autostart choice and startup command in the current
 * user's registry, others carry display text, progress and exit state, and a request/operation
 * pair tracks a running user action. Disposing the operation reports its request's end to the
 * window once.
 */
using System.Windows;
using GALREDOR.Backup;
using GALREDOR.Infrastructure;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private sealed partial class RegistryAutostartStore : ISessionAutostartStore
    {
        public bool? ReadPreference()
        {
            using var registration = Context();
            using var registry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registration.PreferenceKey);
            // A missing key or value yields null, meaning no preference is recorded; the raw
            // stored value is read without expanding environment names.
            var raw = registry?.GetValue("AutostartEnabled", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (raw is null) return null;
            // Only a DWORD of 0 or 1 is accepted; any other value throws rather than being
            // overwritten, so an unknown setting is kept.
            if (raw is int value && value is 0 or 1) return value == 1;
            throw new IOException("Unrecognized autostart preference preserved");
        }

        public void WriteCommand(string? value)
        {
            using var registration = Context();
            using var registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run);
            // A null command removes the Run entry, and false means no error when it is already
            // absent.
            if (value is null) registry!.DeleteValue(registration.RunName, false);
            else registry!.SetValue(registration.RunName, value, Microsoft.Win32.RegistryValueKind.String);
        }

        public void WritePreference(bool enabled)
        {
            using var registration = Context();
            using var registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registration.PreferenceKey);
            registry!.SetValue("AutostartEnabled", enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }

    private sealed class BackupPointRow
    {
        public BackupPoint Point { get; set; } = new();
        /// <summary>
        /// Empty device or profile labels fall back to fixed German placeholder text.
        /// </summary>
        public string Label => Stamp(Point) + " · " + (Point.DeviceLabel == "" ? "anderes Gerät" : Point.DeviceLabel) + " · " + (Point.ProfileLabel == "" ? "DCS-Profil" : Point.ProfileLabel);
    }

    public sealed class DeferredExitState
    {
        public bool Requested { get; set; }
        public bool StartupUpdateCheck { get; set; }
    }

    private sealed class InstallationWork
    {
        public string Stage = "";
        public int Done;
        public int Total;
    }

    private sealed class DeferredContentGuard(Func<IGameGuard> create) : IGameGuard
    {
        /// <summary>
        /// The real guard is created anew on each call, not when this wrapper is built.
        /// </summary>
        public IDisposable Acquire() => create().Acquire();
    }

    private sealed class UserRequest(string name)
    {
        public string Name { get; } = name;
        public bool Started { get; set; }
        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not run inline on the thread
        /// that completes the task.
        /// </summary>
        public TaskCompletionSource<IDisposable> Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class UserOperation(MainWindow window, UserRequest request) : IDisposable
    {
        private MainWindow? window = window;

        public void Dispose()
        {
            // Clearing the field before the call makes repeated Dispose calls end the request only
            // once.
            var current = window;
            window = null;
            current?.EndUserOperation(request);
        }
    }
}
