/*
 * Removes an installed package's files in a journaled, recoverable way. RemoveCore verifies every
 * recorded file, writes a RemovalJournal in phase Prepared and moves the files by handle into a
 * fresh quarantine directory under the work root. It then marks the journal Committed, and
 * Complete deletes the quarantined copies, stores an empty package record and marks the journal
 * Completed. After an interrupted run, Recover finishes a Committed journal forward and rolls a
 * Prepared one back by returning quarantined files. Each file's quarantine name is its index in
 * the journal's evidence list, so that list's order links all three steps.
 */
using System.ComponentModel;
using GALREDOR.Core;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Stored under the package key plus ".removal". Phase moves from "Prepared" to "Committed" to
/// "Completed", or to "RolledBack" during recovery. Work is the quarantine directory used by this
/// one removal.
/// </summary>
public sealed class RemovalJournal
{
    public string ContentWithdrawalOperation { get; set; } = "";
    public string TargetRoot { get; set; } = "";
    public string Work { get; set; } = "";
    public string Phase { get; set; } = "Prepared";
    public PackageEvidence Evidence { get; set; } = new();
}

public sealed class OwnedRemoval
{
    private readonly ProtectedLocalState state;
    private readonly string stateRoot;
    private readonly string work;
    private readonly IGameGuard game;
    private readonly Action<string>? checkpoint;

    public OwnedRemoval(string stateRoot, string workRoot, IGameGuard game, Action<string>? checkpoint = null)
    {
        this.stateRoot = Path.GetFullPath(stateRoot);
        state = new ProtectedLocalState(stateRoot);
        work = Path.GetFullPath(workRoot);
        // The pin is opened and closed at once; it only prepares the work path's ancestors before
        // any removal resolves paths under it.
        using (NativeFiles.PinOrCreateAncestors(work)) { }
        this.game = game;
        this.checkpoint = checkpoint;
    }
    public void Remove(
        string targetRoot, PackageEvidence evidence, bool preserveUnverified = false)
    {
        DiagnosticTrace.Run(DiagnosticWorkflow.File,
            () => RemoveLoggedCore(targetRoot, evidence, preserveUnverified));
    }

    private void RemoveLoggedCore(
        string targetRoot, PackageEvidence evidence, bool preserveUnverified)
    {
        // This public path takes the content-mutation lock itself; the withdrawal paths below
        // instead require a permit checked against the same roots.
        using var mutation = ContentMutationSafety.Enter(stateRoot, targetRoot);
        using var root = ModGroupTransactions.PinLegacyMutation(state, targetRoot, evidence.TargetPath);
        ContentMutationSafety.RequireNoPendingFiles(state, targetRoot);
        RemoveCore(targetRoot, evidence, preserveUnverified);
    }

    internal void RemoveForContentWithdrawal(
        ContentExecutionPermit permit, string targetRoot, PackageEvidence evidence)
    {
        permit.Require(stateRoot, targetRoot);
        using var root = ModGroupTransactions.PinLegacyMutation(state, targetRoot, evidence.TargetPath);
        ContentMutationSafety.RequireNoPendingFiles(state, targetRoot);
        // Unverified files are never preserved on this path, and the permit's operation is
        // recorded in the journal.
        RemoveCore(targetRoot, evidence, preserveUnverified: false, permit);
    }

    internal void RecoverForContentWithdrawal(
        ContentExecutionPermit permit, string targetRoot, string packageId)
    {
        permit.Require(stateRoot, targetRoot);
        var prior = state.Read<RemovalJournal>(PackageStaging.Key(targetRoot, packageId) + ".removal");
        // When no journal exists, prior is null and RecoverCore then finds nothing to recover.
        using var root = ModGroupTransactions.PinLegacyMutation(state, targetRoot, prior?.Evidence.TargetPath);
        ContentMutationSafety.RequireNoPendingFiles(state, targetRoot);
        RecoverCore(targetRoot, packageId, permit);
    }

