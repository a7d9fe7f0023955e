/*
 * Reads and updates the per-user uninstall entry in the 64-bit HKCU view for one of two product
 * names, each mapped to a fixed key ending in _is1. Read returns every tracked value. Synchronize
 * reopens the key writable, rereads it, and insists that the fixed fields and the installation id
 * still match what the caller expects. It then writes only the id and version values that differ
 * and flushes the key. Malformed or missing required values raise IOException.
 */
using GALREDOR.Protocol;
using Microsoft.Win32;

namespace GALREDOR.Infrastructure;

public sealed class WindowsInstallationRegistry : IWindowsInstallationRegistry
{
    private readonly string product;
    private readonly string keyName;

    public WindowsInstallationRegistry(string product = "OPS")
    {
        this.product = product;
        // Any other product name throws, so keyName is always one of the two known keys.
        var guid = product == "OPS" ? "{AF1D1D84-A42B-4B9F-B992-7675852C0DF1}"
            : product == "SelfContainedProbe" ? "{61DB7734-1B32-4CFB-A1FD-58D575912B1C}"
            : throw new ArgumentException("Unknown OPS product registration");
        keyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + guid + "_is1";
    }

    public WindowsInstallationValues Read()
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = hive.OpenSubKey(keyName) ?? throw new IOException("Missing OPS Windows installer registration");
        return Read(key);
    }

    public void Synchronize(WindowsInstallationValues expected, string installationId, Version activeVersion)
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = hive.OpenSubKey(keyName, true) ?? throw new IOException("Missing OPS Windows installer registration");
        var current = Read(key);
        // Three rules apply. The static fields must equal expected, the stored id must equal
        // expected.InstallationId, and a non-empty stored id must already equal installationId.
        // For example, stored "" with expected "" and new "X" passes and writes X, while stored
        // "Y" with new "X" throws.
        if (!WindowsInstallationRegistration.Same(WindowsInstallationRegistration.Static(current), WindowsInstallationRegistration.Static(expected)) ||
            current.InstallationId != expected.InstallationId ||
            current.InstallationId != "" && current.InstallationId != installationId)
        {
            throw new IOException("OPS Windows entry changed");
        }
        // By the check above, this only runs when the stored id is empty.
        if (current.InstallationId != installationId)
        {
            key.SetValue("OPSInstallationId", installationId, RegistryValueKind.String);
        }

        // Each value is written only when it differs. Version.ToString prints only the components
        // that were set, so new Version(2, 1, 0) gives "2.1.0".
        if (current.DisplayVersion != activeVersion.ToString())
        {
            key.SetValue("DisplayVersion", activeVersion.ToString(), RegistryValueKind.String);
        }
        // MajorVersion/VersionMajor and MinorVersion/VersionMinor receive the same numbers. A
        // missing value reads as null, which differs from any int, so it gets written.
        if (current.MajorVersion != activeVersion.Major)
        {
            key.SetValue("MajorVersion", activeVersion.Major, RegistryValueKind.DWord);
        }
        if (current.MinorVersion != activeVersion.Minor)
        {
            key.SetValue("MinorVersion", activeVersion.Minor, RegistryValueKind.DWord);
        }
        if (current.VersionMajor != activeVersion.Major)
        {
            key.SetValue("VersionMajor", activeVersion.Major, RegistryValueKind.DWord);
        }
        if (current.VersionMinor != activeVersion.Minor)
        {
            key.SetValue("VersionMinor", activeVersion.Minor, RegistryValueKind.DWord);
        }
        key.Flush();
    }

    /// <summary>
    /// Only OPSInstallationId may be absent, in which case it reads as ""; every other text value
    /// is required.
    /// </summary>
    private WindowsInstallationValues Read(RegistryKey key)
    {
        return new()
        {
            Product = product,
            InstallationId = Text(key, "OPSInstallationId", true),
            InstallLocation = Text(key, "InstallLocation"),
            DisplayName = Text(key, "DisplayName"),
            Publisher = Text(key, "Publisher"),
            UninstallString = Text(key, "UninstallString"),
            QuietUninstallString = Text(key, "QuietUninstallString"),
            DisplayIcon = Text(key, "DisplayIcon"),
            DisplayVersion = Text(key, "DisplayVersion"),
            MajorVersion = Number(key, "MajorVersion"),
            MinorVersion = Number(key, "MinorVersion"),
            VersionMajor = Number(key, "VersionMajor"),
            VersionMinor = Number(key, "VersionMinor")
        };
    }

    private static string Text(RegistryKey key, string name, bool optional = false)
    {
        // The value is read without expansion, so an ExpandString is returned raw, and the kind
        // check below then rejects it.
        var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null && optional)
        {
            return "";
        }
        // The value must be a REG_SZ string no longer than 32767 characters.
        if (value is not string result || key.GetValueKind(name) != RegistryValueKind.String ||
            result.Length > 32767)
        {
            throw new IOException("Invalid OPS Windows registry value");
        }
        return result;
    }

    /// <summary>
    /// An absent value gives null. A value that is not a DWORD, or is negative, throws.
    /// </summary>
    private static int? Number(RegistryKey key, string name)
    {
        var value = key.GetValue(name);
        if (value is null)
        {
            return null;
        }
        if (value is not int result || key.GetValueKind(name) != RegistryValueKind.DWord || result < 0)
        {
            throw new IOException("Invalid OPS Windows version value");
        }
        return result;
    }
}
