/*
 * Decides which setup path applies to an install directory and a personal-data directory, and
 * carries it out. Each public entry first normalizes both paths with LocalRoot. It then pins every
 * existing ancestor through Parents and holds those pins in an OverlayPins set, disposed on
 * return, while the checks run. Inspect only classifies the pair. Associate runs Inspect again and
 * then recovers, adopts, initializes or reopens the binding according to the kind it gets.
 * ResolveExisting follows the same recovery and adoption order but only reports the binding.
 */
using GALREDOR.Core;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
/// <summary>Association policy for the setup wizard; exact state is read from the existing install-data binding.</summary>
public static class InstallationSetupInspection {
    /// <summary>Resolves, without persisting anything, the binding that setup would use when one exists.</summary>
    public static InstallationBinding? ResolveExisting(string installRoot, string dataRoot) {
        // Both roots are normalized before any use, so every later comparison and Path.Combine
        // sees the same drive-letter form. LocalRoot throws for relative, UNC or volume-root
        // input.
        installRoot = LocalRoot(installRoot); dataRoot = LocalRoot(dataRoot);
        using OverlayPins pins = new();
        // These pins stay held until pins is disposed on return, so they cover every inspection
        // below.
        PinSeparatePaths(installRoot, dataRoot, pins);
        // Recovery takes precedence. A binding whose data side is missing wins, and the requested
        // data root must be compatible with it, or the call throws.
        InstallationBinding? missingData = ApplicationInstallationLease.InspectMissingData(installRoot);
        if (missingData is not null) {
            ApplicationInstallationLease.RequireCompatibleDataRecoverySelection(dataRoot, missingData);
            return missingData;
        }
        // A missing program side is consulted only when no data-side loss was found.
        InstallationBinding? missingProgram = ApplicationInstallationLease.InspectMissingProgram(dataRoot);
        if (missingProgram is not null) {
            ApplicationInstallationLease.RequireCompatibleRecoverySelection(installRoot, missingProgram);
            return missingProgram;
        }
        string ownedBinding = Path.Combine(installRoot, "installation-binding");
        // An adoption in any phase other than Completed is validated against the pair but yields
        // null, so no binding resolves until the adoption finishes.
        if (File.Exists(Path.Combine(ownedBinding, "adoption.state")) &&
            PersistedFormat.ReadOwned<DataAdoption>(ownedBinding, "adoption.state", pins).Phase is not "Completed") {
            ApplicationInstallationLease.InspectDataAdoption(installRoot, dataRoot);
            return null;
        }
        InstallationBinding? binding = ApplicationInstallationLease.ResolveSetupBinding(installRoot, dataRoot);
        // The resolved binding's own paths are pinned and checked for overlap as well, adding to
        // the pins already held.
        if (binding is not null) PinSeparatePaths(binding.InstallPath, binding.DataPath, pins);
        return binding; }

