/*
 * Tests the client's HTTP transport and device sign-in against in-process fakes instead of a
 * network. MemoryState keeps Wire-encoded bytes in a dictionary, and FakeDeviceServer routes
 * requests by path, keeping a challenge between calls and checking RSA proofs before it issues
 * signed leases. A begin call must come before complete, and each proof must answer the most
 * recent challenge, because the fake keeps only one challenge id and nonce. Public flags on the
 * fake let each test switch it to approve, revoke, backdate or refuse. The tests share the static
 * DiagnosticRequests.Sink, so they run in one serial collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Xunit;

namespace GALREDOR.Tests;

/// <summary>In-memory stand-in for the protected private state (DPAPI is absent on Linux).</summary>
internal sealed class MemoryState : IPrivateState
{
    readonly Dictionary<string, byte[]> files = new();
    /// <summary>
    /// A missing name yields null, despite the non-nullable signature.
    /// </summary>
    public T Read<T>(string name) where T : class => files.TryGetValue(name, out var b) ? Wire.Decode<T>(b)! : null!;
    /// <summary>
    /// Writing under an existing name replaces the earlier bytes.
    /// </summary>
    public void Write<T>(string name, T value) => files[name] = Wire.Encode(value);
}

/// <summary>Stand-in for the GALREDOR server's device endpoints, answering through the test's own handler.</summary>
internal sealed class FakeDeviceServer(RSA key) : HttpMessageHandler
{
    /// <summary>
    /// Approved turns complete into Authorized. Revoked marks renewals and leases unauthorized.
    /// Expired backdates leases by eight days. Refused makes the challenge endpoint answer 403.
    /// </summary>
    public bool Approved, Revoked, Expired, Refused;
    /// <summary>
    /// Every request path is recorded in arrival order, so a test can assert that an endpoint was
    /// never called.
    /// </summary>
    public readonly List<string> Paths = new();
    /// <summary>
    /// The device key comes from the begin call. Each new challenge overwrites the nonce and
    /// challenge id, so only a proof for the latest challenge verifies. The device id stays fixed
    /// for the life of the instance.
    /// </summary>
    PublicKey? device; string nonce = "", challengeId = ""; readonly string deviceId = Wire.RandomId();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Only the path is matched; the HTTP method and the query are ignored.
        var path = request.RequestUri!.AbsolutePath; Paths.Add(path);
        var body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync(ct);
        object reply;
        // The key from begin is needed by both Verify and Lease, so calling complete or renew
        // before begin fails on device!.
        if (path == "/api/devices/begin") { device = Wire.Decode<BeginDevice>(body!)!.Key; reply = NewChallenge(); }
        else if (path == "/api/devices/complete")
        {
            // Enrollment binds the proof to the key fingerprint because no device id has been
            // issued yet; renewal binds it to deviceId.
            Verify(Wire.Decode<DeviceProof>(body!)!, "Enroll", device!.Fingerprint());
            // Before approval the reply is Pending with no lease, which the client reports as
            // false.
            reply = Approved ? new DeviceGrant { Status = "Authorized", DeviceId = deviceId, Lease = Lease() } : new DeviceGrant { Status = "Pending" };
        }
        else if (path.EndsWith("/challenge")) { if (Refused) return new HttpResponseMessage(HttpStatusCode.Forbidden); reply = NewChallenge(); }
        else if (path.EndsWith("/renew"))
        {
            // A bad proof throws out of SendAsync, so the client sees an exception rather than an
            // HTTP error status.
            Verify(Wire.Decode<DeviceProof>(body!)!, "Renew", deviceId);
            // A revoked device still gets a signed lease, but with Authorized set to false.
            reply = new DeviceGrant { Status = Revoked ? "Revoked" : "Authorized", DeviceId = deviceId, Lease = Lease() };
        }
        else return new HttpResponseMessage(HttpStatusCode.NotFound);
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Wire.Encode(reply)) };
        response.Headers.Date = DateTimeOffset.UtcNow;
        return response;
    }

    DeviceChallenge NewChallenge()
    {
        challengeId = Wire.RandomId(); nonce = Wire.RandomId();
        // The challenge lifetime is 300 seconds, but Verify does not check it.
        return new DeviceChallenge { Id = challengeId, Nonce = nonce, ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300 };
    }

    void Verify(DeviceProof proof, string purpose, string bound)
    {
        using var rsa = device!.Open();
        // The signature must cover Wire.ProofBytes of purpose, binding, challenge id and nonce,
        // using SHA-256 with PKCS#1 v1.5 padding, and arrives base64-encoded.
        if (proof.ChallengeId != challengeId || !rsa.VerifyData(Wire.ProofBytes(purpose, bound, challengeId, nonce),
                Convert.FromBase64String(proof.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidOperationException("bad proof " + purpose);
    }

    SignedDocument Lease()
    {
        // With Expired, every time shifts back 691200 s: CheckedAt is now−691200 and OfflineUntil
        // is now−86400, so even the seven-day offline window ended a day earlier.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (Expired ? 8L * 86400 : 0);
        return Wire.Sign(new DeviceLease
        {
            Issuer = "https://ops.example", DeviceId = deviceId, Subject = "member", DeviceFingerprint = device!.Fingerprint(),
            CheckedAt = now, OnlineUntil = now + 600, OfflineUntil = now + 7L * 86400, Authorized = !Revoked,
            FeatureSchema = 1, Features = ["mod-management"]
        }, "k1", key);
    }
}

/// <summary>
/// DiagnosticRequests.Sink is static, so tests in this collection must not run in parallel.
/// </summary>
[Collection("Infrastructure statics")]
public class InfrastructureTransportTests
{
    /// <summary>
    /// The server key is trusted under "k1", the key id that FakeDeviceServer signs leases with.
    /// </summary>
    static OPSConfiguration Config(RSA server) =>
        new() { BackendOrigin = "https://ops.example/", TrustedKeys = new() { ["k1"] = PublicKey.From(server) } };

    sealed class FlakyHandler(params Exception[] failures) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // With two failures, calls 1 and 2 throw them in order and call 3 answers OK with
            // revision 4. Calls counts every attempt.
            if (Calls++ < failures.Length) throw failures[Calls - 1];
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new ByteArrayContent(Wire.Encode(new FeatureAssignment { Subject = "member", Revision = 4 })) });
        }
    }

    /// <summary>
    /// Wraps a SocketException the same way HttpClient reports a transport failure.
    /// </summary>
    static HttpRequestException Socket(SocketError error) => new("transport", new SocketException((int)error));

    [Fact]
    public async Task DnsAndConnectionFailuresOfAReadAreRetriedUntilTheServerAnswers()
    {
        using var server = RSA.Create(2048);
        var seen = new List<DiagnosticRequest>();
        // Captures the diagnostic records; the finally block clears the sink so later tests do not
        // add to this list.
        DiagnosticRequests.Sink = seen.Add;
        try
        {
            var handler = new FlakyHandler(Socket(SocketError.HostNotFound), Socket(SocketError.ConnectionRefused));
            using var api = new ServerApi(Config(server), _ => Task.FromResult("token"), handler);
            var answer = await api.Send<FeatureAssignment>("GET", "/api/v1/client/features", null!, default);
            Assert.Equal(4, answer.Revision);
            // One logical GET produces exactly one diagnostic request, whose first two attempts
            // carry the failure causes and whose third completes.
            var attempts = Assert.Single(seen).Attempts!;
            Assert.Equal(new[] { FailureCause.Dns, FailureCause.Connection }, attempts.Take(2).Select(a => a.Failure!.Cause));
            Assert.All(attempts.Take(2), a => Assert.True(a.Observation!.RetryScheduled));
            Assert.True(attempts[2].Completed);

            // A mutation is never replayed, whatever the cause.
            var post = new FlakyHandler(Socket(SocketError.HostNotFound));
            using var postApi = new ServerApi(Config(server), _ => Task.FromResult("token"), post);
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => postApi.Send<FeatureAssignment>("POST", "/api/v1/client/features", new FeatureAssignment(), default));
            // A single call shows that the POST failed on its first attempt without a retry.
            Assert.Equal(1, post.Calls);
        }
        finally { DiagnosticRequests.Sink = null; }
    }

    [Fact]
    public void FailureContextSortsTransportErrorsIntoCauses()
    {
        // SocketError.TryAgain is a temporary name-resolution failure, so it counts as DNS.
        Assert.Equal(FailureCause.Dns, FailureContext.Capture(Socket(SocketError.TryAgain)).Cause);
        Assert.Equal(FailureCause.Tls, FailureContext.Capture(new HttpRequestException("tls", new AuthenticationException())).Cause);
        Assert.Equal(FailureCause.AccessDenied, FailureContext.Capture(new UnauthorizedAccessException()).Cause);
        // A context built earlier wins over the exception chain that wraps it.
        var built = new ContextHttpException(new FailureContext { Cause = FailureCause.Timeout }, Socket(SocketError.HostNotFound));
        Assert.Equal(FailureCause.Timeout, FailureContext.Capture(new IOException("outer", built)).Cause);
    }

    [Fact]
    public async Task DeviceSignInRunsFromChallengeToAVerifiableBearer()
    {
        using var server = RSA.Create(2048);
        var store = new MemoryState(); var fake = new FakeDeviceServer(server);
        using var client = new DeviceClient(store, Config(server), fake);
        Assert.Null(client.CurrentLease(DateTimeOffset.UtcNow));
        var challenge = await client.BeginAsync(default);
        // Before approval the client gets Pending. The same challenge then succeeds once approved,
        // because the fake has issued no newer one.
        Assert.False(await client.CompleteAsync(challenge, default));
        fake.Approved = true;
        Assert.True(await client.CompleteAsync(challenge, default));
        Assert.Equal("member", client.CurrentLease(DateTimeOffset.UtcNow)?.Subject);
        Assert.True(client.HasFeature("mod-management", DateTimeOffset.UtcNow));

        var bearer = await client.OnlineBearerAsync(default);
        // The bearer is the base64 Wire encoding of the SignedDocument lease, so a verifier
        // holding only the server key can check it.
        var lease = Wire.Verify<DeviceLease>(Wire.Decode<SignedDocument>(Convert.FromBase64String(bearer))!,
            new Dictionary<string, PublicKey> { ["k1"] = PublicKey.From(server) });
        Assert.Equal(client.Fingerprint, lease.DeviceFingerprint);
        // The confirmed lease serves the bearer without another round trip.
        Assert.DoesNotContain(fake.Paths, p => p.EndsWith("/renew"));

        // A new client on the same store must restore both its key and its lease from that store.
        using var reopened = new DeviceClient(store, Config(server), new FakeDeviceServer(server));
        Assert.Equal(client.Fingerprint, reopened.Fingerprint);
        Assert.NotNull(reopened.CurrentLease(DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task RevokedAndExpiredLeasesAreRefused()
    {
        using var server = RSA.Create(2048);
        var fake = new FakeDeviceServer(server) { Approved = true };
        using var client = new DeviceClient(new MemoryState(), Config(server), fake);
        Assert.True(await client.CompleteAsync(await client.BeginAsync(default), default));
        // Past the offline window the stored lease no longer counts.
        Assert.Null(client.CurrentLease(DateTimeOffset.UtcNow.AddDays(8)));

        fake.Expired = true;
        // A backdated lease fails validation on renewal, but the earlier valid lease stays in
        // place.
        await Assert.ThrowsAsync<LeaseValidationException>(() => client.RenewAsync(default));
        Assert.Equal("LeaseRejected", client.AuthorizationDiagnostics.Outcome);
        Assert.NotNull(client.CurrentLease(DateTimeOffset.UtcNow));

        fake.Expired = false; fake.Revoked = true;
        // Revocation returns normally, then clears the lease and locks the client, so no bearer
        // can be issued.
        await client.RenewAsync(default);
        Assert.Null(client.CurrentLease(DateTimeOffset.UtcNow));
        Assert.Equal("MembershipRevoked", client.LockReason);
        await Assert.ThrowsAsync<AuthorizationUnavailableException>(() => client.OnlineBearerAsync(default));
    }

    [Fact]
    public async Task ADeviceRefusedAtTheChallengeIsSentBackToSignIn()
    {
        using var server = RSA.Create(2048);
        var fake = new FakeDeviceServer(server) { Approved = true };
        using var client = new DeviceClient(new MemoryState(), Config(server), fake);
        Assert.True(await client.CompleteAsync(await client.BeginAsync(default), default));
        fake.Refused = true;
        // A 403 at the challenge does not throw; it locks the client with InvalidProof and drops
        // the lease.
        await client.RenewAsync(default);
        Assert.Equal("InvalidProof", client.LockReason);
        Assert.Null(client.CurrentLease(DateTimeOffset.UtcNow));
    }
}
