/*
 * Binds the Windows uninstall registration to one installation. Register writes a receipt of the
 * installer's static values under installation-binding the first time, then syncs the registry
 * with the installation id and active version and reads it back. ReconcileIfPresent repeats the
 * sync only where a receipt exists. OpenUninstaller and OpenAutostart re-check receipt and
 * registry and return objects holding the pins gathered during the checks until disposed. Every
 * mismatch throws the same IOException.
 */
using GALREDOR.Protocol;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Registry values as exchanged with IWindowsInstallationRegistry. RequireVersion demands that both
/// version pairs match the active version.
/// </summary>
public sealed class WindowsInstallationValues
{
	public string Product { get; set; } = "OPS";
	public string InstallationId { get; set; } = "";
	public string InstallLocation { get; set; } = "";
	public string DisplayName { get; set; } = "";
	public string Publisher { get; set; } = "";
	public string UninstallString { get; set; } = "";
	public string QuietUninstallString { get; set; } = "";
	public string DisplayIcon { get; set; } = "";
	public string DisplayVersion { get; set; } = "";
	public int? MajorVersion { get; set; }
	public int? MinorVersion { get; set; }
	public int? VersionMajor { get; set; }
	public int? VersionMinor { get; set; }
}

/// <summary>
/// Installer holds only the fields Static keeps; the id and version live outside it.
/// </summary>
sealed class WindowsRegistrationReceipt
{
	public int Schema { get; set; } = 1;
	public string InstallationId { get; set; } = "";
	public WindowsInstallationValues Installer { get; set; } = new();
}

/// <summary>
/// Path was verified while the pins were taken; disposing releases them.
/// </summary>
public sealed class VerifiedWindowsUninstaller : IDisposable
{
	readonly IDisposable pins;
	public string Path { get; }
	internal VerifiedWindowsUninstaller(string path, IDisposable pins)
	{
		Path = path;
		this.pins = pins;
	}
	public void Dispose() => pins.Dispose();
}

public sealed class VerifiedWindowsAutostart : IDisposable
{
	readonly IDisposable pins;
	public string RunName { get; }
	public string PreferenceKey { get; }
	public string Command { get; }
	/// <summary>
	/// Any product other than OPS gets the probe run name and preference key.
	/// </summary>
	internal VerifiedWindowsAutostart(IDisposable pins, string product, string install)
	{
		this.pins = pins;
		RunName = product == "OPS" ? "GALREDOR_Preview" : "GALREDOR_SelfContainedProbe";
		PreferenceKey = product == "OPS" ? "Software\\GALREDOR"
			: "Software\\GALREDOR_SelfContainedProbe";
		Command = $"\"{ApplicationUpdater.ResolveLauncher(install)}\" --launch-bound \"{install}\" --autostart";
	}
	public void Dispose() => pins.Dispose();
}

