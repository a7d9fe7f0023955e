/*
 * Deletes leftover files in the work area that this program placed there: staged copies recorded
 * in ".stage" state and backup copies recorded in ".history" journals. The cleanup runs inside
 * DiagnosticMaintenance, holding the content-mutation lock, and only after the
 * ContentMutationSafety checks for mod evidence, pending files and pending removal pass. Each file
 * is opened through OwnedFilePin, which compares it with its recorded evidence and deletes it
 * through the same handle. A file that changed since it was recorded either stops the run or, when
 * preserveUnverifiable is set, is logged and kept. Operations in the retained set are skipped
 * entirely.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public static class OwnedArtifacts
{
    public static void Cleanup(string stateRoot, string workRoot)
    {
        // This public entry retains no operations, tolerates no failures and cannot be cancelled.
        CleanupRetaining(stateRoot, workRoot, new HashSet<string>(StringComparer.Ordinal));
    }

    internal static void CleanupRetaining(
        string stateRoot,
        string workRoot,
        ISet<string> retainedOperations,
        bool preserveUnverifiable = false,
        CancellationToken cancellation = default)
    {
        DiagnosticMaintenance.Run(
            DiagnosticMaintenanceKind.OwnedArtifacts,
            removed =>
            {
                // The using declaration releases the lock when the lambda ends, even when a
                // Require check or the cleanup throws.
                using var _ = ContentMutationSafety.Enter(stateRoot, workRoot);
                ContentMutationSafety.RequireNoModEvidence(stateRoot);
                ContentMutationSafety.RequireNoPendingFiles(new ProtectedLocalState(stateRoot));
                ContentMutationSafety.RequireNoPendingRemoval(new ProtectedLocalState(stateRoot));
                // The lambda returns 0 however many files are deleted; each deletion is reported
                // only by DeleteIfPresent calling removed.
                CleanupCore(stateRoot, workRoot, removed, retainedOperations, preserveUnverifiable, cancellation);
                return 0;
            });
    }

    private static void CleanupCore(
        string stateRoot, string workRoot, Action removed, ISet<string> retainedOperations, bool preserveUnverifiable, CancellationToken cancellation)
    {
        // Checks for cancellation and then runs one step. With preserveUnverifiable set, I/O,
        // data, access and Win32 failures are logged as warnings and the loop moves on; otherwise
        // they propagate and end the whole cleanup. Attempts nest, so a failing file skips only
        // that file, while a failing stage or journal check skips everything under it.
        void Attempt(Action action)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                action();
            }
            catch (Exception exception) when (preserveUnverifiable && (exception is IOException or InvalidDataException or UnauthorizedAccessException or Win32Exception))
            {
                DiagnosticTrace.Write(
                    DiagnosticWorkflow.Maintenance,
                    DiagnosticAction.RemoveFile,
                    exception,
                    DiagnosticLevel.Warning);
            }
        }

        var state = new ProtectedLocalState(stateRoot);
        // The trailing backslash is trimmed so the prefix test adds exactly one; for example
        // C:\work\ becomes C:\work, and a stage must start with C:\work\.
        string workFull = Path.GetFullPath(workRoot).TrimEnd('\\');
        foreach (var stage in state.ReadAll<PackageEvidence>(".stage"))
        {
            if (!stage.TargetPath.StartsWith(workFull + "\\", StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(stage.TargetPath))
            {
                continue;
            }

            // The stage path below the work root must be <64 lowercase hex characters>\new; for
            // example C:\work\<hex>\new splits into [<hex>, "new"]. Any other shape throws outside
            // Attempt, so it aborts the cleanup even when preserveUnverifiable is set.
            string[] scope = stage.TargetPath[(workFull.Length + 1)..].Split('\\');
            if (scope.Length != 2 || scope[1] != "new" || scope[0].Length != 64 ||
                scope[0].Any(c => !"0123456789abcdef".Contains(c)))
            {
                throw new IOException("Unexpected staging scope");
            }

            // The hex segment is the operation name that the retained set is checked against.
            if (retainedOperations.Contains(scope[0]))
                continue;
            Attempt(() =>
            {
                // The ancestor pins are held for the whole lambda, so they cover both the root
                // identity check and every deletion that follows it.
                using var _ = NativeFiles.PinAncestors(stage.TargetPath);
                using (var mutationRoot = new DirectoryPin(stage.TargetPath))
                {
                    if (mutationRoot.Identity != stage.RootIdentity)
                    {
                        throw new IOException("Staging directory replaced");
                    }
                }
                foreach (var item in stage.Files)
                {
                    // Each file gets its own Attempt, so with preserveUnverifiable one
                    // unverifiable file does not stop its siblings from being deleted.
                    Attempt(() => DeleteIfPresent(SafePaths.Resolve(stage.TargetPath, item.Path), item, removed));
                }
            });
        }

        foreach (FileJournal journal in state.ReadAll<FileJournal>(".history"))
        {
            // This check runs before the retained test, so a malformed operation name throws even
            // for an operation that would have been skipped.
            if (journal.Operation.Length != 64 || journal.Operation.Any(c => !"0123456789abcdef".Contains(c)))
            {
                throw new IOException("Invalid history operation");
            }

            if (retainedOperations.Contains(journal.Operation))
                continue;
            // Backups are kept at <work>\<operation>\previous-files, and change N must point to
            // the eight-digit name of N; for example change 12 maps to previous-files\00000012.
            // Any other recorded path aborts this journal's Attempt.
            string backup = SafePaths.Resolve(workFull, journal.Operation + "/previous-files");
            if (Directory.Exists(backup))
            {
                Attempt(() =>
                {
                    using var _ = NativeFiles.PinAncestors(backup);
                    for (int index = 0; index < journal.Changes.Count; index++)
                    {
                        FileChange change = journal.Changes[index];
                        if (change.Backup != Path.Combine(backup, index.ToString("D8")))
                        {
                            throw new IOException("History backup mismatch");
                        }

                        FileEvidence? before = change.Before;
                        // Only backups of files this program had installed are deleted; backups of
                        // any other file are kept.
                        if (before is { InstalledByOPS: true })
                        {
                            Attempt(() => DeleteIfPresent(change.Backup, before, removed));
                        }
                    }
                });
            }
        }
    }

    /// <summary>
    /// Returns quietly when the file is already gone, so a rerun after a partial cleanup skips the
    /// files already removed. removed runs only after Delete has returned without throwing and the
    /// pin has been closed.
    /// </summary>
    private static void DeleteIfPresent(string path, FileEvidence evidence, Action removed)
    {
        if (!File.Exists(path))
        {
            return;
        }

        using var _ = NativeFiles.PinAncestors(Path.GetDirectoryName(path)!);
        using (var pin = new OwnedFilePin(path, evidence))
        {
            pin.Delete();
        }
        removed();
    }
}

/// <summary>
/// Holds an open handle to a file that has passed the checks against its FileEvidence: the
/// attribute bits 0x410 must be clear, the file must have exactly one link, its identity must
/// match, and its length and content hash must match. Rename, ReadBytes and Delete all act through
/// this handle, so they affect the verified file and not whatever later sits at the path.
/// </summary>
internal sealed class OwnedFilePin : IDisposable
{
    private readonly FileStream stream;

    public OwnedFilePin(string path, FileEvidence evidence)
    {
        var handle = NativeFiles.CreateFile(
            Path.GetFullPath(path),
            0x80010000u,
            0x1u,
            IntPtr.Zero,
            3u,
            0x00200000u,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            NativeFiles.ByHandleInfo info = NativeFiles.Info(handle);
            if ((info.Attributes & 0x410u) != 0 ||
                info.Links != 1 ||
                NativeFiles.Identity(handle) != evidence.Identity)
            {
                throw new IOException("File ownership changed");
            }

            stream = new FileStream(handle, FileAccess.Read);
            // Hashing consumes the stream, which is why ReadBytes rewinds to position 0 before
            // reading.
            if (stream.Length != evidence.Size || Wire.Hash(stream) != evidence.Hash)
            {
                throw new IOException("Private modification preserved");
            }
        }
        catch
        {
            stream?.Dispose();
            handle.Dispose();
            throw;
        }
    }

    public void Rename(string path)
    {
        NativeFiles.Rename(stream.SafeFileHandle, path);
    }

    internal byte[] ReadBytes(int maximum)
    {
        // The limit is tested before anything is allocated, and the cast is checked, so a file
        // longer than maximum never gets a buffer.
        if (stream.Length > maximum)
        {
            throw new InvalidDataException("Owned file exceeds read limit");
        }

        stream.Position = 0;
        byte[] output = new byte[checked((int)stream.Length)];
        int offset = 0;
        // Read can return fewer bytes than requested, hence the loop; a zero-length read before
        // the buffer is full means the stream ended early and throws.
        while (offset < output.Length)
        {
            int read = stream.Read(output, offset, output.Length - offset);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            offset += read;
        }

        return output;
    }

    public void Delete()
    {
        // A four-byte native buffer holds the value 1 passed to SetFileInformationByHandle for the
        // pinned handle. The finally block frees it whether or not the call succeeds.
        nint buffer = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(buffer, 1);
            if (!NativeFiles.SetFileInformationByHandle(
                    stream.SafeFileHandle,
                    4,
                    buffer,
                    sizeof(int)))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Disposing the FileStream also closes the handle it was built on.
    /// </summary>
    public void Dispose()
    {
        stream.Dispose();
    }
}