    private void RemoveCore(
        string targetRoot, PackageEvidence evidence,
        bool preserveUnverified, ContentExecutionPermit? permit = null)
    {
        // A package this program did not install is left untouched and no error is raised.
        if (!evidence.InstalledByOPS)
        {
            return;
        }

        string key = PackageStaging.Key(targetRoot, evidence.PackageId) + ".removal";
        RemovalJournal? prior = state.Read<RemovalJournal>(key);
        // A Prepared or Committed journal means an earlier removal stopped midway. Writing a new
        // journal to the same key would replace it, so Recover has to run first.
        if (prior is not null && prior.Phase is not ("RolledBack" or "Completed"))
        {
            throw new IOException("Pending removal must be recovered first");
        }

        // The target is validated before the quarantine is prepared and again after the guard and
        // pins are taken, so the checks apply to the state the moves actually see.
        ValidateTarget(targetRoot, evidence);
        string quarantine = SafePaths.Resolve(work, Wire.RandomId());
        using (NativeFiles.PinOrCreateAncestors(quarantine)) { }
        // The copy keeps only files marked as installed by this program; all other files stay in
        // place.
        evidence = new PackageEvidence
        {
            PackageId = evidence.PackageId,
            Version = evidence.Version,
            TargetPath = evidence.TargetPath,
            RootIdentity = evidence.RootIdentity,
            InstalledByOPS = true,
            Files = evidence.Files.Where(
                file => file.InstalledByOPS).ToList()
        };
        // journal.Evidence is this same object, so narrowing evidence.Files to eligibleFiles below
        // also changes what the journal records.
        var journal = new RemovalJournal
        {
            ContentWithdrawalOperation = permit?.Operation ?? "",
            TargetRoot = Path.GetFullPath(targetRoot),
            Work = quarantine,
            Evidence = evidence
        };

        using (permit?.Acquire() ?? game.Acquire())
        using (NativeFiles.PinAncestors(evidence.TargetPath))
        using (NativeFiles.PinAncestors(quarantine))
        {
            ValidateTarget(targetRoot, evidence);
            var eligibleFiles = new List<FileEvidence>();
            foreach (FileEvidence item in evidence.Files)
            {
                // With preserveUnverified, a file that fails verification, for example one whose
                // hash no longer matches, is dropped from the list and stays where it is.
                // Otherwise the failure aborts the removal before any journal is written.
                try
                {
                    using var _ = new OwnedFilePin(
                        SafePaths.Resolve(evidence.TargetPath, item.Path), item);
                    eligibleFiles.Add(item);
                }
                catch (Exception exception)
                    when (preserveUnverified && exception is IOException or Win32Exception)
                    {
                    }
            }
            evidence.Files = eligibleFiles;
            // The journal is saved before the first move, so a stop after any move leaves a
            // Prepared journal that Recover can roll back.
            state.Write(key, journal);
            checkpoint?.Invoke("Prepared");
            for (int index = 0; index < evidence.Files.Count; index++)
            {
                FileEvidence item = evidence.Files[index];
                using (NativeFiles.PinAncestors(Path.GetDirectoryName(
                    SafePaths.Resolve(evidence.TargetPath, item.Path))!))
                using (var pin = new OwnedFilePin(SafePaths.Resolve(evidence.TargetPath, item.Path), item))
                {
                    // Index 7 goes to <quarantine>\00000007; Complete and RecoverCore rebuild the
                    // same name from the same index.
                    pin.Rename(Path.Combine(quarantine, index.ToString("D8")));
                }
                checkpoint?.Invoke("Moved:" + index);
            }

            // Committed is written only after every file has moved, which is what lets Recover
            // finish the removal instead of rolling it back.
            journal.Phase = "Committed";
            state.Write(key, journal);
            checkpoint?.Invoke("Committed");
            Complete(journal, key);
        }
    }

    public void Recover(string targetRoot, string packageId)
    {
        using var mutation = ContentMutationSafety.Enter(stateRoot, targetRoot);
        RemovalJournal? prior = state.Read<RemovalJournal>(
            PackageStaging.Key(targetRoot, packageId) + ".removal");
        using var root = ModGroupTransactions.PinLegacyMutation(state, targetRoot, prior?.Evidence.TargetPath);
        ContentMutationSafety.RequireNoPendingFiles(state, targetRoot);
        RecoverCore(targetRoot, packageId);
    }