public static class WindowsInstallationRegistration
{
	const string Record = "windows-registration.state";
	public static VerifiedWindowsAutostart OpenAutostart(string install,
		Func<string, IWindowsInstallationRegistry> registry)
	{
		// The uninstaller check verifies the receipt and registry first, and its pins join this
		// set. The binding must also be schema 2 and carry the receipt's installation id.
		install = ModOverlayTransactions.NormalizeRoot(install);
		var pins = new OverlayPins();
		try
		{
			pins.Add(OpenUninstaller(install, registry));
			var bindings = Path.Combine(install, "installation-binding");
			var receipt = PersistedFormat.ReadOwned<WindowsRegistrationReceipt>(bindings, Record, pins);
			var binding = PersistedFormat.ReadOwned<InstallationBinding>(bindings, "binding.state", pins);
			if (binding.Schema != 2 || binding.InstallationId != receipt.InstallationId)
				throw Invalid();
			return new(pins, receipt.Installer.Product, install);
		}
		catch
		{
			pins.Dispose();
			throw;
		}
	}
	/// <summary>
	/// The uninstaller stays pinned only until its process starts. The pins are then released while
	/// waiting for its exit code. A null process from either launcher throws.
	/// </summary>
	public static Task<int> RunUninstallerAsync(string install,
		Func<System.Diagnostics.ProcessStartInfo, System.Diagnostics.Process?>? launch = null) =>
		Task.Run<int>(() =>
		{
			System.Diagnostics.Process process;
			using (var started = OpenUninstaller(install, p => new WindowsInstallationRegistry(p)))
			{
				var start = new System.Diagnostics.ProcessStartInfo(started.Path, "/LOG")
				{
					UseShellExecute = true,
					WorkingDirectory = install,
					WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
				};
				process = (launch is null ? System.Diagnostics.Process.Start(start) : launch(start))
					?? throw new IOException("Windows uninstaller did not start");
			}
			using (process)
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		});
	/// <summary>
	/// Order matters here: lease and data format, then active version, then the registry read and
	/// its validation. Next comes the receipt check or creation, then Synchronize, then a
	/// read-back.
	/// </summary>
	public static void Register(string install, string data, IWindowsInstallationRegistry registry,
		Action<string>? checkpoint = null)
	{
		install = ModOverlayTransactions.NormalizeRoot(install);
		data = ModOverlayTransactions.NormalizeRoot(data);
		using var lease = ApplicationInstallationLease.Acquire(install, data);
		using var pins = new OverlayPins();
		lease.RequireCurrentDataFormat();
		var version = Active(install, pins);
		var current = registry.Read();
		ValidateInstaller(install, current, pins);
		// An empty registry id is accepted because Synchronize is about to write it.
		if (current.InstallationId != "" && current.InstallationId != lease.InstallationId) throw Invalid();
		var directory = Path.Combine(install, "installation-binding");
		WindowsRegistrationReceipt? prior = null;
		// A directory occupying the receipt's name is rejected rather than treated as absent.
		if (File.Exists(Path.Combine(directory, Record)))
			prior = PersistedFormat.ReadOwned<WindowsRegistrationReceipt>(directory, Record, pins);
		else if (Directory.Exists(Path.Combine(directory, Record)))
			throw Invalid();
		if (prior is not null) RequireReceipt(prior, lease.InstallationId, current);
		else
		{
			prior = new()
			{
				InstallationId = lease.InstallationId,
				Installer = Static(current)
			};
			// The receipt is written before syncing. Once it exists, ReconcileIfPresent will also
			// act on this installation.
			new ProtectedLocalState(directory).Write(Record, prior);
			checkpoint?.Invoke("WindowsRegistrationRecorded");
		}
		registry.Synchronize(current, lease.InstallationId, version);
		checkpoint?.Invoke("WindowsRegistrationSynchronized");
		// Reading back proves the registry now holds this id and version.
		RequireVersion(registry.Read(), prior, version);
	}
	/// <summary>
	/// Returns false when no receipt exists. The registry is opened for the product recorded in the
	/// receipt.
	/// </summary>
	public static bool ReconcileIfPresent(string install, string data,
		Func<string, IWindowsInstallationRegistry> registry, Action<string>? checkpoint = null)
	{
		install = ModOverlayTransactions.NormalizeRoot(install);
		data = ModOverlayTransactions.NormalizeRoot(data);
		using var lease = ApplicationInstallationLease.Acquire(install, data);
		using var pins = new OverlayPins();
		lease.RequireCurrentDataFormat();
		var directory = Path.Combine(install, "installation-binding");
		if (Directory.Exists(Path.Combine(directory, Record))) throw Invalid();
		if (!File.Exists(Path.Combine(directory, Record))) return false;
		var receipt = PersistedFormat.ReadOwned<WindowsRegistrationReceipt>(directory, Record, pins);
		ValidateReceipt(receipt);
		var version = Active(install, pins);
		var store = registry(receipt.Installer.Product);
		var current = store.Read();
		ValidateInstaller(install, current, pins);
		RequireReceipt(receipt, lease.InstallationId, current);
		if (current.InstallationId != "" && current.InstallationId != lease.InstallationId) throw Invalid();
		store.Synchronize(current, lease.InstallationId, version);
		checkpoint?.Invoke("WindowsRegistrationSynchronized");
		RequireVersion(store.Read(), receipt, version);
		return true;
	}
	/// <summary>
	/// Takes no lease and pins the ancestors of the install path. Unlike Register, an empty
	/// registry id fails here because it must equal the receipt's id.
	/// </summary>
	public static VerifiedWindowsUninstaller OpenUninstaller(string install,
		Func<string, IWindowsInstallationRegistry> registry)
	{
		install = ModOverlayTransactions.NormalizeRoot(install);
		var pins = new OverlayPins();
		try
		{
			pins.Add(NativeFiles.PinAncestors(install, true));
			var directory = Path.Combine(install, "installation-binding");
			var receipt = PersistedFormat.ReadOwned<WindowsRegistrationReceipt>(directory, Record, pins);
			ValidateReceipt(receipt);
			var current = registry(receipt.Installer.Product).Read();
			ValidateInstaller(install, current, pins);
			RequireReceipt(receipt, receipt.InstallationId, current);
			if (current.InstallationId != receipt.InstallationId) throw Invalid();
			return new(UninstallerPath(install, current.UninstallString), pins);
		}
		catch { pins.Dispose(); throw; }
	}
	/// <summary>
	/// Only the CurrentV2 profile in the listed update phases counts. The baseline string is parsed
	/// by Version, which throws if it is malformed.
	/// </summary>
	static Version Active(string install, OverlayPins pins)
	{
		var baseline = ApplicationUpdater.InspectMigrationBaseline(install, pins);
		if (baseline.Profile != "CurrentV2" || baseline.UpdatePhase is not
			("None" or "Healthy" or "RolledBack" or "Prepared")) throw Invalid();
		return new(baseline.Version);
	}
	static void ValidateInstaller(string install, WindowsInstallationValues value, OverlayPins pins)
	{
		if (value is null || value.Product is not ("OPS" or "SelfContainedProbe") ||
			value.InstallationId is null ||
			(value.Product == "OPS"
				? value.DisplayName is not ("GALREDOR" or "GALREDOR Preview")
				: value.DisplayName != "GALREDOR Self-contained Probe") ||
			value.Publisher is not ("CYVATO" or "Jalreria") ||
			ModOverlayTransactions.NormalizeRoot(value.InstallLocation) != install ||
			value.QuietUninstallString != value.UninstallString + " /SILENT" ||
			value.DisplayIcon != Path.Combine(install, "app", "GALREDOR.exe")) throw Invalid();
		pins.Add(ReadOnlyFilePin.Open(UninstallerPath(install, value.UninstallString)));
	}
	/// <summary>
	/// The command must be quoted with at least one character inside. The name must be unins plus
	/// three digits plus .exe, directly in the install root. "unins001.exe" passes, while
	/// "unins1.exe" or a subfolder fails.
	/// </summary>
	internal static string UninstallerPath(string install, string command)
	{
		if (command is null || command.Length < 3 || command[0] != '"' || command[^1] != '"')
			throw Invalid();
		var path = command[1..^1];
		var name = Path.GetFileName(path);
		if (!Regex.IsMatch(name, "\\Aunins[0-9]{3}\\.exe\\z", RegexOptions.CultureInvariant) ||
			path != Path.Combine(install, name))
			throw Invalid();
		return path;
	}
	/// <summary>
	/// The stored Installer must equal its own Static projection. So its id and version fields must
	/// be empty or null.
	/// </summary>
	static void ValidateReceipt(WindowsRegistrationReceipt receipt)
	{
		if (receipt.Schema != 1 || receipt.Installer is null || receipt.InstallationId is null ||
			receipt.Installer.Product is not ("OPS" or "SelfContainedProbe")) throw Invalid();
		AdministrationRules.Hash(receipt.InstallationId);
		if (!Same(receipt.Installer, Static(receipt.Installer))) throw Invalid();
	}
	/// <summary>
	/// Compares only static fields, leaving id and version free to differ before Synchronize.
	/// </summary>
	static void RequireReceipt(WindowsRegistrationReceipt receipt, string id, WindowsInstallationValues current)
	{
		ValidateReceipt(receipt);
		if (receipt.InstallationId != id || !Same(receipt.Installer, Static(current))) throw Invalid();
	}
	/// <summary>
	/// For active 2.3.1, DisplayVersion must be "2.3.1", and both Major/Minor pairs must be 2 and
	/// 3.
	/// </summary>
	static void RequireVersion(WindowsInstallationValues value, WindowsRegistrationReceipt receipt,
		Version active)
	{
		RequireReceipt(receipt, receipt.InstallationId, value);
		if (value.InstallationId == receipt.InstallationId &&
			value.DisplayVersion == active.ToString() &&
			value.MajorVersion == active.Major && value.MinorVersion == active.Minor &&
			value.VersionMajor == active.Major && value.VersionMinor == active.Minor) return;
		throw Invalid();
	}
	internal static WindowsInstallationValues Static(WindowsInstallationValues value) => new()
	{
		Product = value.Product,
		InstallLocation = value.InstallLocation,
		DisplayName = value.DisplayName,
		Publisher = value.Publisher,
		UninstallString = value.UninstallString,
		QuietUninstallString = value.QuietUninstallString,
		DisplayIcon = value.DisplayIcon
	};
	/// <summary>
	/// Compares hashes of the full encodings, so every field counts, including ones left empty.
	/// </summary>
	internal static bool Same(WindowsInstallationValues a, WindowsInstallationValues b) =>
		Wire.Hash(Wire.Encode(a)) == Wire.Hash(Wire.Encode(b));
	static IOException Invalid() =>
		new("Windows registration does not match the proven active installation");
}
