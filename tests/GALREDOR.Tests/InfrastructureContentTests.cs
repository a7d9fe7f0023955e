/*
 * Tests infrastructure content handling: the shipped connection defaults, strict decoding of
 * persisted data, activation planning across several targets, validation of withdrawal
 * reservations and the file verification cache. Edit parses valid JSON, applies one change and
 * serializes it again, so each negative case differs from an accepted input by one field. The plan
 * test signs manifests from ProtocolRulesTests.Mod with Wire.Sign and passes them through
 * VerifiedContentPlan before ContentTargetPlan. The class belongs to the "Infrastructure statics"
 * collection, and xUnit runs the classes of one collection one after another.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Xunit;

namespace GALREDOR.Tests;

[Collection("Infrastructure statics")]
public class InfrastructureContentTests
{
    static byte[] Edit(byte[] json, Action<JsonObject> change)
    {
        // The null-forgiving parse expects a JSON object at the top level; any other input throws
        // in AsObject.
        var node = JsonNode.Parse(json)!.AsObject();
        change(node);
        return System.Text.Encoding.UTF8.GetBytes(node.ToJsonString());
    }

    [Fact]
    public void ShippedConnectionDefaultsParseAndNameNoServer()
    {
        // The client's shipped file, built into this assembly so the test reads nothing outside it.
        using var shipped = typeof(InfrastructureContentTests).Assembly.GetManifestResourceStream("ConnectionDefaults.json")!;
        // The buffer is sized from the resource length, and ReadExactly fills all of it or throws.
        var bytes = new byte[shipped.Length]; shipped.ReadExactly(bytes);
        var config = PublicConnectionDefaults.Parse(bytes);
        var host = new Uri(config.BackendOrigin).Host;
        // A reserved name never resolves: a setting must point the client at a server.
        Assert.EndsWith(".invalid", host);

        // The test expects each of these to be refused: an unknown property, a plain http origin,
        // an origin carrying a path, an empty object in place of TrustedKeys, and 262,145 zero
        // bytes, which is one byte over 256 KiB.
        Assert.ThrowsAny<InvalidDataException>(() => PublicConnectionDefaults.Parse(Edit(bytes, j => j["Extra"] = 1)));
        Assert.ThrowsAny<InvalidDataException>(() => PublicConnectionDefaults.Parse(Edit(bytes, j => j["BackendOrigin"] = "http://server.invalid")));
        Assert.ThrowsAny<InvalidDataException>(() => PublicConnectionDefaults.Parse(Edit(bytes, j => j["BackendOrigin"] = "https://server.invalid/api")));
        Assert.ThrowsAny<InvalidDataException>(() => PublicConnectionDefaults.Parse(Edit(bytes, j => j["TrustedKeys"] = new JsonObject())));
        Assert.ThrowsAny<InvalidDataException>(() => PublicConnectionDefaults.Parse(new byte[262_145]));
    }

    [Fact]
    public void PersistedFormatRoundTripsAndRejectsUnknownOrTamperedData()
    {
        // Pack and Rights are left out when null, as a same-major prior format lacked them.
        var bytes = Wire.Encode(ProtocolRulesTests.Mod("a-lib", "Mods/a"));
        // An encoded manifest decodes back with the same Id.
        Assert.Equal("a-lib", PersistedFormat.Decode<ContentManifest>(bytes).Id);

        // An unknown top-level field, an unknown field inside a file entry, a missing Version and
        // truncated JSON must all surface as exactly InvalidDataException, not as a JsonException.
        Assert.Throws<InvalidDataException>(() => PersistedFormat.Decode<ContentManifest>(Edit(bytes, j => j["Owner"] = "x")));
        Assert.Throws<InvalidDataException>(() => PersistedFormat.Decode<ContentManifest>(Edit(bytes, j => j["Files"]![0]!["Mode"] = 1)));
        Assert.Throws<InvalidDataException>(() => PersistedFormat.Decode<ContentManifest>(Edit(bytes, j => j.Remove("Version"))));
        Assert.Throws<InvalidDataException>(() => PersistedFormat.Decode<ContentManifest>("{\"Id\":"u8.ToArray()));
    }

    [Fact]
    public void ContentTargetPlanPlacesPackagesOnEachSelectedTargetAfterTheirDependencies()
    {
        using var key = RSA.Create(2048);
        var core = ProtocolRulesTests.Mod("core-lib", "Mods/tech/core");
        // Schema 2 with the installation target sends core-lib to the installation root, while the
        // default manifests are placed on the Saved Games roots, as the expected order shows.
        core.Schema = 2; core.Target = ContentTargetRules.DcsInstallation;
        var manifests = new[] { core, ProtocolRulesTests.Mod("sg-lib", "Mods/sglib"), ProtocolRulesTests.Mod("app", "Mods/app", "core-lib", "sg-lib"), ProtocolRulesTests.Mod("other", "Mods/other") };
        // Each manifest is signed under key id k1, then the snapshot over them is signed, and the
        // verifier receives the matching public key under the same id.
        var snapshot = Wire.Sign(new ContentSetSnapshot { Revision = 1, Catalog = manifests.Select(m => Wire.Sign(m, "k1", key)).ToList() }, "k1", key);
        var plan = VerifiedContentPlan.Verify(snapshot, new Dictionary<string, PublicKey> { ["k1"] = PublicKey.From(key) });

        var root = Path.Combine(Path.GetTempPath(), "galredor-targets");
        string dcs = Path.Combine(root, "DCS"), one = Path.Combine(root, "SG1"), two = Path.Combine(root, "SG2");
        // The third candidate is the first Saved Games root with a trailing separator; the
        // expected order lists that root only once.
        var targets = new[] { new DcsCandidate(dcs, DcsPathKind.Installation, "test"), new DcsCandidate(one, DcsPathKind.SavedGames, "test"),
            new DcsCandidate(one + Path.DirectorySeparatorChar, DcsPathKind.SavedGames, "test"), new DcsCandidate(two, DcsPathKind.SavedGames, "test") };
        // Selecting only app pulls in its two dependencies, while other is left out.
        var order = ContentTargetPlan.Create(plan, targets, ["app"]).ActivationOrder;

        // The installation-side dependency appears once, and the Saved Games dependency and app
        // each appear once per distinct Saved Games root, with the dependencies first.
        Assert.Equal(new[] { ("core-lib", dcs), ("sg-lib", one), ("sg-lib", two), ("app", one), ("app", two) },
            order.Select(i => (i.Package.Id, i.TargetRoot)));
        // A dependency on the same kind binds to the instance on the same root, one on the other kind to all of its instances.
        Assert.Equal(new[] { order[0].Id, order[1].Id }, order[3].Dependencies);
        Assert.Equal(new[] { order[0].Id, order[2].Id }, order[4].Dependencies);
        // Each placement gets its own Id, even when two placements share a package.
        Assert.Equal(5, order.Select(i => i.Id).Distinct().Count());

        // Without the installation candidate, core-lib has no target, so the whole plan is
        // refused.
        Assert.Throws<InvalidDataException>(() => ContentTargetPlan.Create(plan, targets.Skip(1), ["app"]));
        // With only the installation root, the Saved Games package other has nowhere to go, and
        // the plan comes back empty instead of throwing.
        Assert.Empty(ContentTargetPlan.Create(plan, targets.Take(1), ["other"]).ActivationOrder);
    }

    [Fact]
    public void WithdrawalReservationsMustMatchTheirSchemaPhaseAndFile()
    {
        var op = Wire.Hash("op"u8.ToArray());
        // Make builds a reservation that stays fixed except for schema, phase, completed count and
        // finalization hash.
        ContentWithdrawalReservation Make(int schema, string phase, int done = 0, string final = "") =>
            new() { Schema = schema, Operation = op, Phase = phase, ReviewHash = Wire.Hash("review"u8.ToArray()), StateIdentity = "state", CompletedLiveries = done, FinalizationHash = final };
        // Either exception type counts as a refusal; Record.Exception returns null when nothing is
        // thrown, and null matches neither type, so the assertion then fails.
        void Refused(ContentWithdrawalReservation r, string o) => Assert.True(Record.Exception(() => ContentWithdrawalSafety.Validate(r, o)) is IOException or InvalidDataException);
        // The accepted cases are schema 1 Queued with nothing done, schema 2 ContentsReturned with
        // three liveries done, and schema 3 Completed with a finalization hash equal to the
        // operation.
        ContentWithdrawalSafety.Validate(Make(1, "Queued"), op);
        ContentWithdrawalSafety.Validate(Make(2, "ContentsReturned", 3), op);
        ContentWithdrawalSafety.Validate(Make(3, "Completed", 3, op), op);

        // The refused cases are a foreign operation hash, a phase or count that does not fit its
        // schema, a finalization hash where none is allowed or missing where one is needed, schema
        // 4, the unknown phase Paused and an empty state identity.
        Refused(Make(1, "Queued"), Wire.Hash([1]));
        Refused(Make(1, "Executing"), op);
        Refused(Make(1, "Cancelled", 1), op);
        Refused(Make(2, "Executing", 0, op), op);
        Refused(Make(3, "Finalizing"), op);
        Refused(Make(4, "Completed", 0, op), op);
        Refused(Make(1, "Paused"), op);
        var noState = Make(1, "Queued"); noState.StateIdentity = "";
        Refused(noState, op);
    }

    [Fact]
    public void VerificationCacheRefusesChangedContentAndAStrictCheckWithoutACachedHash()
    {
        // Each run gets its own directory with a fresh GUID, and the finally block removes it even
        // when an assertion fails.
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galredor-verify-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var file = Path.Combine(root, "entry.lua");
            File.WriteAllText(file, "x");
            var context = Wire.Hash("group"u8.ToArray());
            using var stream = File.OpenRead(file);
            var evidence = new FileEvidence { Identity = "id", Size = 1, Hash = Wire.Hash("x"u8.ToArray()) };
            var cache = new ContentVerificationCache(root, context);
            // The first check hashes the file against matching evidence, so the cache's Hashed
            // count becomes one.
            cache.Verify(file, stream, evidence, default);
            Assert.Equal(1, cache.Hashed);
            // Changing the expected hash makes the same cache refuse the same file, even though it
            // passed a moment before.
            evidence.Hash = Wire.Hash([1]);
            Assert.Throws<IOException>(() => cache.Verify(file, stream, evidence, default));
            // A fresh cache that requires a cached hash refuses instead of hashing the file.
            Assert.Throws<IOException>(() => new ContentVerificationCache(root, context) { RequireCached = true }.Verify(file, stream, evidence, default));
            // The verification context must be a hash; a plain word is refused by the constructor
            // itself.
            Assert.Throws<InvalidDataException>(() => new ContentVerificationCache(root, "group"));
        }
        finally { Directory.Delete(root, true); }
    }
}
