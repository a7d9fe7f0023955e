using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Device sign-in and authorization against the server. The device key ("identity.dat") proves the
/// device; the server's signed lease in the session ("session.dat") carries membership and features.
/// A lease is usable offline until OfflineUntil and confirmed online until OnlineUntil.
/// </summary>
public sealed class DeviceClient : IDisposable
{
    private const string IdentityFile = "identity.dat", SessionFile = "session.dat";
    private sealed class DeviceIdentity { public string Xml { get; set; } = ""; }
    /// <summary>A session together with its verified lease, swapped as one reference.</summary>
    private sealed record Checked(DeviceSession Session, DeviceLease? Lease);

    private readonly IPrivateState store;
    private readonly OPSConfiguration config;
    private readonly string issuer;
    private readonly HttpClient http;
    private readonly ServerApi api;
    private readonly SemaphoreSlim renewal = new(1, 1);
    private readonly object gate = new();
    private Checked current;
    private RSA? key;
    private string fingerprint = "";
    private AuthorizationEvidence evidence = new();
    private AuthenticationClock? clock;
    private int failures;

    public DeviceClient(IPrivateState store, OPSConfiguration config, HttpMessageHandler? handler = null)
    {
        config.Validate();
        this.store = store; this.config = config;
        // Leases name the origin without a trailing slash as their issuer.
        issuer = config.BackendOrigin.TrimEnd('/');
        // Redirects are disabled so proofs and bearers only reach the configured origin.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = Wire.SmallDocumentBytes };
        api = new ServerApi(config, OnlineBearerAsync, handler, RefreshOnlineAuthorizationAsync);
        current = Check(store.Read<DeviceSession>(SessionFile) ?? new DeviceSession());
    }

    public bool HasDevice => current.Session.DeviceId != "";
    private string DeviceId => current.Session.DeviceId;
    public bool LastRenewalSucceeded { get; private set; }
    public long RenewalRevision { get; private set; }
    /// <summary>An unlocked session whose offline window has passed reads as GraceExpired.</summary>
    public string LockReason
    {
        get
        {
            var state = current;
            return !state.Session.Locked && state.Lease is not null && !Valid(state.Session, state.Lease, DateTimeOffset.UtcNow, false)
                ? "GraceExpired" : state.Session.LockReason;
        }
    }
    /// <summary>The device key fingerprint the user compares in the browser; the key is made on first use.</summary>
    public string Fingerprint { get { Key(true); return fingerprint; } }

    /// <summary>
    /// The authorized lease within its offline window. Without allowCache the session is read again
    /// from the store first, so a sign-out or lock written meanwhile is seen.
    /// </summary>
    public DeviceLease? CurrentLease(DateTimeOffset now, bool allowCache = true)
    {
        var state = allowCache ? current : Reload();
        return !state.Session.Locked && state.Lease is { Authorized: true } lease && Valid(state.Session, lease, now, false) ? lease : null;
    }
    /// <summary>The current lease only while it is confirmed online.</summary>
    public DeviceLease? ConfirmedAccess(DateTimeOffset now)
    {
        var state = current;
        var lease = CurrentLease(now);
        return lease is not null && Valid(state.Session, lease, now, true) ? lease : null;
    }
    /// <summary>
    /// The lease that identifies this device for status and diagnostics; unlike CurrentLease it does
    /// not need an authorized membership, only a lease bound to this device within its offline window.
    /// </summary>
    public DeviceLease? ReportingLease(DateTimeOffset now, bool allowCache = true)
    {
        var state = allowCache ? current : Reload();
        if (state.Lease is not { } lease || state.Session.LockReason is "SignedOut" or "InvalidProof") return null;
        return Valid(state.Session, lease, now, false) ? lease : null;
    }
    public bool HasFeature(string feature, DateTimeOffset now) => Features.Allows(CurrentLease(now)!, feature);

    /// <summary>
    /// Owner of diagnostics for the device the stored lease was granted to, whether or not that lease
    /// is still valid; empty without a lease bound to this key.
    /// </summary>
    public string ApprovedDiagnosticOwner
    {
        get
        {
            var state = current;
            if (state.Lease is not { } lease || lease.Issuer != issuer || lease.DeviceId != state.Session.DeviceId
                || Key(false) is null || lease.DeviceFingerprint != fingerprint) return "";
            return Wire.Hash(Encoding.UTF8.GetBytes(lease.Issuer + "\n" + lease.Subject + "\n" + lease.DeviceId));
        }
    }

