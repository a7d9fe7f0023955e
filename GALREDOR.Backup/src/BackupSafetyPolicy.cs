/*
 * Decides whether a captured configuration may go to the backend as a backup. It compares the
 * configuration's quality with the last protected reference and with what the server has
 * confirmed. ConfigurationQuality holds a 64-character lowercase hex hash and non-negative counts,
 * normally taken from a snapshot. Evaluate tests its conditions in a fixed order and returns the
 * first that applies.
 */
namespace GALREDOR.Backup;

using GALREDOR.Protocol;

public enum BackupAdmission {
    Unchanged,
    WaitForServerInventory,
    NoPersonalConfiguration,
    RequiresServerValidation,
    CoverageIncomplete,
    RecoveryRequired
}

public sealed class ConfigurationQuality {
    public string ContentHash { get; }
    public int Files { get; }
    public int Contexts { get; }
    public int Commands { get; }
    public int Controllers { get; }
    public int Settings { get; }
    public bool CompleteCoverage { get; }
    public bool Classified { get; }
    public ConfigurationQuality(string contentHash, int files, int contexts,
        int commands, int controllers, bool completeCoverage, bool classified,
        int settings = 0) {
        // Uppercase hex, a hash of any other length or any negative count throws
        // ArgumentException.
        if (contentHash is null || contentHash.Length != 64 ||
            contentHash.Any(c => (c < '0' || c > '9') &&
                (c < 'a' || c > 'f')) ||
            new[] { files, contexts, commands, controllers, settings }
                .Any(x => x < 0))
            throw new ArgumentException("Invalid configuration quality");
        ContentHash = contentHash;
        Files = files;
        Contexts = contexts;
        Commands = commands;
        Controllers = controllers;
        CompleteCoverage = completeCoverage;
        Classified = classified;
        Settings = settings;
    }
    public static ConfigurationQuality From(ConfigurationSnapshot snapshot)
        => new ConfigurationQuality(
            snapshot.ContentHash,
            snapshot.Parts.Count,
            snapshot.InputContexts,
            snapshot.ConfiguredCommands,
            snapshot.ControllerProfiles,
            snapshot.FullRecoveryCoverage,
            snapshot.Issues.Count == 0,
            snapshot.SettingValues);
}

public static class BackupSafetyPolicy {
    public static BackupAdmission Evaluate(ConfigurationQuality candidate,
        ConfigurationQuality protectedReference,
        bool serverInventoryConfirmed,
        bool newProfileOrDevice,
        bool epochConfirmed,
        bool serverHasHistory) {
        if (candidate is null) throw new ArgumentNullException(nameof(candidate));
        // Nothing else is judged until the server inventory is confirmed.
        if (!serverInventoryConfirmed)
            return BackupAdmission.WaitForServerInventory;
        // A local reference while the server has no history calls for recovery, not a fresh
        // upload.
        if (protectedReference is not null && !serverHasHistory)
            return BackupAdmission.RecoveryRequired;
        // An unconfirmed epoch always needs recovery. So does server history combined with a new
        // profile or device, or with no local reference.
        if (!epochConfirmed || (
                serverHasHistory && (newProfileOrDevice ||
                    protectedReference is null)))
            return BackupAdmission.RecoveryRequired;
        // Coverage is judged on the candidate before any comparison with the reference.
        if (!candidate.Classified || !candidate.CompleteCoverage)
            return BackupAdmission.CoverageIncomplete;
        if (protectedReference is not null) {
            if (!protectedReference.Classified ||
                    !protectedReference.CompleteCoverage)
                return BackupAdmission.RecoveryRequired;
            // Any single count that drops blocks the upload. For example, commands going from 40
            // to 39 returns RecoveryRequired even if every other count grew.
            if (candidate.Files < protectedReference.Files ||
                candidate.Contexts < protectedReference.Contexts ||
                candidate.Commands < protectedReference.Commands ||
                candidate.Controllers < protectedReference.Controllers ||
                candidate.Settings < protectedReference.Settings)
                return BackupAdmission.RecoveryRequired;
            // Equal hashes with no count lower mean there is nothing new to back up.
            if (candidate.ContentHash == protectedReference.ContentHash)
                return BackupAdmission.Unchanged;
        }
        // Reached only when there is no reference or the hash changed. A quality built with From
        // that passed the coverage check already has commands or settings above zero.
        if (candidate.Commands == 0 && candidate.Settings == 0)
            return BackupAdmission.NoPersonalConfiguration;
        return BackupAdmission.RequiresServerValidation;
    }
}
