/*
 * Schedules a fixed set of named background maintenance jobs, and declares the serialized plans,
 * journals and reviews used by content withdrawal, repair, livery handoff and mod version changes.
 * MaintenanceCoordinator holds the jobs. RequestRun and RequestNetworkRecovery raise a job's
 * Revision and pull its NextDue forward. TickAsync and TickJobAsync run the jobs that are due, in
 * array order, behind a non-blocking gate, and Observe reports each job's evidence with its
 * remaining waits. Every schedule field is read and written under scheduleGate, while the job's
 * own Run executes outside that lock. LiveryHandoffSafety reads pinned handoff receipts from a
 * state root and refuses to go on while one is unfinished or has already transferred ownership.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using GALREDOR.Protocol;
using Microsoft.Data.Sqlite;

namespace GALREDOR.Infrastructure;

/// <summary>Sanitized evidence for one background maintenance attempt and waiting period.</summary>
public sealed class MaintenanceJobEvidence
{
  /// <summary>
  /// The coordinator writes "Running", "Succeeded", "Deferred", "Failed", or "Unknown" after
  /// cancellation; Observe overwrites this from the job's live state.
  /// </summary>
  public string State { get; set; } = "Unknown";
  /// <summary>
  /// Unix seconds from UtcNow; cleared and reset at the start of each attempt, together with
  /// CompletedUtc and ElapsedMilliseconds.
  /// </summary>
  public long? StartedUtc { get; set; }
  public long? CompletedUtc { get; set; }
  /// <summary>
  /// Measured on the coordinator's monotonic clock; while Running, Observe fills it with the live
  /// duration.
  /// </summary>
  public double? ElapsedMilliseconds { get; set; }
  /// <summary>
  /// Seconds until NextDue, clamped at zero, so 0 means the job is due now.
  /// </summary>
  public double RetrySeconds { get; set; }
  /// <summary>
  /// Seconds until the server-imposed earliest retry, clamped at zero.
  /// </summary>
  public double ServerRetrySeconds { get; set; }
  /// <summary>
  /// "None" after success, "Cancelled" after cancellation, otherwise the captured cause;
  /// RequestNetworkRecovery acts only on Dns, Connection, Timeout or OnlineProofUnavailable.
  /// </summary>
  public string FailureCause { get; set; } = "None";
  /// <summary>
  /// A fresh GUID in "N" format (32 hex digits) for each attempt.
  /// </summary>
  public string AttemptId { get; set; } = "";
  public long RequestedRevision { get; set; }
  public long CompletedRevision { get; set; }
  /// <summary>
  /// True only when event-driven mode is on and the job has succeeded at its current revision.
  /// </summary>
  public bool WaitingForPush { get; set; }
  /// <summary>
  /// Set when RequestNetworkRecovery accepts a failed job.
  /// </summary>
  public long? RecoveryRequestedUtc { get; set; }
}

/// <summary>Runs network/state work serially with per-job jitter and bounded jittered exponential backoff.</summary>
public sealed class MaintenanceCoordinator
{
  /// <summary>
  /// Count of one allows a single tick at a time; overlapping ticks return at once instead of
  /// waiting.
  /// </summary>
  private readonly SemaphoreSlim gate = new(1, 1);
  /// <summary>
  /// Guards every job field touched by ticks, requests and Observe; it is never held across an
  /// await.
  /// </summary>
  private readonly object scheduleGate = new();
  /// <summary>
  /// Returns monotonic elapsed time; every due time on a job is a TimeSpan on this clock, never
  /// wall time.
  /// </summary>
  private readonly Func<TimeSpan> clock;
  /// <summary>
  /// Expected in [0,1]; each use clamps it, so out-of-range values cannot shorten or inflate a
  /// delay beyond the intended bounds.
  /// </summary>
  private readonly Func<double> jitter;
  private readonly MaintenanceJob[] jobs;

  /// <summary>
  /// Duplicate job names throw ArgumentException. The array is cloned, so later changes to the
  /// caller's array do not alter order, but the job objects themselves are shared.
  /// </summary>
  public MaintenanceCoordinator(MaintenanceJob[] jobs, Func<TimeSpan>? clock = null, Func<double>? jitter = null)
  {
    var watch = Stopwatch.StartNew();
    var random = new Random(Guid.NewGuid().GetHashCode());
    this.clock = clock ?? (() => watch.Elapsed);
    this.jitter = jitter ?? random.NextDouble;
    this.jobs = (MaintenanceJob[])jobs.Clone();
    var names = new HashSet<string>(StringComparer.Ordinal);
    foreach (var j in jobs)
    {
      if (!names.Add(j.Name))
        throw new ArgumentException("Duplicate maintenance job");
      // Jobs without StopOnFailure get a first due time spread over 0–30 s; for example, jitter
      // 0.5 gives 15 s. StopOnFailure jobs keep the NextDue they were built with.
      if (!j.StopOnFailure)
        j.NextDue = TimeSpan.FromSeconds(30 * Math.Max(0, Math.Min(1, this.jitter())));
    }
  }

  /// <summary>
  /// Invoked outside the lock with the job name and exception after each handled failure, not after
  /// cancellation.
  /// </summary>
  public Action<string, Exception>? Failed { get; set; }
  /// <summary>
  /// When it returns true, jobs already current are skipped rather than rerun on their interval,
  /// and Observe reports WaitingForPush.
  /// </summary>
  public Func<bool>? EventDriven { get; set; }

  /// <summary>True once every job has succeeded since its most recent request.</summary>
  public bool CompletedPass
  {
    // False while any job is Deferred, Failed, Running, or has a request newer than its last
    // success; an empty job array yields true.
    get
    {
      lock (scheduleGate)
        return Array.TrueForAll(jobs, j => j.State == "Succeeded" && j.CompletedRevision == j.Revision);
    }
  }

  /// <summary>
  /// A null name requests every job; an unknown name changes nothing. NotBefore is zero after a
  /// success, so the job becomes due now, but after a failure it holds the backoff end, so a
  /// request cannot skip the backoff.
  /// </summary>
  public void RequestRun(string? name = null)
  {
    lock (scheduleGate)
      foreach (var j in jobs)
        if (name is null || j.Name == name)
        {
          j.Revision++;
          j.NextDue = j.NotBefore;
        }
  }

  /// <summary>
  /// Considers all jobs in order; see TickCoreAsync for when a pass stops early.
  /// </summary>
  public Task TickAsync(CancellationToken ct) => TickCoreAsync(ct, null);

  /// <summary>
  /// Returns null for an unknown name. The snapshot is built by round-tripping the evidence through
  /// Wire encoding, then live fields are applied over it.
  /// </summary>
  public MaintenanceJobEvidence? Observe(string name)
  {
    lock (scheduleGate)
    {
      var job = Array.Find(jobs, j => j.Name == name);
      if (job is null)
        return null;
      var snapshot = Wire.Decode<MaintenanceJobEvidence>(Wire.Encode(job.Evidence));
      snapshot.State = job.State;
      snapshot.RequestedRevision = job.Revision;
      snapshot.CompletedRevision = job.CompletedRevision;
      // For example, NextDue 120 s and clock 90 s give 30 s.
      snapshot.RetrySeconds = Math.Max(0, (job.NextDue - clock()).TotalSeconds);
      snapshot.ServerRetrySeconds = Math.Max(0, (job.ServerNotBefore - clock()).TotalSeconds);
      snapshot.WaitingForPush = (EventDriven?.Invoke() ?? false) && job.State == "Succeeded"
        && job.CompletedRevision == job.Revision;
      // Outside Running, the elapsed time is the one FinishEvidence stored.
      if (job.State == "Running")
        snapshot.ElapsedMilliseconds = Math.Max(0, (clock() - job.StartedAt).TotalMilliseconds);
      return snapshot;
    }
  }

  /// <summary>Permits one interrupted failed current-revision job to retry after fresh connectivity evidence.</summary>
  public void RequestNetworkRecovery(string name)
  {
    lock (scheduleGate)
    {
      var job = Array.Find(jobs, item => item.Name == name);
      // Only failed jobs qualify; a null job from an unknown name also returns here.
      if (job?.State != "Failed")
        return;
      var cause = job.Evidence.FailureCause;
      if (cause is not ("Dns" or "Connection" or "Timeout" or "OnlineProofUnavailable"))
        return;
      // The new revision keeps CompletedPass false until this job succeeds again.
      job.Revision++;
      // Clears the exponential backoff but still honours a server retry time: with ServerNotBefore
      // at 200 s and clock at 150 s, the job is due at 200 s. Setting NotBefore too keeps a later
      // RequestRun from scheduling it earlier.
      job.NotBefore = job.NextDue = job.ServerNotBefore > clock() ? job.ServerNotBefore : clock();
      job.Evidence.RecoveryRequestedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
  }

  /// <summary>Runs one named job if due without advancing unrelated jobs (used after explicit boot peer proof).</summary>
  public Task TickJobAsync(string name, CancellationToken ct)
  {
    // Unknown names throw before the gate; known names may still be skipped if another tick holds
    // the gate.
    if (!Array.Exists(jobs, job => job.Name == name))
      throw new ArgumentException("Unknown maintenance job", nameof(name));
    return TickCoreAsync(ct, name);
  }

  /// <summary>
  /// Walks jobs in array order, optionally limited to one name. A job is marked Running and its
  /// revision captured under the lock, then Run executes unlocked, and the outcome is recorded
  /// under the lock again.
  /// </summary>
  private async Task TickCoreAsync(CancellationToken ct, string? name)
  {
    // A zero timeout makes this return false at once when the gate is held; a cancelled token
    // throws instead.
    if (!await gate.WaitAsync(0, ct))
      // Another run is active; skip this tick rather than queue unbounded work
      return;
    try
    {
      foreach (var job in jobs)
      {
        if (name is not null && job.Name != name)
          continue;
        ct.ThrowIfCancellationRequested();
        long revision;
        lock (scheduleGate)
        {
          if (EventDriven?.Invoke() ?? false)
          {
            // In event-driven mode a job current at its revision is not rerun on its interval;
            // only a new request makes it eligible.
            if (job.State == "Succeeded" && job.CompletedRevision == job.Revision)
              continue;
          }
          if (clock() < job.NextDue)
          {
            // A not-yet-due StopOnFailure job that has not succeeded ends the whole pass, so later
            // jobs wait behind it.
            if (job.StopOnFailure && job.State != "Succeeded")
              break;
            continue;
          }
          // Captured before Run so a request arriving during the run stays visible afterwards.
          revision = job.Revision;
          job.State = "Running";
          job.StartedAt = clock();
          job.Evidence.AttemptId = Guid.NewGuid().ToString("N");
          job.Evidence.StartedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
          job.Evidence.CompletedUtc = null;
          job.Evidence.ElapsedMilliseconds = null;
        }
        try
        {
          // False means not ready: the job becomes Deferred, keeps its old CompletedRevision, and
          // the pass ends after scheduling.
          bool ready = await job.Run(ct);
          // Cancellation observed just after Run returns is handled like cancellation during Run,
          // by the catch below.
          ct.ThrowIfCancellationRequested();
          lock (scheduleGate)
          {
            // Success resets the failure count, backoff floor and server delay, so the next
            // failure starts again at 30 s.
            job.Failures = 0;
            job.NotBefore = TimeSpan.Zero;
            job.State = ready ? "Succeeded" : "Deferred";
            job.ServerNotBefore = TimeSpan.Zero;
            job.Evidence.FailureCause = "None";
            FinishEvidence(job);
            // Revision is observed before work. A newer request must survive this older success.
            if (ready)
              job.CompletedRevision = revision;
            // With no newer request, the next run is interval plus up to 10 % jitter; Interval 600
            // s and jitter 0.5 give 630 s. A newer request makes the job due immediately.
            job.NextDue = revision == job.Revision ? Add(clock(), WithJitter(job.Interval)) : clock();
          }
          if (!ready)
            return;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
          lock (scheduleGate)
          {
            // NextDue is left unchanged, so the job is due again on the schedule it had.
            job.State = "Unknown";
            job.Evidence.FailureCause = "Cancelled";
            FinishEvidence(job);
          }
          // The gate is still released by the finally block.
          throw;
        }
        catch (Exception error) when (error is IOException or HttpRequestException or UnauthorizedAccessException or OperationCanceledException
          or RemoteTimeoutException or CryptographicException or JsonException or FormatException
          or ArgumentException or InvalidOperationException or Win32Exception or SqliteException)
        {
          lock (scheduleGate)
          {
            // Cap the exponent, but a repeated long server delay may extend the interval.
            var delay = WithJitter(TimeSpan.FromSeconds(Math.Min(900, 30 * Math.Pow(2, Math.Min(job.Failures++, 5)))));
            // Only these three exception types carry a server retry time; others give zero, which
            // makes ServerNotBefore equal to now.
            TimeSpan retryAfter = error is RemoteRequestException remote ? remote.RetryAfter
              : error is ServerApiException server ? server.RetryAfter
              : error is AuthorizationUnavailableException authUnavailable ? authUnavailable.RetryAfter : TimeSpan.Zero;
            job.ServerNotBefore = Add(clock(), retryAfter);
            job.Evidence.FailureCause = FailureContext.Capture(error).Cause.ToString();
            // An unclassified HttpRequestException is counted as a connection failure, which makes
            // it eligible for RequestNetworkRecovery.
            if (job.Evidence.FailureCause == "Unknown" && error is HttpRequestException)
              job.Evidence.FailureCause = "Connection";
            FinishEvidence(job);
            // The longer of backoff and server retry wins; for example, a 60 s backoff against a
            // 300 s server delay waits 300 s.
            if (error is RemoteRequestException remoteWait && remoteWait.RetryAfter > delay)
              delay = remoteWait.RetryAfter;
            if (error is ServerApiException serverWait && serverWait.RetryAfter > delay)
              delay = serverWait.RetryAfter;
            if (error is AuthorizationUnavailableException authWait && authWait.RetryAfter > delay)
              delay = authWait.RetryAfter;
            // Setting NotBefore as well keeps RequestRun from pulling the retry forward.
            job.NotBefore = job.NextDue = Add(clock(), delay);
            job.State = "Failed";
          }
          // Called after the lock is released, so a handler may call Observe or RequestRun.
          Failed?.Invoke(job.Name, error);
          // Other jobs carry on with the pass after a failure; a StopOnFailure job ends it.
          if (job.StopOnFailure)
            return;
        }
      }
    }
    finally
    {
      gate.Release();
    }
  }

  /// <summary>
  /// Shared by the success, cancellation and failure paths; StartedAt must already be set for the
  /// attempt.
  /// </summary>
  private void FinishEvidence(MaintenanceJob job)
  {
    job.Evidence.CompletedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // Store the monotonic stopwatch span, not wall-clock time, so local clock changes cannot corrupt it.
    job.Evidence.ElapsedMilliseconds = Math.Max(0, (clock() - job.StartedAt).TotalMilliseconds);
  }

  // Up to 10 percent extra jitter spreads devices behind shared NAT after equal failures.
  private TimeSpan WithJitter(TimeSpan interval) => TimeSpan.FromTicks(
    interval.Ticks + (long)(interval.Ticks * .1 * Math.Max(0, Math.Min(1, jitter()))));
  /// <summary>
  /// Saturating addition: a sum that would pass TimeSpan.MaxValue becomes MaxValue instead of
  /// overflowing.
  /// </summary>
  private static TimeSpan Add(TimeSpan time, TimeSpan delay) => TimeSpan.FromTicks(
    time.Ticks > TimeSpan.MaxValue.Ticks - delay.Ticks ? TimeSpan.MaxValue.Ticks : time.Ticks + delay.Ticks);
}

/// <summary>Thread-bound admission for content execution within one state root and target set.</summary>
internal sealed class ContentExecutionPermit : IDisposable
{
  private readonly string stateRoot;
  private readonly HashSet<string> targets;
  /// <summary>
  /// Captured by the field initializer on the constructing thread; Require and Acquire reject every
  /// other thread.
  /// </summary>
  private readonly int thread = Thread.CurrentThread.ManagedThreadId;
  private bool disposed;

  /// <summary>
  /// The Hash result is discarded; any exception it throws for the operation prevents construction.
  /// Targets are stored as given and compared ignoring case.
  /// </summary>
  internal ContentExecutionPermit(string stateRoot, string operation, IEnumerable<string> targets)
  {
    AdministrationRules.Hash(operation);
    Operation = operation;
    this.stateRoot = stateRoot;
    this.targets = new(targets, StringComparer.OrdinalIgnoreCase);
  }

  internal string Operation { get; }

  /// <summary>
  /// Throws IOException after disposal, on another thread, when the normalized state differs from
  /// the stored root, or when the normalized target is not in the set. The stored root and targets
  /// must therefore already be in normalized form.
  /// </summary>
  internal void Require(string state, string target)
  {
    if (disposed || thread != Thread.CurrentThread.ManagedThreadId
      || !stateRoot.Equals(ModOverlayTransactions.NormalizeRoot(state), StringComparison.OrdinalIgnoreCase)
      || !targets.Contains(ModOverlayTransactions.NormalizeRoot(target)))
      throw new IOException("Invalid content execution scope");
  }

  /// <summary>
  /// Validity is checked only here; the returned handle does nothing on disposal and is unaffected
  /// by a later Dispose of the permit.
  /// </summary>
  internal IDisposable Acquire()
  {
    if (disposed || thread != Thread.CurrentThread.ManagedThreadId)
      throw new IOException("Expired content execution scope");
    return new Borrowed();
  }

  /// <summary>
  /// Later calls to Require and Acquire fail; handles already returned are not tracked.
  /// </summary>
  public void Dispose() => disposed = true;
  private sealed class Borrowed : IDisposable { public void Dispose() { } }
}

public sealed class ContentFinalizationPlan
{
  public int Schema { get; set; } = 1;
  public string Operation { get; set; } = "";
  public string ReviewHash { get; set; } = "";
  public string DatabasePath { get; set; } = "";
  public string DatabaseIdentity { get; set; } = "";

  public List<WithdrawalRegistryTarget> RegistryTargets { get; set; } = [];
  public SynchronizationState QueueBefore { get; set; } = new();
  public ModRetirementJournal ModRetirement { get; set; } = new();
  public List<ContentReviewTarget> Directories { get; set; } = [];
  public List<FileEvidence> Files { get; set; } = [];
  public List<FileEvidence> Records { get; set; } = [];
  public List<string> ProtectedPaths { get; set; } = [];
}

public sealed class ContentReviewTarget
{
  public string Path { get; set; } = "";
  public string Identity { get; set; } = "";
}

/// <summary>Complete signed ownership and installed ledger binding for one livery withdrawal.</summary>
public sealed class LiveryWithdrawalBinding
{
  public PendingLivery Item { get; set; } = new();
  public PackageEvidence Ownership { get; set; } = new();
  public PackageEvidence Staging { get; set; } = new();
}

public sealed class ContentWithdrawalPlan
{
  public int Schema { get; set; } = 1;
  public string Purpose { get; set; } = "";
  public string StateIdentity { get; set; } = "";
  public List<string> RequestedTargets { get; set; } = [];
  public List<ContentReviewTarget> RequiredTargets { get; set; } = [];
  public ModWithdrawalPlan Mods { get; set; } = new();
  public List<ModWithdrawalJournal> PreviousWithdrawals { get; set; } = [];
  public List<ModVersionChangeJournal> Versions { get; set; } = [];

  // Liveries have no mod group/switch identity and can be arbitrary package roots.
  public List<LiveryWithdrawalBinding> Liveries { get; set; } = [];
  public Dictionary<string, PublicKey> LiveryKeys { get; set; } = [];
  /// <summary>
  /// Omitted from JSON when null.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  public ContentPreparationReview? Preparations { get; set; }
}

/// <summary>Complete one-transaction preview and fresh execution authorization.</summary>
public sealed class ContentWithdrawalReview
{
  public int Schema { get; set; } = 1;
  public string Operation { get; set; } = "";
  public string Phase { get; set; } = "Reviewed";
  public ContentWithdrawalPlan Plan { get; set; } = new();
}

/// <summary>Authority to activate exactly one installed target atomically.</summary>
public sealed class ModGroupBinding
{
  public string PackageId { get; set; } = "";
  public string TargetRoot { get; set; } = "";
  public string TargetIdentity { get; set; } = "";
  public string WorkRoot { get; set; } = "";
  public string Operation { get; set; } = "";
}

/// <summary>Archive/data is entirely staged and revalidated before ActivationCompleted is committed.</summary>
public sealed class ModGroupJournal
{
  public int Schema { get; set; } = 1;
  public string GroupId { get; set; } = "";
  public string Phase { get; set; } = "Activating";
  public SignedDocument Snapshot { get; set; } = new();
  public Dictionary<string, PublicKey> Keys { get; set; } = [];
  public List<ModGroupBinding> Packages { get; set; } = [];
  public bool ActivationCompleted { get; set; }
  public bool DeactivationCompleted { get; set; }
}

public sealed class LiveryHandoffJournal
{
  public int Schema { get; set; } = 1;
  public string Operation { get; set; } = "";
  public string Phase { get; set; } = "Preparing";
  public LegacyLiveryHandoff Before { get; set; } = new();
  public ModGroupJournal Group { get; set; } = new();
  public List<ModOverlayJournal> Overlays { get; set; } = [];
  public ModSyncState Queue { get; set; } = new();
  public List<FileEvidence> Archives { get; set; } = [];
  public bool MetadataPrepared { get; set; }
}

internal static class LiveryHandoffSafety
{
  /// <summary>
  /// A missing root passes. Every receipt must pass header checks and match the current root
  /// identity, and any receipt not Completed or RolledBack throws unless its operation equals
  /// allowed; with allowed null, every unfinished receipt throws.
  /// </summary>
  internal static void RequireStable(string root, string? allowed = null)
  {
    if (!Directory.Exists(root))
      return;
    using var pins = new OverlayPins();
    foreach (var file in Directory.EnumerateFiles(root, "*.contenthandoff"))
    {
      // Pin the spelling used by the exclusive move. Opening the original audit name
      // later could resolve an attacker-created symlink and hide the handoff.
      var record = ReadOnlyFilePin.ReadOwned<LiveryHandoffJournal>(root, Path.GetFileName(file), pins)
        ?? throw new IOException("Missing livery handoff receipt");
      // The operation in the receipt must equal its file name without the extension.
      ValidateHeader(record, Path.GetFileNameWithoutExtension(file));
      // A fresh pin per receipt compares the live root identity with the one frozen in the
      // receipt.
      using (var pinned = new DirectoryPin(root, false, false))
        if (pinned.Identity != record.Before.StateIdentity)
          throw new IOException("Handoff state root was replaced");
      if (record.Phase != "Completed" && record.Phase != "RolledBack" && record.Operation != allowed)
        throw new IOException("Legacy livery ownership handoff requires recovery first");
    }
  }

  /// <summary>
  /// A missing root passes. Only Completed receipts block here; unfinished or rolled-back ones are
  /// ignored.
  /// </summary>
  internal static void RequireLegacy(string root, string? target = null)
  {
    if (!Directory.Exists(root))
      return;
    using var pins = new OverlayPins();
    foreach (var file in Directory.EnumerateFiles(root, "*.contenthandoff"))
    {
      var record = ReadOnlyFilePin.ReadOwned<LiveryHandoffJournal>(root, Path.GetFileName(file), pins)
        ?? throw new IOException("Missing livery handoff receipt");
      ValidateHeader(record, Path.GetFileNameWithoutExtension(file));
      // Without a target, any completed handoff blocks legacy ownership.
      if (record.Phase == "Completed"
        && (target is null || record.Before.Liveries.Any(
          l => ModOverlayTransactions.NormalizeRoot(l.Item.TargetRoot).Replace('\\', '/')
            .Equals(target.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))))
        throw new IOException("Legacy ownership was transferred to shared content management");
    }
  }
  /// <summary>
  /// Requires schema 1, a known phase, and MetadataPrepared consistent with the phase: false while
  /// Preparing, true in Prepared and Completed, either way while rolling back.
  /// </summary>
  internal static void ValidateHeader(LiveryHandoffJournal record, string operation)
  {
    AdministrationRules.Hash(operation);
    if (record.Schema != 1 || record.Operation != operation || record.Before is null || record.Before.Liveries is null
      || string.IsNullOrEmpty(record.Before.StateIdentity)
      || !((ReadOnlySpan<string>)["Preparing", "Prepared", "RollingBack", "RolledBack", "Completed"]).Contains(record.Phase)
      || (record.MetadataPrepared && record.Phase == "Preparing")
      || (record.Phase == "Prepared" && !record.MetadataPrepared) || (record.Phase == "Completed" && !record.MetadataPrepared))
      throw new IOException("Invalid livery handoff receipt");
  }
}
/// <summary>The exact prior ownership bytes and provenance, recorded before any change.</summary>
public sealed class LegacyLiveryHandoff
{
  /// <summary>Inode-bearing state-root identity frozen before prior evidence is read.</summary>
  public string StateIdentity { get; set; } = "";
  /// <summary>
  /// Holds the prior ownership document as recorded before any change.
  /// </summary>
  public SignedDocument Snapshot { get; set; } = new();
  public List<ContentReviewTarget> Targets { get; set; } = [];
  public SynchronizationState Queue { get; set; } = new();
  public List<LiveryWithdrawalBinding> Liveries { get; set; } = [];
}

public sealed class ContentQueueReview
{
  public string Name { get; set; } = "";
  public ModSyncState Queue { get; set; } = new();
}

public sealed class ContentStageReview
{
  /// <summary>Exact installed target, archive identities, and activation operation.</summary>
  public ModGroupBinding Binding { get; set; } = new();
  /// <summary>Retained bytes whose manifest identity is independently verifiable.</summary>
  public PackageEvidence Evidence { get; set; } = new();
}

public sealed class ContentPreparationReview
{
  public List<ContentQueueReview> Queues { get; set; } = [];
  public List<ContentStageReview> Stages { get; set; } = [];
}

/// <summary>Content selected for repair and exactly how its complete identity was established.</summary>
internal sealed class MissingContentPackage
{
  public string GroupId { get; set; } = "";
  public ModGroupBinding Binding { get; set; } = new();
  public ContentManifest Manifest { get; set; } = new();
  public bool RootMissing { get; set; }
  public List<int> Missing { get; set; } = [];
  public string RecreatedRootIdentity { get; set; } = "";
}

/// <summary>One repaired file swapped atomically under pinned parent directories.</summary>
internal sealed class ContentRepairFile
{
  public int Index { get; set; }
  public string Temporary { get; set; } = "";
  public FileEvidence? Replacement { get; set; }
}

/// <summary>Durable whole-group repair transaction.</summary>
internal sealed class ContentRepairJournal
{
  public int Schema { get; set; } = 1;
  public string Phase { get; set; } = "Prepared";
  /// <summary>
  /// Whole-group repair: the package selected for repair, its prior overlay state and staging
  /// evidence.
  /// </summary>
  public MissingContentPackage Package { get; set; } = new();
  public ModOverlayJournal Before { get; set; } = new();
  public PackageEvidence StageBefore { get; set; } = new();
  public string TargetIdentity { get; set; } = "";
  /// <summary>
  /// One entry per repaired file, swapped in atomically.
  /// </summary>
  public List<ContentRepairFile> Files { get; set; } = [];
}
/// <summary>One exact admissible replay state for the old or new half of a mod version change.</summary>
public sealed class ModRetainedReplay
{
  public ModOverlayJournal Overlay { get; set; } = new();
}

/// <summary>Directory bound strongly enough to replay even when every affected file is missing.</summary>
public sealed class ModRetirementDirectory
{
  public string Path { get; set; } = "";
  public string Identity { get; set; } = "";
  public bool Staging { get; set; }
}

/// <summary>Retained identities selected before a whole-install retirement.</summary>
public sealed class ModRetirementJournal
{
  public int Schema { get; set; } = 1;
  public string Operation { get; set; } = "";
  public string Phase { get; set; } = "Prepared";
  public string StateIdentity { get; set; } = "";
  public List<string> Groups { get; set; } = [];
  public List<string> Switches { get; set; } = [];
  public List<string> StandaloneOperations { get; set; } = [];
  public List<string> WithdrawalOperations { get; set; } = [];
  public List<ModRetirementDirectory> Directories { get; set; } = [];
  public List<FileEvidence> Files { get; set; } = [];
  public List<FileEvidence> Records { get; set; } = [];
  public List<FileEvidence> RetainedRecords { get; set; } = [];
  /// <summary>Signed affected-target ownership/public key authenticating retained change replays.</summary>
  public SignedDocument? Snapshot { get; set; }
  public Dictionary<string, PublicKey> Keys { get; set; } = [];
  public List<string> ProtectedPaths { get; set; } = [];
  public List<string> Targets { get; set; } = [];
}

/// <summary>Result of bounded retained-staging cleanup.</summary>
public sealed class StagingRetentionResult
{
  public int RemovedFiles { get; set; }
  public long RemovedBytes { get; set; }
  public string Deferred { get; set; } = "";
}

/// <summary>Authority for activating one standalone overlay atomically.</summary>
public sealed class ModStandaloneBinding
{
  public ModOverlayJournal Overlay { get; set; } = new();
  public string WorkRoot { get; set; } = "";
  /// <summary>Inode-bearing identity of the exact directory targeted by the overlay.</summary>
  public string TargetIdentity { get; set; } = "";
}

public sealed class ModBaselineReference
{
  public string PackageId { get; set; } = "";
  public string Hash { get; set; } = "";
}

/// <summary>Private futures are committed before current targets change and are cleared before rollback completes.</summary>
public sealed class ModVersionChangeJournal
{
  public int Schema { get; set; } = 1;
  public string SwitchId { get; set; } = "";
  public string Phase { get; set; } = "Prepared";
  public ModGroupJournal Previous { get; set; } = new();
  public ModGroupJournal Candidate { get; set; } = new();
  /// <summary>
  /// Omitted from JSON when null; ReplayEntries gives readers an empty list in that case.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  public List<ModRetainedReplay>? Replays { get; set; }
  /// <summary>
  /// Never null, so callers can enumerate without checking.
  /// </summary>
  internal IReadOnlyList<ModRetainedReplay> ReplayEntries => Replays ?? [];
  /// <summary>
  /// Package identifiers paired with hashes; the pairing is all this code defines.
  /// </summary>
  public List<ModBaselineReference> Baselines { get; set; } = [];
}

/// <summary>One signed activation/runtime/content opening for an operation-owned restore scope.</summary>
public sealed class ModWithdrawalPlan
{
  public string Purpose { get; set; } = "";
  public List<string> RequestedTargets { get; set; } = [];
  /// <summary>Owned switch-parent, new-parent, and disjoint standalone target identities.</summary>
  public List<string> RequiredTargets { get; set; } = [];
  public List<ModGroupJournal> Groups { get; set; } = [];
  public List<ModStandaloneBinding> Standalone { get; set; } = [];
}
