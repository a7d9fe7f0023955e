/*
 * Tests the shared protocol rules: Wire encoding limits, signed-document verification, lease time
 * windows, dependency ordering of content manifests, content target rules and diagnostic record
 * checks. The Mod helper builds a minimal one-file manifest that the dependency and target tests
 * vary.
 */
using System.Security.Cryptography;
using GALREDOR.Protocol;
using Xunit;

namespace GALREDOR.Tests;

public class ProtocolRulesTests
{
    internal static ContentManifest Mod(string id, string root, params string[] dependencies)
    {
        // Hashing the id gives each mod a distinct, well-formed SHA-256 value for both Sha256 and
        // Blob.
        var hash = Wire.Hash(System.Text.Encoding.UTF8.GetBytes(id));
        return new ContentManifest
        {
            Id = id, Name = id, Version = "1.0.0", Type = "Mod", Target = "SavedGames", Root = root,
            Dependencies = dependencies.ToList(),
            Files = { new ManifestFile { Path = "entry.lua", Size = 1, Sha256 = hash, Blob = hash } }
        };
    }

    [Fact]
    public void WireRoundTripsAndRejectsDuplicateKeysAndOversizedDocuments()
    {
        var lease = new DeviceLease { DeviceId = "device", Subject = "member" };
        Assert.Equal("member", Wire.Decode<DeviceLease>(Wire.Encode(lease))!.Subject);
        // A repeated JSON property is rejected rather than resolved to the last value.
        Assert.Throws<InvalidDataException>(() => Wire.Decode<DeviceLease>("{\"Subject\":\"a\",\"Subject\":\"b\"}"u8.ToArray()));
        // An input one byte over SmallDocumentBytes is rejected.
        Assert.Throws<InvalidDataException>(() => Wire.Decode<DeviceLease>(new byte[Wire.SmallDocumentBytes + 1]));
    }

