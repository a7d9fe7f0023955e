/*
 * Unit tests pin the pure rules of the core library: path normalization, uninstall planning,
 * owned-file validation, membership grace, operation stage transitions and manifest signature
 * checks. Each test calls a static rule or a constructor directly with literal inputs and asserts
 * the result or the exception type, so no state or call order links the tests.
 */
using GALREDOR.Core;
using Xunit;

namespace GALREDOR.Tests;

public class CoreRulesTests
{
    [Fact]
    public void ContentPathNormalizesSeparatorsAndRejectsUnsafeSegments()
    {
        // Backslashes become forward slashes, while the case and text of each segment stay as
        // given.
        Assert.Equal("Liveries/F-16C/skin.dds", ContentPath.Normalize(@"Liveries\F-16C\skin.dds"));
        // Each bad input breaks a different rule: a parent segment, an empty segment, a trailing
        // dot, a reserved device name with and without an extension, a question mark, the empty
        // string, and a 221-character name that the test expects to be over the length limit.
        foreach (var bad in new[] { "a/../b", "a//b", "a/b.", "nul.txt", "Mods/COM1", "a/b?c", "", new string('x', 221) })
            Assert.Throws<ArgumentException>(() => ContentPath.Normalize(bad));
    }

    [Fact]
    public void UninstallTouchesOnlyUnchangedOfficialFilesThisToolInstalled()
    {
        // Verified removal needs an official origin, installation by this tool, the first flag
        // true and the second false; setting the second flag to true yields a restore of the
        // earlier file instead.
        Assert.Equal(UninstallDisposition.EligibleForVerifiedRemoval, ContentPolicies.PlanUninstall(ContentOrigin.OfficialCyvato, FileProvenance.OPSInstalled, true, false));
        Assert.Equal(UninstallDisposition.RestorePreviousFile, ContentPolicies.PlanUninstall(ContentOrigin.OfficialCyvato, FileProvenance.OPSInstalled, true, true));
        // Each of the remaining cases changes one input of the removable case, and every such
        // single change yields Preserve.
        Assert.Equal(UninstallDisposition.Preserve, ContentPolicies.PlanUninstall(ContentOrigin.OfficialCyvato, FileProvenance.OPSInstalled, false, false));
        Assert.Equal(UninstallDisposition.Preserve, ContentPolicies.PlanUninstall(ContentOrigin.Local, FileProvenance.OPSInstalled, true, false));
        Assert.Equal(UninstallDisposition.Preserve, ContentPolicies.PlanUninstall(ContentOrigin.OfficialCyvato, FileProvenance.PreExisting, true, false));
    }

    [Fact]
    public void OwnedFileRequiresInstallEvidenceAndStoresLowercaseHash()
    {
        var hash = new string('A', 64);
        var file = new OwnedFile("target", "Mods/a.lua", "pkg", ContentOrigin.OfficialCyvato, FileProvenance.OPSInstalled, hash, "op");
        // The 64 uppercase hex characters are expected back in lowercase.
        Assert.Equal(new string('a', 64), file.Sha256);
        // A whitespace-only last argument is refused for a file with tool-installed provenance.
        Assert.Throws<ArgumentException>(() => new OwnedFile("target", "a", "pkg", ContentOrigin.OfficialCyvato, FileProvenance.OPSInstalled, hash, " "));
        // A pre-existing local file is also refused when its hash is 65 characters long and ends
        // in a newline and its last argument is empty.
        Assert.Throws<ArgumentException>(() => new OwnedFile("target", "a", "pkg", ContentOrigin.Local, FileProvenance.PreExisting, hash + "\n", ""));
    }

    [Fact]
    public void MembershipGraceLastsUnderSevenDaysAndNeverReopensRevocation()
    {
        // A fixed instant 100 days after the Unix epoch keeps the day arithmetic deterministic.
        var now = DateTimeOffset.UnixEpoch.AddDays(100);
        var authorized = MembershipPolicy.Evaluate(new MembershipState(AccessState.SignInRequired, null), MembershipCheck.Authorized, now);
        // Six days after the authorized check, an unavailable check still gives Grace; at exactly
        // seven days it gives GraceExpired, so grace ends before the seventh day is reached.
        Assert.Equal(AccessState.Grace, MembershipPolicy.Evaluate(authorized, MembershipCheck.Unavailable, now.AddDays(6)).Access);
        Assert.Equal(AccessState.GraceExpired, MembershipPolicy.Evaluate(authorized, MembershipCheck.Unavailable, now.AddDays(7)).Access);
        // Once the state is revoked, a later unavailable check keeps Revoked instead of opening
        // grace.
        var revoked = MembershipPolicy.Evaluate(authorized, MembershipCheck.Revoked, now);
        Assert.Equal(AccessState.Revoked, MembershipPolicy.Evaluate(revoked, MembershipCheck.Unavailable, now).Access);
        // Without an earlier authorization there is nothing to grant grace on, so sign-in stays
        // required.
        Assert.Equal(AccessState.SignInRequired, MembershipPolicy.Evaluate(new MembershipState(AccessState.SignInRequired, null), MembershipCheck.Unavailable, now).Access);
    }

    [Fact]
    public void OperationStagesMoveForwardAndRecoverOnlyFromCommitting()
    {
        Assert.True(OperationRules.CanTransition(OperationStage.Prepared, OperationStage.Committing));
        // Committing may fall back to RecoveryRequired, but Prepared may not; a committed
        // operation cannot be rolled back, and Downloading cannot return to Planned.
        Assert.True(OperationRules.CanTransition(OperationStage.Committing, OperationStage.RecoveryRequired));
        Assert.False(OperationRules.CanTransition(OperationStage.Prepared, OperationStage.RecoveryRequired));
        Assert.False(OperationRules.CanTransition(OperationStage.Committed, OperationStage.RolledBack));
        Assert.False(OperationRules.CanTransition(OperationStage.Downloading, OperationStage.Planned));
    }

    [Fact]
    public void ManifestSignatureRejectsTamperedPayloadWithoutThrowing()
    {
        // A fresh 2048-bit key signs with SHA-256 and PKCS#1 padding; after the last byte of the
        // payload is changed, Verify must return false rather than throw.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var payload = new byte[] { 1, 2, 3 };
        var signature = rsa.SignData(payload, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        Assert.True(ManifestSignature.Verify(payload, signature, rsa));
        Assert.False(ManifestSignature.Verify(new byte[] { 1, 2, 4 }, signature, rsa));
    }
}
