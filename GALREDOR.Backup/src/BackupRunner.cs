/*
 * Prunes superseded pending backups from local upload queues and defines the records that queue
 * entries and per-profile state are stored as. PruneQueue walks each queue folder while holding
 * its coordinator.lock exclusively and checks every pending entry against its folder, file name
 * and day. For each settings area it keeps the newest entry and deletes older ones captured more
 * than 30 days before now, returning the number of deleted files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
namespace GALREDOR.Backup;

public static class BackupCacheRetention
{
    /// <summary>
    /// A failure in one queue skips the rest of that queue but not other queues; deletions made
    /// before the failure still count toward the result.
    /// </summary>
    public static int PruneQueue(string directory, DateTimeOffset now)
    {
        string full = Path.GetFullPath(directory);
        if (!Directory.Exists(full)) return 0; int removed = 0;
        using IDisposable pin = NativeFiles.PinAncestors(full);
        foreach (string queue in Directory.EnumerateDirectories(full).Take(4096))
        {
            // Only folders named with a backup id that contain coordinator.lock are treated as
            // queues.
            if (!BackupFormat.Id(Path.GetFileName(queue)) ||
                !File.Exists(Path.Combine(queue, "coordinator.lock"))) continue;
            try
            {
                using IDisposable owner = NativeFiles.PinAncestors(queue);
                using FileStream ownerLock = BackupFiles.Read(Path.Combine(queue,
                    "coordinator.lock"), exclusive: true);
                ProtectedLocalState local = new(queue);
                LocalFileLedger files = new(queue, null);
                List<(string Path, string Name, string Day, DcsSettingsArea? Area,
                    long Captured, long Sequence)> rows = [];
                foreach (string path in Directory.EnumerateFiles(queue, "*.pending"))
                {
                    string name = Path.GetFileName(path);
                    // A pending file name is a 64-character id plus the 8 characters of
                    // ".pending"; other names and oversize files are ignored.
                    if (name.Length != 64 + 8 || !BackupFormat.Id(name[..64]) ||
                        new FileInfo(path).Length > 202375168L) continue;
                    using FileStream stream = BackupFiles.Read(path);
                    BackupQueueEntry? entry = local.Read<BackupQueueEntry>(name);
                    if (entry is null) continue;
                    // An entry is used only if it belongs here: the hash of owner, device and
                    // profile joined by newlines must equal the queue folder name, the file name
                    // must be the one PendingName derives from its day, area and capture id, and
                    // its day must match its capture time.
                    if (Wire.Hash(Encoding.UTF8.GetBytes(
                        entry.Owner + "\n" + entry.Device + "\n" + entry.Profile)) !=
                        Path.GetFileName(queue) || BackupCoordinator.PendingName(
                        entry.Day, entry.Document.Area, entry.Document.CaptureId) !=
                        name || BackupRetention.Day(
                        DateTimeOffset.FromUnixTimeSeconds(entry.Document.CapturedUtc)) !=
                        entry.Day) continue;
                    BackupFormat.Validate(entry.Document);
                    rows.Add((path, name, entry.Day, entry.Document.Area,
                        entry.Document.CapturedUtc, entry.Sequence));
                }
                // Within each area (null forming its own group), entries are ranked by sequence,
                // then capture time, newest first; Skip(1) protects the newest, so an area with
                // one entry is never pruned.
                foreach (var value in rows.GroupBy(v => v.Area)
                    .SelectMany(g => g.OrderByDescending(v => v.Sequence)
                        .ThenByDescending(v => v.Captured).Skip(1)))
                {
                    long captured = value.Captured;
                    // Older entries are deleted only when captured before now minus 30 days; e.g.
                    // with now at day 100, an entry from day 75 stays and one from day 60 goes.
                    if (captured >= now.AddDays(-30).ToUnixTimeSeconds()) continue;
                    using OwnedFilePin document = new(value.Path, files.EvidenceFor(value.Name));
                    document.Delete(); removed++;
                }
            }
            catch (Exception error) when (error is IOException or InvalidDataException or
                UnauthorizedAccessException or CryptographicException or Win32Exception) { }
        }
        return removed;
    }
}

/// <summary>
/// One pending upload: Owner, Device and Profile must hash to its queue folder name, Day must match
/// Document.CapturedUtc, and Sequence ranks entries of the same area ahead of capture time when
/// pruning.
/// </summary>
public sealed class BackupQueueEntry
{
    public string Owner { get; set; } = "";
    public string Device { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Day { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public long Sequence { get; set; }
    public BackupDocument Document { get; set; } = new();
    public BackupUploadRequest? Request { get; set; }
}

public sealed class BackupAreaState
{
    public long ConfirmedUtc { get; set; }
    public string Fingerprint { get; set; } = "";
    public string Point { get; set; } = "";
    public bool ReviewRequired { get; set; }
}

public sealed class BackupProfileState
{
    public long ConfirmedUtc { get; set; }
    public string Fingerprint { get; set; } = "";
    public string Point { get; set; } = "";
    public string ConfirmedDay { get; set; } = "";
    public string Undo { get; set; } = "";
    public string UndoDay { get; set; } = "";
    public string RestorePhase { get; set; } = "";
    public BackupRestoreTicket? FinishingRestore { get; set; }
    public Dictionary<DcsSettingsArea, BackupAreaState> Areas { get; set; } = new();
}
