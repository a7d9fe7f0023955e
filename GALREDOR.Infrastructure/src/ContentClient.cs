/*
 * Fetches signed content metadata from a backend, verifies it against the configured trusted keys,
 * and keeps a local cache of digest-named blobs that content files are prepared into and read back
 * from. Metadata calls go through Metadata, which attaches a bearer token and replays once after a
 * 401 when RefreshAuthorization is set. PrepareAsync groups a manifest's files by SHA-256 and,
 * with at most MaximumDownloadConcurrency workers under one preparation gate, fills each cache
 * slot from a valid existing blob, a verified local copy, or a download. When the primary slot is
 * not ledger-owned, the recovery slot is used instead. OpenPrepared and IsPrepared read the slots
 * back, while DiscardOwnedPackages and PruneUnusedCache remove them under the same gate.
 * SynchronizeInstallationReceiptAsync separately exchanges a protected installation receipt with
 * the backend, throttled to once every five minutes unless a completed change forces it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using GALREDOR.Protocol;
using Microsoft.Win32;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Owns the metadata HttpClient and the ResumeTransfer, and Dispose releases both. Preparation
/// workers run in parallel, so the Progress, NetworkBytesReceived and DownloadRequired callbacks
/// may be invoked concurrently.
/// </summary>
public sealed class ContentClient : IDisposable
{
    /// <summary>
    /// Both counters are incremented with Interlocked and read with Volatile. recoveredCacheFiles
    /// counts files that had to be completed in the recovery slot. discardedCacheFiles counts owned
    /// blobs deleted as damaged.
    /// </summary>
    private int recoveredCacheFiles, discardedCacheFiles;
    /// <summary>
    /// preparationGate serializes PrepareCoreAsync, DiscardOwnedPackages and PruneUnusedCache, so a
    /// hash is never removed while it is being prepared. receiptGate serializes receipt
    /// synchronization.
    /// </summary>
    private readonly SemaphoreSlim preparationGate = new(1, 1), receiptGate = new(1, 1);
    /// <summary>
    /// Guards activeTransfers and keeps the transfer and phase callbacks from interleaving.
    /// </summary>
    private readonly object activityGate = new();
    private int activeTransfers;
    /// <summary>
    /// Passed to BoundedWork as the worker limit for the digest groups in PrepareCoreAsync.
    /// </summary>
    public const int MaximumDownloadConcurrency = 4;
    public int ActiveDownloadTransfers => Volatile.Read(ref activeTransfers);
    private readonly MetadataCache metadataCache = new();
    private readonly OPSConfiguration config;
    private readonly Func<CancellationToken, Task<string>> authorization;
    public Action<string>? PreparationActivity { get; set; }
    public Action<string, string, long, long>? Progress { get; set; }
    public Action<long>? NetworkBytesReceived { get; set; }
    public Action<bool>? NetworkTransferActive { get; set; }
    public Action<ContentManifest>? DownloadRequired { get; set; }
    public Func<CancellationToken, Task>? RefreshAuthorization { get; set; }
    private readonly HttpClient http;
    private readonly ResumeTransfer transfer;
    private readonly string cache;
    /// <summary>
    /// Earliest UTC time for the next unforced receipt sync; its default value lets the first call
    /// proceed.
    /// </summary>
    private DateTime nextReceiptSync;
    public int RecoveredCacheFiles => Volatile.Read(ref recoveredCacheFiles);
    public int DiscardedCacheFiles => Volatile.Read(ref discardedCacheFiles);
    /// <summary>
    /// Reference-counts concurrent transfers: NetworkTransferActive(true) fires only on the 0→1
    /// step and false only on the 1→0 step. For example, two overlapping downloads raise one true
    /// followed by one false.
    /// </summary>
    private void TransferActivity(bool active)
    {
        lock (activityGate)
        {
            if (active && activeTransfers++ == 0) NetworkTransferActive?.Invoke(true);
            else if (!active && --activeTransfers == 0) NetworkTransferActive?.Invoke(false);
        }
    }
    /// <summary>
    /// Phase messages are suppressed while any transfer is active, so PreparationActivity reports
    /// only when no download is in flight.
    /// </summary>
    private void Preparation(string phase)
    {
        lock (activityGate) if (activeTransfers == 0) PreparationActivity?.Invoke(phase);
    }
    /// <summary>
    /// Validates the configuration before anything else. The cache path is stored in full form and
    /// checked for reparse points before the directory is created. Passing a transferHandler builds
    /// ResumeTransfer around it instead of the default.
    /// </summary>
    public ContentClient(OPSConfiguration config, string cache, Func<CancellationToken, Task<string>> authorization, HttpMessageHandler? metadataHandler = null, HttpMessageHandler? transferHandler = null)
    {
        config.Validate();
        this.config = config;
        this.authorization = authorization;
        this.cache = Path.GetFullPath(cache);
        SafePaths.EnsureNoReparsePoints(cache);
        Directory.CreateDirectory(cache);
        // The metadata client does not follow redirects, times out after 30 seconds, and caps
        // buffered response content at ContentCapacity.MetadataBytes.
        http = new HttpClient(metadataHandler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = ContentCapacity.MetadataBytes };
        transfer = transferHandler is null ? new ResumeTransfer() : new ResumeTransfer(transferHandler, null, null);
    }
    /// <summary>
    /// Runs inside a ContentPreparation diagnostic trace. minimumRevision and knownSnapshotHash are
    /// forwarded to VerifiedContentPlan.Verify together with the trusted keys.
    /// </summary>
    public async Task<VerifiedContentPlan> ContentPlanAsync(CancellationToken ct, long minimumRevision = 0, string? knownSnapshotHash = null) => await DiagnosticTrace.RunAsync(DiagnosticWorkflow.ContentPreparation, () => ContentPlanCoreAsync(ct, minimumRevision, knownSnapshotHash)).ConfigureAwait(false);
    private async Task<VerifiedContentPlan> ContentPlanCoreAsync(CancellationToken ct, long minimumRevision, string? knownSnapshotHash) => VerifiedContentPlan.Verify(Wire.Decode<SignedDocument>(await Metadata("/api/v1/content/plan", ct).ConfigureAwait(false)), config.TrustedKeys, minimumRevision, knownSnapshotHash);
    /// <summary>
    /// Returns the raw signed documents, but only after each one validates as a livery, ids are
    /// unique ignoring case, and no two roots overlap. The pairwise root check is quadratic, and
    /// roots "Liveries/A" and "Liveries/A/B" fail it.
    /// </summary>
    public async Task<SignedDocument[]> CatalogDocumentsAsync(CancellationToken ct)
    {
        var documents = Wire.Decode<SignedDocument[]>(await Metadata("/api/content/catalog", ct).ConfigureAwait(false));
        var values = documents.Select(d => ValidateLivery(d, config)).ToArray();
        if (values.Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length) throw new InvalidDataException("Duplicate package");
        for (var i = 0; i < values.Length; i++)
            for (var j = i + 1; j < values.Length; j++) if (Overlaps(values[i].Root, values[j].Root)) throw new InvalidDataException("Overlapping livery package roots");
        return documents;
    }
    /// <summary>
    /// Each document is verified twice: once inside CatalogDocumentsAsync and once more here to
    /// produce the manifests.
    /// </summary>
    public async Task<ContentManifest[]> CatalogAsync(CancellationToken ct) => (await CatalogDocumentsAsync(ct).ConfigureAwait(false)).Select(d => ValidateLivery(d, config)).ToArray();
    /// <summary>
    /// Accepts only a verified manifest of type Livery targeting SavedGames, with a root under
    /// "Liveries/" compared ignoring case, no dependencies or conflicts, and blob names equal to
    /// their lowercase digests.
    /// </summary>
    public static ContentManifest ValidateLivery(SignedDocument document, OPSConfiguration config)
    {
        var manifest = Wire.Verify<ContentManifest>(document, config.TrustedKeys);
        PackageStaging.Validate(manifest);
        if (manifest.Type != "Livery" || manifest.Target != "SavedGames" || !manifest.Root.StartsWith("Liveries/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsupported content target");
        if (manifest.Dependencies.Count > 0 || manifest.Conflicts.Count > 0) throw new InvalidDataException("Mod relationship resolution is outside livery synchronization");
        ValidateBlobs(manifest);
        return manifest;
    }
    /// <summary>
    /// Returns the decoded document without verifying its signature; ReleaseAsync is the verifying
    /// path for the same route.
    /// </summary>
    public async Task<SignedDocument> ReleaseDocumentAsync(CancellationToken ct) => Wire.Decode<SignedDocument>(await Metadata("/api/releases/current", ct).ConfigureAwait(false));
    public async Task<AppRelease> ReleaseAsync(CancellationToken ct)
    {
        var release = Wire.Verify<AppRelease>(Wire.Decode<SignedDocument>(await Metadata("/api/releases/current", ct).ConfigureAwait(false)), config.TrustedKeys);
        // Requires schema 1 or 2, a version that System.Version can parse (such as "1.4.2"), and
        // one of the three listed categories.
        if ((release.Schema is not (1 or 2)) || !Version.TryParse(release.Version, out _) || release.Category is not ("Optional" or "Recommended" or "Required")) throw new InvalidDataException("Invalid app release");
        PackageStaging.Validate(release.Package);
        ValidateBlobs(release.Package);
        return release;
    }
    /// <summary>
    /// Failures inside preparation are traced at Error level.
    /// </summary>
    public Task PrepareAsync(ContentManifest manifest, string? reusableRoot, CancellationToken ct) => DiagnosticTrace.RunAsync(DiagnosticWorkflow.CachePreparation, () => PrepareCoreAsync(manifest, reusableRoot, ct), DiagnosticLevel.Error);
    /// <summary>
    /// Validation runs before waiting on the gate, so a malformed manifest fails without queueing
    /// behind other preparations.
    /// </summary>
    private async Task PrepareCoreAsync(ContentManifest manifest, string? reusableRoot, CancellationToken ct)
    {
        PackageStaging.Validate(manifest);
        ValidateBlobs(manifest);
        await preparationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Settings and Inspect can each ask for the same files; never let two
            // workers request one blob or mutate one cache entry concurrently.
            var groups = manifest.Files.GroupBy(f => f.Sha256, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.ToArray()).ToArray();
            // One digest must have one size. Two paths sharing a digest with sizes 10 and 12 are
            // rejected before any cache slot is touched.
            if (groups.Any(g => g.Any(f => f.Size != g[0].Size))) throw new InvalidDataException("Conflicting cache sizes");
            // Each group is prepared once, from its first file. Duplicate paths are reported
            // complete only after that file succeeds.
            await BoundedWork.RunAsync(groups, MaximumDownloadConcurrency, async (group, token) =>
            {
                await PrepareFileAsync(manifest, group[0], reusableRoot, token).ConfigureAwait(false);
                foreach (var duplicate in group.Skip(1)) Progress?.Invoke(manifest.Id, duplicate.Path, duplicate.Size, duplicate.Size);
            }, ct).ConfigureAwait(false);
        }
        finally { preparationGate.Release(); }
    }
    /// <summary>
    /// Tries the primary slot first. PrepareFileAtAsync returns false only when an existing file
    /// there is not ledger-owned; the recovery slot is then tried, and an unowned recovery slot
    /// raises IOException.
    /// </summary>
    private async Task PrepareFileAsync(ContentManifest manifest, ManifestFile file, string? reusableRoot, CancellationToken ct)
    {
        // A modified primary slot is retained under its digest-owned alternate
        // name. The recovery slot then completes through the ordinary atomic
        // promotion and verification route; readers always see one complete file.
        if (!await PrepareFileAtAsync(manifest, file, reusableRoot, false, ct).ConfigureAwait(false))
        {
            if (!await PrepareFileAtAsync(manifest, file, reusableRoot, true, ct).ConfigureAwait(false))
                throw new IOException("Cache recovery slot ownership missing");
            DiagnosticTrace.Write(DiagnosticWorkflow.CachePreparation, DiagnosticAction.CacheRecovered,
                level: DiagnosticLevel.Error);
            Interlocked.Increment(ref recoveredCacheFiles);
        }
    }
    /// <summary>
    /// Produces the lowercase digest plus ".blob" or ".recovery.blob", resolved under the cache
    /// root. These are the same names DiscardOwnedPackages builds and PruneUnusedCache matches.
    /// </summary>
    private string CachePath(ManifestFile file, bool recovery) => SafePaths.Resolve(cache,
        file.Sha256.ToLowerInvariant() + (recovery ? ".recovery.blob" : ".blob"));
    /// <summary>
    /// Returns true once the slot holds verified content and false only for an unowned existing
    /// file. The checks run in order: reuse the existing blob, discard it if owned and damaged,
    /// copy from reusableRoot, and finally download.
    /// </summary>
    private async Task<bool> PrepareFileAtAsync(ContentManifest manifest, ManifestFile file, string? reusableRoot, bool recovery, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Preparation("Checking");
        var blob = CachePath(file, recovery);
        // renewingExecutable is true when the slot file already exists. It selects Open versus
        // CreateNew, and CreateNew throws if another writer creates the file between the check and
        // the open.
        var renewingExecutable = File.Exists(blob);
        var ledger = new LocalFileLedger(cache);
        // Kept for the whole method, because the using declaration lasts until return.
        using var pin = NativeFiles.PinAncestors(cache);
        // FileShare.None gives an exclusive handle, so OpenPrepared and other openers fail while
        // this slot is being prepared.
        using var stream = new FileStream(blob, renewingExecutable ? FileMode.Open : FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None);
        // The length test comes first so wrong-sized files are never hashed.
        if (stream.Length == file.Size && Matches(stream, file, ct))
        {
            // A completed no-op is remembered immediately. Full-file hashing
            // remains the authority; the ledger never decides equality.
            if (!renewingExecutable) ledger.Record(Path.GetFileName(blob), LocalFileLedger.Evidence(stream));
            DiagnosticJourney.Transfer(JourneyTransfer.VerifiedCache, file.Size);
            Progress?.Invoke(manifest.Id, file.Path, file.Size, file.Size);
            return true;
        }
        // The blob already has an exclusive handle. Distinguish files that
        // really belong to this ledger even when a prior invocation stopped
        // before recording them; never impersonate an unrelated cache writer.
        if (renewingExecutable && !ledger.Owns(stream.SafeFileHandle)) return false;
        // An owned file at least the full size that failed the hash is damaged, so it is deleted
        // and the slot recreated by recursion. A shorter file is kept for download. For example,
        // with size 100, a 60-byte file is kept and 100 wrong bytes are deleted.
        if (renewingExecutable && stream.Length >= file.Size)
        {
            var evidence = LocalFileLedger.Evidence(stream);
            // The exclusive handle must be closed before OwnedFilePin can open and delete the
            // file.
            stream.Dispose();
            using (var owned = new OwnedFilePin(blob, evidence)) owned.Delete();
            Interlocked.Increment(ref discardedCacheFiles);
            DiagnosticJourney.Transfer(JourneyTransfer.DamagedCache, file.Size);
            return await PrepareFileAtAsync(manifest, file, reusableRoot, recovery, ct).ConfigureAwait(false);
        }
        // A new slot is recorded before any bytes are written, so a later run can prove ownership
        // even if this one stops mid-download.
        if (!renewingExecutable) ledger.Record(Path.GetFileName(blob), LocalFileLedger.Evidence(stream));
        try
        {
        // A local source is used only when it resolves under reusableRoot and matches both size
        // and digest. The slot is then truncated, filled from the start, and flushed to disk.
        if (reusableRoot is not null)
        {
            var source = SafePaths.Resolve(reusableRoot, file.Path);
            if (File.Exists(source))
            {
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (input.Length == file.Size && Matches(input, file, ct, PerformanceStep.LocalCopy))
                {
                    Preparation("Preparing");
                    stream.SetLength(0);
                    input.Position = 0;
                    CopyCancellable(input, stream, ct);
                    stream.Flush(true);
                    DiagnosticJourney.Transfer(JourneyTransfer.VerifiedLocalReuse, file.Size);
                    Progress?.Invoke(manifest.Id, file.Path, file.Size, file.Size);
                    return true;
                }
            }
        }
        if (stream.Length > file.Size) stream.SetLength(0);
        // DownloadRequired is raised once for each file that reaches the network, with the whole
        // manifest as its argument.
        Preparation("Waiting");
        DownloadRequired?.Invoke(manifest);
        // Runs at most two attempts: a 401 on the first attempt with RefreshAuthorization set
        // refreshes and retries. Every other error propagates, and because authorization is called
        // again on each attempt, the retry carries the new token.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var timing = PerformanceTrace.Measure(PerformanceStep.Request);
                // The URL ends in file.Blob, which ValidateBlobs has already tied to the lowercase
                // digest. Size and digest are passed so the transfer can check what it writes.
                await transfer.DownloadAsync(new Uri(config.BackendOrigin.TrimEnd('/') + "/api/content/blobs/" + file.Blob),
                    await authorization(ct).ConfigureAwait(false), file.Size, file.Sha256, stream, ct,
                    n => Progress?.Invoke(manifest.Id, file.Path, n, file.Size), bytes =>
                    {
                        // Each received chunk feeds the Request timing and the
                        // NetworkBytesReceived callback.
                        timing.AddBytes(bytes);
                        NetworkBytesReceived?.Invoke(bytes);
                    },
                    TransferActivity).ConfigureAwait(false);
                break;
            }
            catch (RemoteRequestException error) when (error.Status == 401 && attempt == 0 && RefreshAuthorization is not null)
            {
                // A prepared catalog may legitimately outlive the short-lived
                // blob token. Obtain a fresh exact grant for the focused file.
                await RefreshAuthorization(ct).ConfigureAwait(false);
            }
        }
        // Flushes to disk before the finally block records the slot's new evidence.
        stream.Flush(true);
        }
        finally
        {
            // A concurrent or next prune then sees the current content digest
            // for this owner.
            ledger.Record(Path.GetFileName(blob), LocalFileLedger.Evidence(stream));
        }
        return true;
    }
    /// <summary>
    /// Convenience overload that cannot be cancelled.
    /// </summary>
    public Stream OpenPrepared(ManifestFile file) => OpenPrepared(file, CancellationToken.None);
    /// <summary>
    /// Tries the primary slot, then the recovery slot, hashing the whole file on every open. A
    /// missing or mismatched primary falls through to recovery. A missing recovery slot surfaces as
    /// FileNotFoundException and a mismatched one as InvalidDataException. The caller owns the
    /// returned stream, which is positioned at 0.
    /// </summary>
    public Stream OpenPrepared(ManifestFile file, CancellationToken ct)
    {
        using var timing = PerformanceTrace.Measure(PerformanceStep.CacheOpen);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            FileStream stream;
            try { stream = new FileStream(CachePath(file, attempt == 1), FileMode.Open, FileAccess.Read, FileShare.Read); }
            catch (FileNotFoundException) when (attempt == 0) { continue; }
            try
            {
                if (stream.Length == file.Size && Matches(stream, file, ct)) { stream.Position = 0; return stream; }
                if (attempt == 1) throw new InvalidDataException("Cached content changed");
            }
            catch { stream.Dispose(); throw; }
            stream.Dispose();
        }
        throw new InvalidDataException("Cached content changed");
    }
    /// <summary>
    /// For every file whose digest is not retained, both slot names are queued, deduplicated
    /// ignoring case, and handed to the ledger, whose result is returned. With retained {A} and
    /// files A and B, only b.blob and b.recovery.blob are queued.
    /// </summary>
    public IReadOnlyList<string> DiscardOwnedPackages(IEnumerable<ContentManifest> packages, IReadOnlyCollection<string> retainedHashes, CancellationToken ct = default)
    {
        // Blocks the calling thread synchronously until no preparation holds the gate.
        preparationGate.Wait(ct);
        try
        {
            var retained = new HashSet<string>(retainedHashes, StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            foreach (var package in packages)
            {
                PackageStaging.Validate(package);
                foreach (var file in package.Files.Where(f => !retained.Contains(f.Sha256)))
                {
                    names.Add(file.Sha256.ToLowerInvariant() + ".blob");
                    names.Add(file.Sha256.ToLowerInvariant() + ".recovery.blob");
                }
            }
            // Cancellation is checked only before removal begins.
            ct.ThrowIfCancellationRequested();
            return new LocalFileLedger(cache)
                .RemoveOwnedFiles(names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }
        finally { preparationGate.Release(); }
    }
    // Manual acceleration is ownership-scoped: only the fixed 64-hex blob slot
    // names may be removed. The cache gate serializes every preparing worker so a
    // hash cannot be deleted while metadata or a transfer is trying to reuse it.
    public CacheStorageCleanup PruneUnusedCache(IReadOnlyCollection<string> retainedHashes, DateTime olderThanUtc,
        CancellationToken ct = default)
    {
        // The cutoff must be a UTC value at least 24 hours in the past. A Local-kind time is
        // rejected even when it is old enough.
        if (olderThanUtc.Kind != DateTimeKind.Utc || olderThanUtc > DateTime.UtcNow.AddHours(-24))
            throw new ArgumentException("Cache grace period required");
        var retained = new HashSet<string>(retainedHashes, StringComparer.OrdinalIgnoreCase);
        // Retained hashes must be exactly 64 hex characters; membership tests ignore case.
        if (retained.Any(h => !System.Text.RegularExpressions.Regex.IsMatch(h, "^[a-fA-F0-9]{64}$")))
            throw new ArgumentException("Invalid retained cache hash");
        preparationGate.Wait(ct);
        try
        {
            CacheStorageCleanup cleanup = null!;
            // The runner performs the authorized removal before exposing the
            // acknowledgement; retain only removed and fail-closed counts.
            DiagnosticMaintenance.RunDetailed(DiagnosticMaintenanceKind.DownloadCache, maintenance =>
            {
                // Only lowercase 64-hex slot names match, so other files in the cache are never
                // counted or removed. The match also guarantees that Name[..64] is the digest.
                var entries = Directory.EnumerateFiles(cache, "*.blob").Select(p => new FileInfo(p))
                    .Where(f => System.Text.RegularExpressions.Regex.IsMatch(f.Name,
                        "^[a-f0-9]{64}(?:\\.recovery)?\\.blob$"))
                    .ToArray();
                // Splits the sizes of matched files into bytes still referenced by retainedHashes
                // and bytes not referenced.
                maintenance.ReferencedBytes = entries.Where(f => retained.Contains(f.Name[..64])).Sum(f => f.Length);
                maintenance.UnreferencedBytes = entries.Where(f => !retained.Contains(f.Name[..64])).Sum(f => f.Length);
                // Candidates are unreferenced and last written before the cutoff. Unreferenced
                // files written at or after the cutoff are counted as not due.
                var candidates = entries.Where(f => f.LastWriteTimeUtc < olderThanUtc && !retained.Contains(f.Name[..64])).ToArray();
                maintenance.NotDueFiles = entries.Count(f => f.LastWriteTimeUtc >= olderThanUtc && !retained.Contains(f.Name[..64]));
                ct.ThrowIfCancellationRequested();
                // Only exact prior observations are reclaimed. Hashes may have
                // no local manifest, so ForgetMissing cannot prove manifest loss.
                var preserved = new LocalFileLedger(cache).RemoveOwnedFiles(candidates.Select(f => f.Name).ToArray());
                // A listed file may persist only when its changed handle cannot
                // be positively identified as ours. Do not report unknown names.
                var removed = candidates.Where(f => !File.Exists(f.FullName)).ToArray();
                // Counts and sums only the candidates that no longer exist after removal.
                maintenance.RemovedFiles = removed.Length;
                maintenance.RemovedBytes = removed.Sum(f => f.Length);
                maintenance.PreservedUnverifiedFiles = preserved.Count;
                cleanup = new CacheStorageCleanup { RemovedFiles = maintenance.RemovedFiles,
                    RemovedBytes = maintenance.RemovedBytes,
                    PreservedFiles = preserved.Count };
                // RunDetailed receives the removed-file count as the callback's result.
                return maintenance.RemovedFiles;
            });
            return cleanup;
        }
        finally { preparationGate.Release(); }
    }
    /// <summary>
    /// Opens every file through OpenPrepared, which fully hashes each one. Missing or mismatched
    /// content returns false, while cancellation and other IO errors propagate.
    /// </summary>
    public bool IsPrepared(ContentManifest manifest, CancellationToken ct = default)
    {
        PackageStaging.Validate(manifest);
        ValidateBlobs(manifest);
        try { foreach (var file in manifest.Files) using (OpenPrepared(file, ct)) { } return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (InvalidDataException) { return false; }
    }
    /// <summary>
    /// Roots overlap when equal or when one is a path prefix of the other at a "/" boundary,
    /// ignoring case. "Liveries/A" and "Liveries/AB" do not overlap, but "Liveries/A" and
    /// "Liveries/A/" do.
    /// </summary>
    public static bool Overlaps(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase)
        || a.StartsWith(b.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)
        || b.StartsWith(a.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Blob must equal the digest lowercased exactly: Sha256 "AB…" requires Blob "ab…". This ties
    /// the download URL and cache names to the digest.
    /// </summary>
    private static void ValidateBlobs(ContentManifest manifest)
    {
        foreach (var file in manifest.Files) if (file.Blob != file.Sha256.ToLowerInvariant()) throw new InvalidDataException("Blob identity mismatch");
    }
    /// <summary>
    /// Rewinds the stream and hashes all of it in 64 KiB chunks, checking cancellation per chunk,
    /// then compares hex ignoring case. The stream is left at its end, so callers must rewind it
    /// before reuse.
    /// </summary>
    private static bool Matches(Stream stream, ManifestFile file, CancellationToken ct = default, PerformanceStep step = PerformanceStep.CacheRead)
    {
        using var timing = PerformanceTrace.Measure(step);
        stream.Position = 0; using var hash = SHA256.Create(); var buffer = new byte[64 * 1024];
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) != 0)
        {
            ct.ThrowIfCancellationRequested(); hash.TransformBlock(buffer, 0, n, null, 0); timing.AddBytes(n);
        }
        ct.ThrowIfCancellationRequested();
        hash.TransformFinalBlock([], 0, 0);
        return string.Equals(Wire.Hex(hash.Hash), file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Checks cancellation after each read and before each write, so cancelling can leave a partial
    /// copy; the caller flushes.
    /// </summary>
    private static void CopyCancellable(Stream input, Stream output, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024]; int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) != 0) { ct.ThrowIfCancellationRequested(); output.Write(buffer, 0, n); }
    }
    /// <summary>
    /// A token is fetched on every attempt. Only the first 401 triggers a refresh and replay, and
    /// only when RefreshAuthorization is set. A second 401 or any other failure goes to
    /// RemoteRequestException.EnsureSuccess.
    /// </summary>
    private async Task<byte[]> Metadata(string path, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var token = await authorization(ct).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, config.BackendOrigin.TrimEnd('/') + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await metadataCache.SendAsync(http, request, ct).ConfigureAwait(false);
            // A long inspect or download can outlive the authorization.
            // Only an authenticated 401 is refreshed and replayed once.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && RefreshAuthorization is not null)
            {
                await RefreshAuthorization(ct).ConfigureAwait(false);
                continue;
            }
            RemoteRequestException.EnsureSuccess(response);
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Releases the metadata HttpClient and the transfer client.
    /// </summary>
    public void Dispose() { http.Dispose(); transfer.Dispose(); }

    // A value derived from the installation holder is useful for recovering an
    // ephemeral roaming profile, but cannot impersonate an unrelated source.
    private static string ReceiptVaultId()
    {
        // Reads MachineGuid from the 64-bit registry view regardless of process bitness and pairs
        // it with the current user's SID. The prefixed string is hashed into the route id, so one
        // machine and user always map to the same id. IOException is thrown if either value is
        // missing.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var machine = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrEmpty(machine) || identity.User is null)
            throw new IOException("Receipt machine identity unavailable");
        return Wire.Hash(System.Text.Encoding.UTF8.GetBytes("GALREDOR.ContentReceipt.v1|" + machine + "|" + identity.User.Value));
    }

    /// <summary>
    /// The throttle is checked both before and after taking the gate, so waiting callers skip
    /// redundant work; completedChange bypasses it. The deadline is set before any request, so a
    /// failed sync also waits five minutes.
    /// </summary>
    public async Task SynchronizeInstallationReceiptAsync(string stateRoot, CancellationToken ct, bool completedChange = false)
    {
        if (!completedChange && DateTime.UtcNow < nextReceiptSync) return;
        await receiptGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!completedChange && DateTime.UtcNow < nextReceiptSync) return;
            nextReceiptSync = DateTime.UtcNow.AddMinutes(5);
            var route = "/api/v1/client/content-receipts/" + ReceiptVaultId();
            // Fetches the remote receipt first, and null means none exists.
            var remote = await ReceiptRequest(HttpMethod.Get, route, null, null, ct).ConfigureAwait(false);
            // Local state gates are held only around vault access, never across network calls.
            byte[]? local; using (new SynchronizationGate(stateRoot))
            using (new OverlayGate(stateRoot, null))
            {
                var vault = new ContentInstallationReceipts(stateRoot);
                // A remote receipt is imported only when no local one exists, so local state is
                // never overwritten.
                if (remote is not null) vault.ImportIfAbsent("content-sync.state", remote);
                local = vault.Export("content-sync.state");
            }
            // With nothing local to export, nothing is uploaded.
            if (local is null) return;
            if (remote is not null)
            {
                var previous = ProtectedLocalState.DecodeProtected<ContentInstallationReceipt>(remote);
                ContentInstallationReceipts.Validate(previous);
                var next = ProtectedLocalState.DecodeProtected<ContentInstallationReceipt>(local);
                // Compares the decoded receipts through their metadata encoding rather than the
                // protected bytes, and skips the upload when they are equal.
                if (Wire.Hash(Wire.EncodeMetadata(previous)) == Wire.Hash(Wire.EncodeMetadata(next))) return;
            }
            // The previous value is the hash of the remote bytes as fetched, or an empty string
            // when none existed.
            await ReceiptRequest(HttpMethod.Put, route, local, remote is null ? "" : Wire.Hash(remote), ct).ConfigureAwait(false);
        }
        finally { receiptGate.Release(); }
    }
    /// <summary>
    /// Uses plain EnsureSuccessStatusCode with no 401 refresh. A body, its content type and the
    /// X-OPS-Previous header are sent only when body is non-null. PUT and 204 responses return
    /// null, and any other body is capped at ContentCapacity.ProtectedMetadataBytes.
    /// </summary>
    private async Task<byte[]?> ReceiptRequest(HttpMethod method, string path, byte[]? body, string? previous, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, config.BackendOrigin.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await authorization(ct).ConfigureAwait(false));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            request.Headers.TryAddWithoutValidation("X-OPS-Previous", previous ?? "");
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (method == HttpMethod.Put || response.StatusCode == HttpStatusCode.NoContent) return null;
        var maximum = ContentCapacity.ProtectedMetadataBytes;
        if (response.Content.Headers.ContentLength > maximum) throw new InvalidDataException("Remote receipt exceeds capacity");
        using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var output = new MemoryStream(); using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var buffer = new byte[64 * 1024]; int read;
        // CancelAfter is re-armed on each iteration, so 30 seconds bounds every single read rather
        // than the whole body.
        do { timeout.CancelAfter(TimeSpan.FromSeconds(30)); read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), timeout.Token).ConfigureAwait(false);
            // Checked before writing, so the buffer never exceeds the cap. With a maximum of 100,
            // 90 bytes held and 20 more read, the call throws.
            if (output.Length + read > maximum) throw new InvalidDataException("Remote receipt exceeds capacity");
            output.Write(buffer, 0, read);
        } while (read != 0);
        return output.ToArray();
    }
}
