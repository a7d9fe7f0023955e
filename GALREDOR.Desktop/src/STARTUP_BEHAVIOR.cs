/*
 * Stores the user's window start mode (normal, minimized or tray) in the current user's registry,
 * under a preference key taken from a verified autostart session for the install path. Read
 * returns Normal when no value exists and rejects anything that is not a defined enum integer.
 * Write rejects undefined modes before it opens the session or touches the registry.
 */
using System;
using System.IO;
using Microsoft.Win32;
using GALREDOR.Infrastructure;

namespace GALREDOR.Desktop;

// File ownership: user-local start presentation mode.
public enum WindowStartupMode
{
    Normal,
    Minimized,
    Tray
}
public interface IWindowStartupStore
{
    WindowStartupMode Read();
    void Write(WindowStartupMode mode);
}
internal sealed class RegistryWindowStartupStore(string install) : IWindowStartupStore
{
    private const string ValueName = "WindowStartupMode";

    private VerifiedWindowsAutostart Context()
        => WindowsInstallationRegistration.OpenAutostart(install, p => new WindowsInstallationRegistry(p));
    public WindowStartupMode Read()
    {
        using var session = Context();
        using var key = Registry.CurrentUser.OpenSubKey(session.PreferenceKey);
        var raw = key?.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw is null) return WindowStartupMode.Normal;
        // A DWORD reads back as int, so a stored 2 becomes Tray, while a string value or a 7
        // throws IOException.
        if (raw is int numeric && Enum.IsDefined(typeof(WindowStartupMode), numeric)) return (WindowStartupMode)numeric;
        throw new IOException("Unrecognized window startup preference preserved");
    }
    public void Write(WindowStartupMode mode)
    {
        if (!Enum.IsDefined(typeof(WindowStartupMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        using var session = Context();
        using var key = Registry.CurrentUser.CreateSubKey(session.PreferenceKey);
        key.SetValue(ValueName, (int)mode, RegistryValueKind.DWord);
    }
}
static class UninstallPreparation
{
    public static int Run() => 4;
}
