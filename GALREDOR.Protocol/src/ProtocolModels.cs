/*
 * Declares plain data contracts around diagnostics: package receipts and pages, device context,
 * authentication clock state, and handling requests. The JsonIgnore attributes on ServerReports
 * and Window leave those properties out of serialized output when they are null, so a reader must
 * treat their absence as null.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GALREDOR.Protocol;

public sealed class DiagnosticPackageReceipt
{
    public string Id { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public bool Superseded { get; set; }
}

public sealed class DiagnosticPackagePage
{
    public List<DiagnosticPackageInfo> Items { get; set; } = new List<DiagnosticPackageInfo>();
    public int? NextOffset { get; set; }
}

public sealed class DiagnosticProfile
{
    public string Id { get; set; } = "";
    /// <summary>SavedGames or DcsInstallation.</summary>
    public string Kind { get; set; } = "SavedGames";
    public bool Managed { get; set; }
}

public sealed class AuthenticationClock
{
    /// <summary>
    /// Purpose defaults to Renew; ServerUtc is nullable, while the client and challenge times are
    /// not.
    /// </summary>
    public string Purpose { get; set; } = "Renew";
    public long ClientReceivedUtc { get; set; }
    public long? ServerUtc { get; set; }
    public long ChallengeExpiresUtc { get; set; }
    public bool LocallyExpired { get; set; }
}

public sealed class DiagnosticContext
{
    /// <summary>
    /// Defaults give a fresh context placeholder values, such as 0.0.0 versions and Unknown states,
    /// instead of null strings.
    /// </summary>
    public string OPSVersion { get; set; } = "0.0.0";
    public string WindowsVersion { get; set; } = "0.0.0";
    public string Architecture { get; set; } = "x64";
    public string SyncState { get; set; } = "Unknown";
    public string UpdateState { get; set; } = "Unknown";
    public string ManifestHash { get; set; } = "";
    public long? CatalogRevision { get; set; }
    public double? Percent { get; set; }
    public long? RemainingBytes { get; set; }
    public List<DiagnosticProfile> Profiles { get; set; } = new List<DiagnosticProfile>();
    public int OmittedProfiles { get; set; }
    public List<InstalledContent> ContentVersions { get; set; } = new List<InstalledContent>();
    public int OmittedContentVersions { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DiagnosticWindow ServerReports { get; set; }
    /// <summary>
    /// Unlike ServerReports, this has no JsonIgnore attribute, so a null value is still written as
    /// JSON null under default options.
    /// </summary>
    public AuthenticationClock AuthenticationClock { get; set; }
    public bool OfficialAccessRevoked { get; set; }
    public bool OfficialAccessRemovalPending { get; set; }
}

public sealed class DiagnosticReceipt
{
    public string Id { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DiagnosticWindow Window { get; set; }
}

public sealed class DiagnosticHandlingRequest
{
    public List<DiagnosticHandlingItem> Items { get; set; } = new List<DiagnosticHandlingItem>();
    /// <summary>
    /// A new request defaults to Handled true with Reason Handled, so callers only set these to
    /// record something else.
    /// </summary>
    public bool Handled { get; set; } = true;
    public string Reason { get; set; } = "Handled";
}

public sealed class DiagnosticHandlingReceipt
{
    public int Updated { get; set; }
}