    [Fact]
    public void SignedDocumentsVerifyOnlyWithTheTrustedKey()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var document = Wire.Sign(new DeviceLease { Subject = "member" }, "k1", key);
        Assert.Equal("member", Wire.Verify<DeviceLease>(document, new Dictionary<string, PublicKey> { ["k1"] = PublicKey.From(key) }).Subject);
        // A matching key id with the wrong key fails, and so does an unknown key id.
        Assert.Throws<CryptographicException>(() => Wire.Verify<DeviceLease>(document, new Dictionary<string, PublicKey> { ["k1"] = PublicKey.From(other) }));
        Assert.Throws<CryptographicException>(() => Wire.Verify<DeviceLease>(document, new Dictionary<string, PublicKey> { ["k2"] = PublicKey.From(key) }));
    }

    [Fact]
    public void LeaseValidationChecksBindingLifetimeAndExpiry()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        // With now = 1,700,000,000: CheckedAt is 1,699,999,940, OnlineUntil is 1,700,000,060, and
        // OfflineUntil becomes 1,700,604,740.
        var lease = new DeviceLease { Issuer = "i", DeviceId = "d", DeviceFingerprint = "f", Subject = "s", CheckedAt = now.ToUnixTimeSeconds() - 60, OnlineUntil = now.ToUnixTimeSeconds() + 60 };
        lease.OfflineUntil = lease.CheckedAt + 7L * 24 * 60 * 60;
        Wire.ValidateLease(lease, "i", "d", "f", now, online: true);
        Assert.Equal(LeaseValidationFailure.Binding, Assert.Throws<LeaseValidationException>(() => Wire.ValidateLease(lease, "i", "other", "f", now, true)).Failure);
        // now+120 s is past OnlineUntil, so an online check reports Expired.
        Assert.Equal(LeaseValidationFailure.Expired, Assert.Throws<LeaseValidationException>(() => Wire.ValidateLease(lease, "i", "d", "f", now.AddMinutes(2), true)).Failure);
        // Six days later the lease is past OnlineUntil but within OfflineUntil, so the offline
        // check passes.
        Wire.ValidateLease(lease, "i", "d", "f", now.AddDays(6), online: false);
        // Pushes OfflineUntil one second past seven days after CheckedAt, which the lifetime rule
        // rejects even at the current time.
        lease.OfflineUntil++;
        Assert.Equal(LeaseValidationFailure.Lifetime, Assert.Throws<LeaseValidationException>(() => Wire.ValidateLease(lease, "i", "d", "f", now, true)).Failure);
    }

    [Fact]
    public void DependencyPlanOrdersDependenciesFirstAndRejectsBrokenCatalogs()
    {
        // b-app is listed first, but its dependency a-lib must activate before it.
        var plan = ContentDependencyPlan.Create(new[] { Mod("b-app", "Mods/b", "a-lib"), Mod("a-lib", "Mods/a") });
        Assert.Equal(new[] { "a-lib", "b-app" }, plan.ActivationOrder.Select(p => p.Id));
        // Deactivating a-lib also takes down b-app, which depends on it, and lists b-app first.
        Assert.Equal(new[] { "b-app", "a-lib" }, plan.ForDeactivation(new[] { "a-lib", "b-app" }, new[] { "a-lib" }).Select(p => p.Id));
        // The three rejected catalogs have an unknown dependency, a root nested inside another
        // mod's root, and a dependency cycle.
        Assert.Throws<InvalidDataException>(() => ContentDependencyPlan.Create(new[] { Mod("b-app", "Mods/b", "missing") }));
        Assert.Throws<InvalidDataException>(() => ContentDependencyPlan.Create(new[] { Mod("a", "Mods/a"), Mod("b", "Mods/a/inner") }));
        Assert.Throws<InvalidDataException>(() => ContentDependencyPlan.Create(new[] { Mod("a", "Mods/a", "b"), Mod("b", "Mods/b", "a") }));
    }

    [Fact]
    public void ContentTargetsFollowTheirSchemaRules()
    {
        ContentTargetRules.Validate(Mod("a", "Mods/a"));
        // The SavedGames target accepts a Mods root but rejects a Liveries root.
        Assert.Throws<InvalidDataException>(() => ContentTargetRules.Validate(Mod("a", "Liveries/a")));
        // A schema 2 manifest targeting the DCS installation accepts a Bazar root and rejects a
        // Scripts root.
        var install = Mod("a", "Bazar/a"); install.Schema = 2; install.Target = ContentTargetRules.DcsInstallation;
        ContentTargetRules.Validate(install);
        install.Root = "Scripts/a";
        Assert.Throws<InvalidDataException>(() => ContentTargetRules.Validate(install));
    }

    [Fact]
    public void DiagnosticRecordsValidateWithTheirDefaultsAndKeepOnlyOwnFrames()
    {
        var record = new DiagnosticRecord { OperationId = Guid.NewGuid().ToString("N"), Workflow = DiagnosticWorkflow.Download, Action = DiagnosticAction.Failed, Failure = DiagnosticFailure.Network, HttpStatus = 503 };
        record.Frames.Add("GALREDOR.Infrastructure.ResumeTransfer.DownloadAsync");
        Assert.Equal("Download: fehlgeschlagen (Serverantwort HTTP 503)", DiagnosticRules.Description(record));
        // The text arrays are indexed by the enums, so they must reach the last value of each.
        DiagnosticRules.Description(new DiagnosticRecord { OperationId = record.OperationId, Workflow = Enum.GetValues<DiagnosticWorkflow>().Max(), Action = Enum.GetValues<DiagnosticAction>().Max() });
        // Once Remote evidence is set and the only frame is from GALREDOR, the record validates.
        record.Remote = new RemoteFailureEvidence();
        DiagnosticRules.Validate(record);
        // A frame from outside the GALREDOR namespace makes the record invalid.
        record.Frames.Add("System.Net.Http.HttpClient.Send");
        Assert.Throws<InvalidDataException>(() => DiagnosticRules.Validate(record));
    }
}
