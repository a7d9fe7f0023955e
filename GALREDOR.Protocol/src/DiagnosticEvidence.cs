/*
 * Holds diagnostic data models and the static checks applied to them. Each Validate overload
 * returns quietly for null and throws InvalidDataException when any field falls outside its
 * allowed set, format or range. RequestId, Code and ResponseCode are reusable predicates, and
 * Endpoint maps a request path to a coarse label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;

namespace GALREDOR.Protocol;

/// <summary>
/// Describes a local staging failure; Validate allows only the four Stage kinds, and FileKey and
/// both hashes must each be empty or 64 lowercase hex characters.
/// </summary>
public sealed class LocalFailureEvidence
{
    public string Kind { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string FileKey { get; set; } = "";
    public string ExpectedHash { get; set; } = "";
    public string ActualHash { get; set; } = "";
    public int ExpectedFiles { get; set; }
    public int ActualFiles { get; set; }
    public long ExpectedSize { get; set; }
    public long ActualSize { get; set; }
    public bool OwnershipMissing { get; set; }
    public bool FileProofMissing { get; set; }
    public bool PackageMismatch { get; set; }
    public bool IdentityMismatch { get; set; }
    public bool VersionMismatch { get; set; }
    public bool TargetMismatch { get; set; }
}

public sealed class DiagnosticWindow
{
    public int Retained { get; set; }
    /// <summary>1 when one older equivalent record was replaced; otherwise 0.</summary>
    public int Replaced { get; set; }
    public bool Superseded { get; set; }
    public long? OldestReceivedUtc { get; set; }
    public long? NewestReceivedUtc { get; set; }
    public int Limit { get; set; } = 512;
}

public sealed class ServerFailureFrame
{
    public string Symbol { get; set; } = "";
    public string BuildId { get; set; } = "";
    public int IlOffset { get; set; }
}

public sealed class ServerFailureRecord
{
    public long Utc { get; set; }
    public string RequestId { get; set; } = "";
    public string ClientRequestId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string Method { get; set; } = "";
    public int Status { get; set; }
    public string Reason { get; set; } = "";
    public string Type { get; set; } = "";
    public int HResult { get; set; }
    public int? NativeError { get; set; }
    public int? SqliteError { get; set; }
    public int? SqliteExtendedError { get; set; }
    public double ElapsedMilliseconds { get; set; }
    public bool RequestAborted { get; set; }
    public List<ServerFailureFrame> Frames { get; set; } = new List<ServerFailureFrame>();
}

public sealed class ServerFailurePage
{
    public List<ServerFailureRecord> Items { get; set; } = new List<ServerFailureRecord>();
    public long? Before { get; set; }
    public long OmittedCaptures { get; set; }
}

public static class DiagnosticEvidence
{
    /// <summary>
    /// Allowed server codes; Code also accepts an empty string but rejects null.
    /// </summary>
    private static readonly string[] Codes = { "server_io_busy", "server_io", "server_storage_full", "server_access", "server_database_busy", "server_database", "server_invalid_data", "server_timeout", "server_unexpected", "server_cancelled", "deployment_maintenance", "integration_not_configured", "api_rejected", "diagnostic_rate_limit", "diagnostic_capacity", "diagnostic_package_capacity", "storage_budget", "membership_unavailable", "unauthorized", "forbidden", "invalid_request", "not_found" };
    public static bool ResponseCode(string value)
    {
        // Null passes here, unlike in Code, so a missing response code is accepted while an
        // unknown one fails.
        return value == null || new[] { "admin_check_unavailable", "publisher_maintenance", "publisher_history_unavailable", "publisher_storage_unavailable", "staging_storage_unavailable", "repository_write_failed", "browser_session_capacity", "content_not_configured", "membership_unavailable", "integration_not_configured", "deployment_maintenance" }.Contains(value);
    }
    public static void Validate(RemoteFailureEvidence value)
    {
        if (value == null) return;
        // RequestId may be empty and is otherwise checked by RequestId. Phase must be one of the
        // listed values, empty included, and Status must lie between 100 and 599.
        if (value.RequestId != "" && !RequestId(value.RequestId) || !Code(value.ServerCode) || !ResponseCode(value.ResponseCode) || new[] { "", "Headers", "Body", "Response", "Timeout" }.Contains(value.Phase) == false || value.Status is < 100 or > 599)
            throw new InvalidDataException("Invalid remote diagnostic evidence");
        // Range patterns and comparisons on nullable values are false when a value is null, so
        // absent times pass. An end time needs a start time and must not precede it, and
        // RetryAfterSeconds must stay between 0 and 86400.
        if (value.MaintenanceObservedStartUtc is < 0 or > 253402300799L || value.MaintenanceObservedEndUtc < value.MaintenanceObservedStartUtc || value.MaintenanceObservedEndUtc is > 253402300799L || value.MaintenanceObservedEndUtc.HasValue && !value.MaintenanceObservedStartUtc.HasValue || value.RetryAfterSeconds is < 0 or > 86400)
            throw new InvalidDataException("Invalid maintenance evidence");
    }
    public static bool RequestId(string value)
    {
        // \A and \z anchor the whole string, so a trailing newline fails where $ would allow it.
        return value != null && Regex.IsMatch(value, "\\A[a-f0-9]{32}\\z", RegexOptions.CultureInvariant);
    }
    public static bool Code(string value)
    {
        return value != null && (value == "" || Codes.Contains(value));
    }
    public static string Endpoint(string path)
    {
        // Tests run in order and the first match wins, so earlier patterns take precedence; e.g.
        // /admin/drafts/x/blobs/y gives AdminDraft rather than Blob. Paths that match nothing give
        // Other.
        return path.StartsWith("/api/v1/client/backups", StringComparison.Ordinal) ? "Backup" : path.StartsWith("/api/v1/client/status", StringComparison.Ordinal) ? "ClientStatus" : path.Contains("/server-diagnostics") ? "ServerDiagnostics" : path.Contains("/diagnostics") || path.Contains("/diagnostic-packages") ? "Diagnostics" : path.StartsWith("/api/releases/", StringComparison.Ordinal) ? "AppRelease" : path.Contains("/admin/bootstrap") ? "AdminBootstrap" : path.Contains("/admin/repository") ? "AdminRepository" : path.Contains("/admin/batches") ? "AdminBatch" : path.Contains("/admin/drafts") ? "AdminDraft" : path.Contains("/rollouts") ? "Rollout" : path.Contains("/blobs/") ? "Blob" : path.Contains("/content/") ? "ContentMetadata" : path.Contains("/membership") ? "Membership" : path.StartsWith("/api/devices/", StringComparison.Ordinal) ? "DeviceAuthorization" : "Other";
    }
    public static void Validate(LocalFailureEvidence value)
    {
        if (value == null) return;
        // PackageId must start with a letter or digit and be at most 100 characters of letters,
        // digits, dot, underscore or hyphen; a null id is tested as empty and so fails.
        if (new[] { "StageProofMissing", "StageMetadataMismatch", "StageBytesMismatch", "StageIo" }.Contains(value.Kind) == false ||
            !Regex.IsMatch(value.PackageId ?? "", "\\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,99}\\z") ||
            new[] { value.FileKey, value.ExpectedHash, value.ActualHash }.Any(h => h == null || h != "" && !Regex.IsMatch(h, "\\A[a-f0-9]{64}\\z")) ||
            value.ExpectedFiles < 0 || value.ActualFiles < 0 || value.ExpectedSize < 0 || value.ActualSize < 0)
            throw new InvalidDataException("Invalid local failure evidence");
    }
    public static void Validate(DiagnosticWindow value)
    {
        if (value == null) return;
        // Limit must be exactly 512, Retained from 0 to 512 and Replaced 0 or 1. Both received
        // times are either set or absent together, with the oldest not after the newest.
        if (value.Limit != 512 || value.Retained is < 0 or > 512 || value.Replaced is < 0 or > 1 || value.OldestReceivedUtc is < 0 or > 253402300799L || value.NewestReceivedUtc is < 0 or > 253402300799L || value.OldestReceivedUtc.HasValue != value.NewestReceivedUtc.HasValue || value.NewestReceivedUtc < value.OldestReceivedUtc)
            throw new InvalidDataException("Invalid diagnostic retention evidence");
    }
}