    private void RecoverCore(
        string targetRoot, string packageId, ContentExecutionPermit? permit = null)
    {
        string key = PackageStaging.Key(targetRoot, packageId) + ".removal";
        RemovalJournal? journal = state.Read<RemovalJournal>(key);
        // With no journal, or one that is already finished, there is nothing to do, so repeated
        // calls have no effect.
        if (journal is null || journal.Phase is "Completed" or "RolledBack")
        {
            return;
        }

        ValidateTarget(targetRoot, journal.Evidence);
        // The journal must match this target and package, and its quarantine must be a
        // 64-character name directly under this instance's work root, so recovery only moves files
        // within that root.
        if (journal.TargetRoot != Path.GetFullPath(targetRoot) ||
            journal.Evidence.PackageId != packageId ||
            Path.GetDirectoryName(journal.Work) != work ||
            Path.GetFileName(journal.Work).Length != 64)
        {
            throw new IOException("Invalid removal journal");
        }

        using (permit?.Acquire() ?? game.Acquire())
        using (NativeFiles.PinAncestors(journal.Evidence.TargetPath))
        using (NativeFiles.PinAncestors(journal.Work))
        {
            ValidateTarget(targetRoot, journal.Evidence);
            if (journal.Phase == "Committed")
            {
                Complete(journal, key);
                return;
            }

            for (int index = 0; index < journal.Evidence.Files.Count; index++)
            {
                FileEvidence item = journal.Evidence.Files[index];
                string destination = SafePaths.Resolve(
                    journal.Evidence.TargetPath, item.Path);
                string quarantinedPath = Path.Combine(journal.Work, index.ToString("D8"));
                using (NativeFiles.PinAncestors(Path.GetDirectoryName(destination)!))
                {
                    // A quarantined file is moved back only when its original path is free, and
                    // anything occupying that path aborts recovery. A file that was never moved
                    // must still verify in place, or OwnedFilePin throws.
                    if (File.Exists(quarantinedPath))
                    {
                        if (File.Exists(destination) || Directory.Exists(destination))
                        {
                            throw new IOException("Recovery preserves replacement file");
                        }

                        using var pin = new OwnedFilePin(quarantinedPath, item);
                        pin.Rename(destination);
                    }
                    else
                    {
                        using var _ = new OwnedFilePin(destination, item);
                    }
                }
            }

            // RolledBack is written only after every file has been restored or confirmed in place.
            journal.Phase = "RolledBack";
            state.Write(key, journal);
        }
    }

    private void Complete(RemovalJournal journal, string key)
    {
        // A missing quarantine file is treated as already deleted, so resuming Complete after a
        // partial run continues from where it stopped.
        for (int index = 0; index < journal.Evidence.Files.Count; index++)
        {
            string item = Path.Combine(journal.Work, index.ToString("D8"));
            if (File.Exists(item))
            {
                using var pin = new OwnedFilePin(item, journal.Evidence.Files[index]);
                pin.Delete();
            }
            checkpoint?.Invoke("Deleted:" + index);
        }

        // The package record is rewritten with no files and no version, keeping its id, path and
        // root identity, before the journal is marked Completed.
        var empty = new PackageEvidence
        {
            PackageId = journal.Evidence.PackageId,
            TargetPath = journal.Evidence.TargetPath,
            RootIdentity = journal.Evidence.RootIdentity,
            InstalledByOPS = true
        };
        state.Write(PackageStaging.Key(journal.TargetRoot, journal.Evidence.PackageId) + ".package", empty);
        journal.Phase = "Completed";
        state.Write(key, journal);
    }

    private static void ValidateTarget(string root, PackageEvidence evidence)
    {
        // The target must lie strictly inside root: for root C:\Games, C:\Games\Mod passes, while
        // C:\Games itself and C:\GamesX\Mod fail.
        if (!evidence.InstalledByOPS ||
            !Path.GetFullPath(evidence.TargetPath).StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Invalid removal ownership");
        }

        // Reparse points are rejected, and the directory's identity must match the recorded one,
        // so a directory that has been swapped for another is refused.
        SafePaths.EnsureNoReparsePoints(evidence.TargetPath);
        using (var mutationRoot = new DirectoryPin(evidence.TargetPath))
        {
            if (mutationRoot.Identity != evidence.RootIdentity)
            {
                throw new IOException("Target directory was replaced");
            }
        }

        // Paths are normalized and compared case-insensitively, so x\File.dat and X\file.dat count
        // as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FileEvidence file in evidence.Files)
        {
            if (!seen.Add(ContentPath.Normalize(file.Path)))
            {
                throw new IOException("Duplicate evidence");
            }
        }
    }
}

/// <summary>
/// InstalledByOPS defaults to true here but to false on PackageEvidence, so RemoveCore skips a
/// default package record while its files would count as owned.
/// </summary>
public sealed class FileEvidence
{
    public bool InstalledByOPS { get; set; } = true;
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Identity { get; set; } = "";
    public string Hash { get; set; } = "";
}

public sealed class PackageEvidence
{
    public bool InstalledByOPS { get; set; }
    public string PackageId { get; set; } = "";
    public string Version { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string RootIdentity { get; set; } = "";
    public List<FileEvidence> Files { get; set; } = new();
}