    public AuthenticationClock? AuthenticationClock
    { get { lock (gate) return clock is null ? null : Wire.Decode<AuthenticationClock>(Wire.Encode(clock)); } }

    /// <summary>A copy of the last authorization attempt together with the present lease validity.</summary>
    public AuthorizationEvidence AuthorizationDiagnostics
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            AuthorizationEvidence copy;
            lock (gate) copy = Wire.Decode<AuthorizationEvidence>(Wire.Encode(evidence))!;
            copy.ObservedUtc = now.ToUnixTimeSeconds(); copy.Revision = RenewalRevision;
            copy.OnlineValid = ConfirmedAccess(now) is not null; copy.OfflineValid = CurrentLease(now) is not null;
            copy.LastRenewalSucceeded = LastRenewalSucceeded;
            return copy;
        }
    }
    public Exception AuthorizationUnavailable() => new AuthorizationUnavailableException(AuthorizationDiagnostics);

    public async Task<string> OnlineBearerAsync(CancellationToken ct)
    {
        if (ConfirmedAccess(DateTimeOffset.UtcNow) is null) await RenewAsync(ct).ConfigureAwait(false);
        return ConfirmedAccess(DateTimeOffset.UtcNow) is null ? throw AuthorizationUnavailable() : Bearer();
    }
    public async Task RefreshOnlineAuthorizationAsync(CancellationToken ct)
    {
        await RenewAsync(ct, force: true).ConfigureAwait(false);
        if (!LastRenewalSucceeded || ConfirmedAccess(DateTimeOffset.UtcNow) is null) throw AuthorizationUnavailable();
    }
    public async Task<string> ReportingBearerAsync(CancellationToken ct)
    {
        if (!ReportingOnline()) await RenewAsync(ct).ConfigureAwait(false);
        return ReportingOnline() ? Bearer() : throw AuthorizationUnavailable();
    }
    public async Task RefreshReportingAuthorizationAsync(CancellationToken ct)
    {
        await RenewAsync(ct, force: true).ConfigureAwait(false);
        if (!LastRenewalSucceeded || !ReportingOnline()) throw AuthorizationUnavailable();
    }
    private bool ReportingOnline()
    {
        var state = current; var now = DateTimeOffset.UtcNow;
        return ReportingLease(now) is { } lease && Valid(state.Session, lease, now, true);
    }
    /// <summary>The bearer is the signed lease itself, which the server checks against its own key.</summary>
    private string Bearer() => current.Session.Lease is { } lease ? Convert.ToBase64String(Wire.Encode(lease)) : throw AuthorizationUnavailable();

    /// <summary>Starts a browser sign-in for this device key.</summary>
    public async Task<DeviceChallenge> BeginAsync(CancellationToken ct)
    {
        var challenge = await PostAsync<DeviceChallenge>("/api/devices/begin", new BeginDevice { Key = PublicKey.From(Key(true)!) }, ct).ConfigureAwait(false);
        // A challenge that is already over by the local clock means the PC clock runs ahead.
        if (challenge.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new DeviceClockSkewException();
        return challenge;
    }
    /// <summary>
    /// Polled while the user approves in the browser: false while pending. An approved device is
    /// stored before its first lease is checked, so a lease that cannot be confirmed yet is renewed
    /// later without a new sign-in.
    /// </summary>
    public async Task<bool> CompleteAsync(DeviceChallenge challenge, CancellationToken ct)
    {
        var grant = await PostAsync<DeviceGrant>("/api/devices/complete", Proof("Enroll", "", Fingerprint, challenge), ct).ConfigureAwait(false);
        if (grant.Status == "Pending") return false;
        if (grant.Status is not ("Authorized" or "Revoked")) throw new UnauthorizedAccessException("Device sign-in was not approved");
        if (!Regex.IsMatch(grant.DeviceId ?? "", "\\A[a-f0-9]{64}\\z")) throw new InvalidDataException("Invalid device id");
        Save(new DeviceSession { DeviceId = grant.DeviceId!, Locked = true, LockReason = "SignInRequired" });
        if (grant.Lease is null) return false;
        StoreLease(grant.DeviceId!, grant.Lease);
        Succeeded();
        return true;
    }
    /// <summary>Signs the device out on the server, then forgets the device and its lease locally.</summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        var device = DeviceId;
        if (device != "")
            try { await SendAsync(HttpMethod.Post, Path(device, "logout"), Wire.Encode(await ProveAsync("Logout", device, ct).ConfigureAwait(false)), ct).ConfigureAwait(false); }
            // A device the server no longer knows or accepts is signed out already.
            catch (RemoteRequestException gone) when (gone.Status is 401 or 403 or 404) { }
        Save(new DeviceSession { Locked = true, LockReason = "SignedOut" });
        LastRenewalSucceeded = false;
        lock (gate) evidence = new AuthorizationEvidence { Outcome = "SignedOut" };
    }

    /// <summary>
    /// Renews the lease with a fresh device proof. Transport failures do not throw: they leave
    /// LastRenewalSucceeded false with the evidence and retry time in AuthorizationDiagnostics.
    /// A clock running ahead of the server and a rejected lease are thrown.
    /// </summary>
    public Task RenewAsync(CancellationToken ct) => RenewAsync(ct, force: false);
    private async Task RenewAsync(CancellationToken ct, bool force)
    {
        long revision = RenewalRevision;
        await renewal.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A renewal that succeeded while this call waited serves it too.
            if (!force && RenewalRevision != revision && LastRenewalSucceeded) return;
            await RenewCore(ct).ConfigureAwait(false);
        }
        finally { renewal.Release(); }
    }
    private async Task RenewCore(CancellationToken ct)
    {
        var session = current.Session; var device = session.DeviceId;
        // Signed-out and refused devices need a new sign-in; there is nothing to renew.
        if (device == "" || session.Locked && session.LockReason is "SignedOut" or "InvalidProof")
        {
            LastRenewalSucceeded = false;
            lock (gate) evidence = new AuthorizationEvidence { Outcome = session.Locked ? session.LockReason : "SignInRequired", Phase = "None" };
            return;
        }
        long started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (gate) { evidence.AttemptUtc = started; evidence.CompletedUtc = null; evidence.Phase = "Challenge"; }
        try
        {
            DeviceGrant grant;
            try
            {
                var proof = await ProveAsync("Renew", device, ct).ConfigureAwait(false);
                lock (gate) evidence.Phase = "Proof";
                grant = await PostAsync<DeviceGrant>(Path(device, "renew"), proof, ct).ConfigureAwait(false);
            }
            catch (RemoteRequestException refused) when (refused.Status is 401 or 403)
            {
                // The server no longer accepts this device key; without a lease it is simply forgotten.
                Save(session.Lease is null ? new DeviceSession()
                    : new DeviceSession { Lease = session.Lease, DeviceId = device, LastSeenUtc = session.LastSeenUtc, Locked = true, LockReason = "InvalidProof" });
                Failed("InvalidProof", refused, started);
                return;
            }
            lock (gate) evidence.Phase = "Store";
            if (grant.Status is not ("Authorized" or "Revoked") || grant.Lease is null || grant.DeviceId != device)
                throw new InvalidDataException("Invalid device grant");
            StoreLease(device, grant.Lease);
            Succeeded();
        }
        // A clock running ahead is thrown like other faults, so callers can tell it from lost connectivity.
        catch (Exception error) when (!ct.IsCancellationRequested && error is not DeviceClockSkewException
            && error is HttpRequestException or IOException or TimeoutException or OperationCanceledException or JsonException)
        {
            // Past the offline window the membership counts as unconfirmed until a renewal succeeds.
            var state = current;
            if (!state.Session.Locked && state.Lease is not null && !Valid(state.Session, state.Lease, DateTimeOffset.UtcNow, false))
                Save(new DeviceSession { Lease = state.Session.Lease, DeviceId = device, LastSeenUtc = state.Session.LastSeenUtc, Locked = true, LockReason = "GraceExpired" });
            Failed("Unavailable", error, started);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Failed(error is LeaseValidationException ? "LeaseRejected" : error is DeviceClockSkewException ? "ClockAhead" : "Failed", error, started);
            throw;
        }
    }
    private void Succeeded()
    {
        LastRenewalSucceeded = true; failures = 0; RenewalRevision++;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (gate)
        {
            evidence.Outcome = current.Session.Locked ? current.Session.LockReason : "Authorized";
            evidence.CompletedUtc = now; evidence.RetryUtc = null; evidence.Phase = "None"; evidence.Remote = null; evidence.Failure = null;
        }
    }
    private void Failed(string outcome, Exception error, long started)
    {
        LastRenewalSucceeded = false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Backoff doubles from 10 seconds up to 300; a longer server Retry-After wins.
        var wait = Math.Min(300, 10L << Math.Min(failures++, 5));
        if (error is RemoteRequestException { RetryAfter.TotalSeconds: > 0 } remote) wait = Math.Max(wait, (long)remote.RetryAfter.TotalSeconds);
        lock (gate)
        {
            evidence.Outcome = outcome; evidence.AttemptUtc = started; evidence.CompletedUtc = now; evidence.RetryUtc = now + wait;
            evidence.Remote = RemoteDiagnostics.Find(error); evidence.Failure = FailureContext.Capture(error);
        }
    }

    /// <summary>Rechecks the lease features and renews when the server holds a newer assignment.</summary>
    public async Task RefreshFeaturesAsync(CancellationToken ct)
    {
        if (CurrentLease(DateTimeOffset.UtcNow) is not { } lease) return;
        var assignment = await api.Send<FeatureAssignment>("GET", Path(lease.DeviceId, "features"), null, ct).ConfigureAwait(false);
        // Features count only once they arrive signed in a lease.
        if (assignment.Subject == lease.Subject && assignment.Revision > lease.FeatureRevision) await RenewAsync(ct, force: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows the server's change stream ("data: flags" lines) until it ends, goes quiet for 90
    /// seconds or is cancelled; connected reports when the stream opens and closes.
    /// </summary>
    public async Task ObserveChangesAsync(Func<ClientChanges, Task> changed, Action<bool> connected, CancellationToken ct)
    {
        var device = DeviceId;
        if (device == "") return;
        using var request = new HttpRequestMessage(HttpMethod.Get, issuer + Path(device, "events"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await OnlineBearerAsync(ct).ConfigureAwait(false));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized) await RefreshOnlineAuthorizationAsync(ct).ConfigureAwait(false);
        await RemoteRequestException.EnsureBufferedSuccessAsync(response).ConfigureAwait(false);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), Encoding.UTF8);
        connected(true);
        try
        {
            while (true)
            {
                idle.CancelAfter(TimeSpan.FromSeconds(90));
                string? line;
                try { line = await reader.ReadLineAsync(idle.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }
                if (line is null) return;
                if (line.StartsWith("data:", StringComparison.Ordinal) && int.TryParse(line.AsSpan(5).Trim(), out var flags))
                    await changed((ClientChanges)flags & ClientChanges.All).ConfigureAwait(false);
            }
        }
        finally { connected(false); }
    }

    /// <summary>
    /// Uploads a diagnostic package with a device proof instead of a lease bearer, so a device that
    /// was approved can report even while its lease is not current.
    /// </summary>
    public async Task<DiagnosticPackageReceipt> UploadApprovedDiagnosticAsync(string owner, string id, long createdMilliseconds, byte[] payload, CancellationToken ct)
    {
        if (owner == "" || owner != ApprovedDiagnosticOwner) throw new UnauthorizedAccessException();
        if (!Regex.IsMatch(id, "\\A[a-f0-9]{64}\\z")) throw new ArgumentException("Invalid diagnostic package id");
        if (payload.Length > DiagnosticPackageLimits.ZipBytes) throw new InvalidDataException("Diagnostic package too large");
        var device = DeviceId;
        var proof = await ProveAsync("Diagnostics", device, ct).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, issuer + Path(device, "diagnostic-packages/" + id)) { Content = new ByteArrayContent(payload) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        request.Headers.TryAddWithoutValidation("X-OPS-Device-Proof", Convert.ToBase64String(Wire.Encode(proof)));
        request.Headers.TryAddWithoutValidation("X-OPS-Package-Created", createdMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-OPS-Package-Sha256", Wire.Hash(payload));
        using var response = await DiagnosticHttp.SendAsync(http, request, ct, true).ConfigureAwait(false);
        await RemoteRequestException.EnsureBufferedSuccessAsync(response).ConfigureAwait(false);
        return Wire.Decode<DiagnosticPackageReceipt>(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false))!;
    }

    /// <summary>Asks for a challenge and answers it with the device key. The challenge also measures the clock.</summary>
    private async Task<DeviceProof> ProveAsync(string purpose, string device, CancellationToken ct)
    {
        long? serverUtc = null;
        var challenge = await PostAsync<DeviceChallenge>(Path(device, "challenge") + "?purpose=" + purpose, null, ct, r => serverUtc = r.Headers.Date?.ToUnixTimeSeconds()).ConfigureAwait(false);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var observed = new AuthenticationClock
        {
            Purpose = purpose == "Diagnostics" ? "Diagnostics" : "Renew", ClientReceivedUtc = now, ServerUtc = serverUtc,
            ChallengeExpiresUtc = Math.Clamp(challenge.ExpiresAt, 0, 253402300799), LocallyExpired = challenge.ExpiresAt <= now
        };
        lock (gate) clock = observed;
        if (observed.LocallyExpired) throw new DeviceClockSkewException();
        return Proof(purpose, device, device, challenge);
    }
    private DeviceProof Proof(string purpose, string device, string bound, DeviceChallenge challenge) => new()
    {
        DeviceId = device, ChallengeId = challenge.Id,
        Signature = Convert.ToBase64String(Key(true)!.SignData(Wire.ProofBytes(purpose, bound, challenge.Id, challenge.Nonce), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
    };

    /// <summary>Verifies a granted lease for this device and key and stores it as the session.</summary>
    private void StoreLease(string device, SignedDocument document)
    {
        var lease = Wire.Verify<DeviceLease>(document, config.TrustedKeys);
        Key(true);
        Wire.ValidateLease(lease, issuer, device, fingerprint, DateTimeOffset.UtcNow, true);
        Features.Validate(lease.Features);
        Save(new DeviceSession
        {
            Lease = document, DeviceId = device, LastSeenUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Locked = !lease.Authorized, LockReason = lease.Authorized ? "" : "MembershipRevoked"
        });
    }
    private void Save(DeviceSession session)
    {
        store.Write(SessionFile, session);
        current = Check(session);
    }
    private Checked Reload()
    {
        try
        {
            var stored = store.Read<DeviceSession>(SessionFile) ?? new DeviceSession();
            var known = current;
            // An unchanged lease keeps its verification, so a reload costs no signature check.
            return current = known.Session.Lease is { } lease && stored.Lease is { } next && lease.Signature == next.Signature && lease.Payload == next.Payload
                ? new Checked(stored, known.Lease) : Check(stored);
        }
        // An unreadable store keeps the session known so far.
        catch (Exception error) when (error is IOException or CryptographicException or InvalidDataException or JsonException or UnauthorizedAccessException) { return current; }
    }
    private Checked Check(DeviceSession session)
    {
        if (session.Lease is null) return new(session, null);
        try { return new(session, Wire.Verify<DeviceLease>(session.Lease, config.TrustedKeys)); }
        catch (Exception error) when (error is CryptographicException or InvalidDataException or JsonException or FormatException) { return new(session, null); }
    }
    private bool Valid(DeviceSession session, DeviceLease lease, DateTimeOffset now, bool online)
    {
        if (Key(false) is null) return false;
        try { Wire.ValidateLease(lease, issuer, session.DeviceId, fingerprint, now, online); return true; }
        catch (LeaseValidationException) { return false; }
    }
    /// <summary>Reads the device key, creating and storing one when asked and none exists.</summary>
    private RSA? Key(bool create)
    {
        lock (gate)
        {
            if (key is not null) return key;
            var stored = store.Read<DeviceIdentity>(IdentityFile);
            if (stored is null && !create) return null;
            var rsa = stored is null ? RSA.Create(3072) : RSA.Create();
            if (stored is not null) rsa.FromXmlString(stored.Xml);
            else store.Write(IdentityFile, new DeviceIdentity { Xml = rsa.ToXmlString(true) });
            fingerprint = PublicKey.From(rsa).Fingerprint();
            return key = rsa;
        }
    }

    private static string Path(string device, string action) => "/api/devices/" + Uri.EscapeDataString(device) + "/" + action;
    private async Task<T> PostAsync<T>(string path, object? body, CancellationToken ct, Action<HttpResponseMessage>? observe = null)
        => Wire.Decode<T>(await SendAsync(HttpMethod.Post, path, body is null ? null : Wire.Encode(body), ct, observe).ConfigureAwait(false))!;
    private async Task<byte[]> SendAsync(HttpMethod method, string path, byte[]? body, CancellationToken ct, Action<HttpResponseMessage>? observe = null)
    {
        using var request = new HttpRequestMessage(method, issuer + path);
        if (body is not null) { request.Content = new ByteArrayContent(body); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
        using var response = await DiagnosticHttp.SendAsync(http, request, ct, true).ConfigureAwait(false);
        await RemoteRequestException.EnsureBufferedSuccessAsync(response).ConfigureAwait(false);
        observe?.Invoke(response);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        api.Dispose(); http.Dispose();
        lock (gate) { key?.Dispose(); key = null; }
    }
}