    /// <summary>Read-only inspection of the setup state for the exact pair; neither path is created.</summary>
    public static InstallationSetupKind Inspect(string installRoot, string dataRoot) {
        installRoot = LocalRoot(installRoot); dataRoot = LocalRoot(dataRoot); using OverlayPins pins = new();
        // Both ancestor maps are built before any branch. A file in the way, a missing volume or a
        // DCS folder therefore throws even in recovery cases, while overlap is compared only after
        // them.
        Dictionary<string, string> installParents = Parents(installRoot, pins), dataParents = Parents(dataRoot, pins);
        InstallationBinding? missingData = ApplicationInstallationLease.InspectMissingData(installRoot);
        if (missingData is not null) {
            // Recovery needs the exact original data path, compared without regard to case.
            if (!string.Equals(dataRoot, missingData.DataPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Data recovery requires original data location");
            return InstallationSetupKind.MissingDataRecovery;
        }
        InstallationBinding? missingProgram = ApplicationInstallationLease.InspectMissingProgram(dataRoot);
        if (missingProgram is not null) {
            if (!string.Equals(installRoot, missingProgram.InstallPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Program recovery requires original installation location");
            return InstallationSetupKind.MissingProgramRecovery;
        }
        // Each key is a pinned ancestor's identity and each value is the root's remainder below
        // it, so a shared key means one physical parent. Example: install D:\A\B and data D:\A
        // share D:\A with remainders "B" and "", which Overlaps rejects.
        foreach (KeyValuePair<string, string> install in installParents)
            if (dataParents.TryGetValue(install.Key, out string? data) && Overlaps(install.Value, data))
                throw new IOException("Installation and personal data paths overlap physically");
        string ownedBinding = Path.Combine(installRoot, "installation-binding");
        // An unfinished adoption can only be resumed while no app folder exists and the install
        // root holds nothing but installation-binding. With an app folder present, control falls
        // through to the binding.state checks.
        if (File.Exists(Path.Combine(ownedBinding, "adoption.state")) &&
            PersistedFormat.ReadOwned<DataAdoption>(ownedBinding, "adoption.state", pins).Phase is not "Completed") {
            ApplicationInstallationLease.InspectDataAdoption(installRoot, dataRoot);
            if (!Directory.Exists(Path.Combine(installRoot, "app"))) {
                RequireOnlyAssociation(installRoot);
                return InstallationSetupKind.ResumeAdoption;
            }
        }
        // A finished binding is either a complete installation, which must inspect as current V2
        // with no findings, or a binding made before the app folder was placed.
        if (File.Exists(Path.Combine(ownedBinding, "binding.state"))) {
            if (Directory.Exists(Path.Combine(installRoot, "app"))) {
                InstallationMigrationReport report = InstallationMigrationInspection.Inspect(installRoot, dataRoot);
                if (report.BindingKind != "CurrentV2" || report.ApplicationKind != "CurrentV2" || report.Findings.Count != 0)
                    throw new IOException("Existing installation requires recovery or migration");
                return InstallationSetupKind.ExistingInstallation;
            }
            RequireOnlyAssociation(installRoot);
            // The lease is held only while the data format and personal data are checked.
            using (ApplicationInstallationLease setupLease = ApplicationInstallationLease.Acquire(installRoot, dataRoot)) {
                setupLease.RequireCurrentDataFormat();
                InspectPersonal(dataRoot, pins); }
            return InstallationSetupKind.BoundBeforeApplication; }
        // Without binding.state, the install root must be absent or empty.
        if (Directory.Exists(installRoot) && Directory.EnumerateFileSystemEntries(installRoot).Any())
            throw new IOException("Existing program directory is not an empty setup target");
        if (!Directory.Exists(dataRoot)) return InstallationSetupKind.Fresh;
        using ApplicationDataLease dataLease = new(dataRoot);
        if (!Directory.EnumerateFileSystemEntries(dataRoot).Any()) return InstallationSetupKind.Fresh;
        string dataBinding = Path.Combine(dataRoot, "installation-binding");
        // && binds before ||. A file named installation-binding always rejects, while a directory
        // of that name rejects only when it has entries.
        if (File.Exists(dataBinding) || Directory.Exists(dataBinding) && Directory.EnumerateFileSystemEntries(dataBinding).Any())
            throw new IOException("Personal data belongs to an existing installation");
        InspectPersonal(dataRoot, pins);
        return InstallationSetupKind.DataAdoptionRequired; }

    /// <summary>Associates the exact pair without granting personal-data adoption by default.</summary>
    public static void Associate(string installRoot, string dataRoot, bool acceptAdoption) {
        installRoot = LocalRoot(installRoot); dataRoot = LocalRoot(dataRoot); using OverlayPins pre = new();
        // The pins in pre last through the whole association, including the changes below.
        // Inspect's own pins are released when it returns.
        Parents(installRoot, pre); Parents(dataRoot, pre); InstallationSetupKind kind = Inspect(installRoot, dataRoot);
        if (kind == InstallationSetupKind.MissingDataRecovery) {
            ApplicationInstallationLease.RecoverMissingData(installRoot);
            return;
        }
        if (kind == InstallationSetupKind.MissingProgramRecovery) {
            ApplicationInstallationLease.RecoverMissingProgram(dataRoot);
            return;
        }
        if (kind == InstallationSetupKind.ExistingInstallation)
            throw new IOException("Existing app requires its verified update/reinstallation path");
        // Both new and resumed adoption need acceptAdoption. Without it the call throws before
        // anything is created.
        if ((kind == InstallationSetupKind.DataAdoptionRequired || kind == InstallationSetupKind.ResumeAdoption) &&
            !acceptAdoption) throw new IOException("Personal data adoption requires explicit setup confirmation");
        using IDisposable reserved = NativeFiles.PinOrCreateAncestors(installRoot);
        // Adoption kinds adopt the data, and Fresh initializes and disposes its new lease at once.
        // The only kind left is BoundBeforeApplication, which is reopened and format-checked
        // without further changes.
        if (kind == InstallationSetupKind.DataAdoptionRequired || kind == InstallationSetupKind.ResumeAdoption)
            ApplicationInstallationLease.AdoptExistingData(installRoot, dataRoot);
        else if (kind == InstallationSetupKind.Fresh)
            ApplicationInstallationLease.Initialize(installRoot, dataRoot).Dispose();
        else {
            using ApplicationInstallationLease existing = ApplicationInstallationLease.Acquire(installRoot, dataRoot);
            existing.RequireCurrentDataFormat(); }
    }

    /// <summary>Holds every ancestor pin of both paths and rejects paths that overlap physically.</summary>
    internal static void PinSeparatePaths(string first, string second, OverlayPins pins) {
        // Unlike the public methods, this normalizes its own arguments, so binding paths can be
        // passed as they are stored.
        Dictionary<string, string> firstParents = Parents(LocalRoot(first), pins);
        Dictionary<string, string> secondParents = Parents(LocalRoot(second), pins);
        foreach (KeyValuePair<string, string> item in firstParents)
            if (secondParents.TryGetValue(item.Key, out string? other) && Overlaps(item.Value, other))
                throw new IOException("Setup paths overlap physically");
    }

    /// <summary>
    /// The snapshot is taken before the inspection and must be unchanged after it, so the
    /// zero-findings verdict describes one stable tree. Any finding or any change throws.
    /// </summary>
    private static void InspectPersonal(string data, OverlayPins pins) {
        ReadOnlyTree snapshot = new(data, pins, true);
        InstallationMigrationReport report = new();
        InstallationMigrationInspection.InspectPersonal(data, snapshot, pins, report);
        if (report.Findings.Count != 0) throw new IOException("Personal data requires review before setup");
        snapshot.RequireUnchanged();
    }
    /// <summary>
    /// Only an entry named installation-binding, in any case, may exist. An empty root passes.
    /// </summary>
    private static void RequireOnlyAssociation(string root) {
        if (Directory.EnumerateFileSystemEntries(root).Any(p =>
            !string.Equals(Path.GetFileName(p), "installation-binding", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Incomplete setup contains files requiring separate recovery");
    }

    private static string LocalRoot(string root) {
        // Only a drive letter, a colon and a slash or backslash with more after them pass, for
        // example C:\X. && binds before ||, so a first character outside A-Z and a-z fails.
        if (root is null || root.Length < 4 || root[0] < 'A' || root[0] > 'Z' && root[0] < 'a' || root[0] > 'z' || root[1] != ':' || root[2] != '\\' && root[2] != '/')
            throw new IOException("Setup requires an absolute local directory");
        // Slashes become backslashes and trailing ones are trimmed. So C:\ becomes C: and is
        // rejected, while C:/Games/ becomes C:\Games.
        root = root.Replace('/', '\\').TrimEnd('\\'); if (root.Length < 4) throw new IOException("Volume root is not a setup directory");
        // Only the part after the drive prefix goes through ContentPath.Normalize. Its
        // ArgumentException is rethrown as IOException, the type every other rejection here uses.
        try { ContentPath.Normalize(root[3..]); } catch (ArgumentException e) { throw new IOException("Unsafe setup path", e); }
        return ModOverlayTransactions.NormalizeRoot(root);
    }

    private static Dictionary<string, string> Parents(string root, OverlayPins pins) {
        // Reparse points are rejected first. The walk then climbs to the nearest existing
        // directory, failing if a file occupies a level or if no parent remains.
        SafePaths.EnsureNoReparsePoints(root); string existing = root; while (!Directory.Exists(existing)) {
            if (File.Exists(existing)) throw new IOException("File occupies a setup path");
            existing = Path.GetDirectoryName(existing) ?? throw new IOException("Missing setup volume"); }
        pins.Add(NativeFiles.PinAncestors(existing));
        Dictionary<string, string> parents = new(StringComparer.Ordinal);
        // Every ancestor from the nearest existing directory up to the volume is pinned and mapped
        // from its identity to the root's remainder. For D:\A\B with only D:\A existing, that
        // gives D:\A to "B" and D:\ to "A\B". Add throws on a repeated identity.
        for (string current = existing; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)!) {
            DirectoryPin pin = pins.Add(new DirectoryPin(current, false));
            // A destination under anything that looks like a DCS installation or Saved Games
            // folder is refused.
            if (DcsDiscovery.IsPlausible(current, DcsPathKind.Installation) || DcsDiscovery.IsPlausible(current, DcsPathKind.SavedGames))
                throw new IOException("Setup destination is inside a DCS installation or Saved Games profile");
            parents.Add(pin.Identity, root[current.Length..].TrimStart('\\')); }
        return parents;
    }

    /// <summary>
    /// An empty remainder means that path is the shared ancestor itself and so contains the other.
    /// The appended backslash keeps siblings such as B and BC from counting as nested.
    /// </summary>
    private static bool Overlaps(string a, string b) => a.Length == 0 || b.Length == 0 ||
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ||
        a.StartsWith(b + '\\', StringComparison.OrdinalIgnoreCase) ||
        b.StartsWith(a + '\\', StringComparison.OrdinalIgnoreCase);
}
