/*
 * Checks the publishing rules with small hand-built manifests. A distribution draft needs at least
 * one package, may not remove an id it also publishes, and may only carry rights evidence for its
 * own packages. Pack members must agree on the pack's name, and rights sources must be public
 * addresses. Upload chunk sizes are bounded on both sides.
 */
using System.Net;
using GALREDOR.Protocol;
using Xunit;
using static GALREDOR.Tests.ProtocolRulesTests;

namespace GALREDOR.Tests;

/// <summary>The rules the admin views' publishing jobs run through before anything reaches the server.</summary>
public class AdministrationRulesTests
{
    /// <summary>
    /// Each draft gets a fresh random id, so the cases differ only in the packages and fields they
    /// set afterwards.
    /// </summary>
    static DistributionDraftRequest Draft(params ContentManifest[] packages) => new() { Id = Wire.RandomId(), Packages = packages.ToList() };

    [Fact]
    public void DistributionDraftRejectsEmptyAmbiguousAndUnmatchedEvidence()
    {
        DistributionRules.Draft(Draft(Mod("a", "Mods/a")));
        Assert.Throws<InvalidDataException>(() => DistributionRules.Draft(Draft()));
        // Removing "A" while publishing "a" is refused, so ids here compare without regard to
        // case.
        var ambiguous = Draft(Mod("a", "Mods/a")); ambiguous.Remove.Add("A");
        Assert.Throws<InvalidDataException>(() => DistributionRules.Draft(ambiguous));
        // Rights evidence keyed by an id that is not among the draft's packages is refused.
        var evidence = Draft(Mod("a", "Mods/a")); evidence.RightsEvidence = new() { ["other"] = "note" };
        Assert.Throws<InvalidDataException>(() => DistributionRules.Draft(evidence));
    }

    [Fact]
    public void PackMembersMustAgreeAndLiveryModsReportAsLivery()
    {
        var a = Mod("a", "Mods/a"); a.Pack = new ContentPack { Id = "pack", Name = "Pack" };
        // Ids "pack" and "PACK" count as the same pack, so the differing names clash; once the
        // names match, the catalog is accepted.
        var b = Mod("b", "Mods/b"); b.Pack = new ContentPack { Id = "PACK", Name = "Other" };
        Assert.Throws<InvalidDataException>(() => DistributionRules.Catalog(new[] { a, b }));
        b.Pack.Name = "Pack";
        DistributionRules.Catalog(new[] { a, b });
        // A single file under Liveries is enough for the mod to report its kind as Livery.
        var livery = Mod("c", "Mods/c"); livery.Files[0].Path = "Liveries/F-16C/skin.dds";
        Assert.Equal("Livery", ContentPackRules.Kind(livery));
        // With rollout disabled, a pack is not available to a subject other than its preview
        // subject.
        Assert.False(ContentPackRules.Available(new ContentManifest { Pack = new ContentPack { RolloutEnabled = false, PreviewSubject = "s" } }, "t"));
    }

    [Fact]
    public void RightsSourcesMustBePublicAddresses()
    {
        // Loopback, private, link-local and shared IPv4 ranges, IPv6 link-local and unique-local,
        // and a private IPv4 address mapped into IPv6 are all refused.
        foreach (var address in new[] { "127.0.0.1", "10.1.2.3", "172.16.0.1", "192.168.1.1", "169.254.0.1", "100.64.0.1", "fe80::1", "fd00::1", "::ffff:192.168.1.1" })
            Assert.False(AdministrationRules.IsPublicAddress(IPAddress.Parse(address)), address);
        Assert.True(AdministrationRules.IsPublicAddress(IPAddress.Parse("93.184.216.34")));
        Assert.True(AdministrationRules.IsPublicAddress(IPAddress.Parse("2606:2800:220:1::1")));
    }

    [Fact]
    public void UploadChunksStayWithinOneToEightMebibytes()
    {
        // A requested size of 0 falls back to the legacy chunk size. The maximum itself passes,
        // and one byte more is refused.
        Assert.Equal(UploadPolicy.LegacyChunkBytes, UploadPolicy.ChunkBytes(0));
        Assert.Equal(UploadPolicy.MaximumChunkBytes, UploadPolicy.ChunkBytes(UploadPolicy.MaximumChunkBytes));
        Assert.Throws<InvalidDataException>(() => UploadPolicy.ChunkBytes(UploadPolicy.MaximumChunkBytes + 1));
    }
}
