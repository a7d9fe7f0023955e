/*
 * Checks an installation's stored connection settings, RSA device identity and signed device
 * session before migration. Only exact field sets and value ranges are accepted, and the report
 * records what kind of each item was found. Inspect returns the relative paths that passed and
 * turns every listed parse or validation error into one InvalidDataException. The cadence class
 * below decides when an automatic diagnostic may be queued again; it keeps one owner's last queue
 * time in private state and guards it with a lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

internal static class AuthenticationMigrationInspection
{
    private const long MaxUnixSeconds = 253402300799;

    /// <summary>
    /// Exception types outside the filter, such as IOException, pass through unchanged.
    /// </summary>
    internal static HashSet<string> Inspect(string root, OverlayPins pins, InstallationMigrationReport report)
    {
        try { return InspectCore(root, pins, report); }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or FormatException or
            JsonException or XmlException or CryptographicException or InvalidOperationException)
        {
            throw Invalid();
        }
    }

    private static HashSet<string> InspectCore(string root, OverlayPins pins, InstallationMigrationReport report)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        OPSConfiguration? config = null;
        var connectionPath = Path.Combine(root, "connection.json");
        if (IsFile(connectionPath))
        {
            using var stream = ReadOnlyFilePin.Open(connectionPath);
            // Files over 256 KiB (262144 bytes) are rejected before they are copied into memory.
            if (stream.Length > 256 * 1024) throw Invalid();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            config = ReadConfiguration(memory.ToArray());
            report.ConnectionKind = "HttpsPublicKeys";
            paths.Add("connection.json");
        }

        var identityPath = Path.Combine(root, "identity");
        // A plain file named identity is rejected rather than treated as absent.
        if (File.Exists(identityPath)) throw Invalid();
        if (!Directory.Exists(identityPath)) return paths;

        var identity = ReadOnlyFilePin.ReadOwned<Dictionary<string, JsonElement>>(identityPath, "identity.dat", pins);
        var session = ReadOnlyFilePin.ReadOwned<Dictionary<string, JsonElement>>(identityPath, "session.dat", pins);
        // A session without an identity is rejected. When neither file exists there is nothing to
        // migrate.
        if (identity is null)
        {
            if (session is not null) throw Invalid();
            return paths;
        }
        // identity.dat must hold exactly one field, Xml.
        Shape(identity, "Xml");
        // The key is parsed and proven even when no session follows, and using disposes it when
        // inspection returns.
        using var rsa = ReadIdentity(identity["Xml"].GetString() ?? "");
        report.DeviceIdentityKind = "OwnedPrivateRsa";
        paths.Add("identity/identity.dat");
        // The ledger path is returned together with the identity file.
        paths.Add("identity/.ops-files");

        // A missing configuration is only a finding at this point. A session that carries a lease
        // later reports NeedsConfiguration instead of failing.
        if (config is null) report.Findings.Add("AuthenticationConfigurationMissing");
        if (session is null) return paths;
        Shape(session, "DeviceId", "Lease", "LastSeenUtc", "Locked", "LockReason");
        // The shape-checked dictionary is round-tripped through Wire to get the typed session.
        var stored = Wire.Decode<DeviceSession>(Wire.Encode(session));
        // DeviceId must be empty or 64 lowercase hex characters, LastSeenUtc must be in the Unix
        // range, and LockReason must be one of the listed values, the empty string included.
        if (stored.DeviceId is null || stored.LockReason is null || !Unix(stored.LastSeenUtc) ||
            stored.DeviceId != "" && !HexId(stored.DeviceId) || stored.LockReason is not ("" or "SignInRequired"
            or "SignedOut" or "MembershipRevoked" or "GraceExpired" or "InvalidProof"))
            throw Invalid();
        if (stored.Lease is null)
        {
            // Without a lease the session must be locked, with LastSeenUtc 0 and reason
            // SignInRequired or SignedOut. SignedOut also requires an empty DeviceId.
            if (!stored.Locked || stored.LastSeenUtc != 0 ||
                (stored.LockReason is not "SignInRequired" and not "SignedOut" ||
                stored.LockReason == "SignedOut" && stored.DeviceId != ""))
                throw Invalid();
            // Example: a locked session with SignInRequired and a 64-hex DeviceId gives
            // AwaitingRenewal. The same session with an empty DeviceId gives SignInRequired.
            report.SessionKind = stored.LockReason == "SignedOut" ? "SignedOut"
                : stored.DeviceId == "" ? "SignInRequired" : "AwaitingRenewal";
        }
        else
        {
            // Without trusted keys the lease can't be verified, so session.dat is left out of the
            // returned paths.
            if (config is null) { report.SessionKind = "NeedsConfiguration"; return paths; }
            Shape(Object(session["Lease"]), "KeyId", "Payload", "Signature");
            var lease = Wire.Verify<DeviceLease>(stored.Lease, config.TrustedKeys);
            // The payload is also decoded untyped so that its exact field names can be checked,
            // not just the typed values.
            var raw = Wire.Decode<Dictionary<string, JsonElement>>(Convert.FromBase64String(stored.Lease.Payload));
            var core = new[] { "Schema", "Issuer", "DeviceId", "Subject", "DeviceFingerprint", "CheckedAt",
                "OfflineUntil", "OnlineUntil", "Authorized", "IsAdmin" };
            var optional = new[] { "DisplayName", "FeatureSchema", "FeatureRevision", "Features" };
            // Every core field must be present and no unknown field is allowed. FeatureSchema,
            // FeatureRevision and Features must be all present or all absent. A locked session
            // needs MembershipRevoked, GraceExpired or InvalidProof, while an unlocked one needs
            // an empty reason and an authorized lease. MembershipRevoked also requires an
            // unauthorized lease. FeatureSchema 0 allows no revision and no features, and
            // LastSeenUtc may not precede CheckedAt.
            if (core.Any(n => !raw.ContainsKey(n)) ||
                raw.Keys.Any(n => !core.Contains(n) && !optional.Contains(n)) ||
                optional.Skip(1).Count(raw.ContainsKey) is not (0 or 3) ||
                !Unix(lease.CheckedAt) || !Unix(lease.OfflineUntil) || !Unix(lease.OnlineUntil) ||
                lease.CheckedAt > 253401695999 || lease.Subject is null || lease.Subject.Length > 128 ||
                lease.DisplayName is null || lease.DisplayName.Length > 256 || lease.Features is null ||
                lease.FeatureRevision < 0 || lease.FeatureSchema is not (0 or 1) ||
                lease.FeatureSchema == 0 && (lease.FeatureRevision > 0 || lease.Features.Count > 0) ||
                stored.LastSeenUtc < lease.CheckedAt ||
                (stored.Locked ? !new[] { "MembershipRevoked", "GraceExpired", "InvalidProof" }
                    .Contains(stored.LockReason) :
                    stored.LockReason != "" || !lease.Authorized) ||
                (stored.LockReason == "MembershipRevoked" && lease.Authorized))
                throw Invalid();
            Features.Validate(lease.Features);
            // The lease is validated as of its own CheckedAt time. It is checked against the
            // backend origin stripped of trailing slashes, the stored device id and the
            // fingerprint of the identity's public key.
            Wire.ValidateLease(lease, config.BackendOrigin.TrimEnd('/'), stored.DeviceId,
                PublicKey.From(rsa).Fingerprint(), DateTimeOffset.FromUnixTimeSeconds(lease.CheckedAt), false);
            // Both signed-lease kinds fall through to return session.dat.
            report.SessionKind = stored.Locked ? "LockedSignedLease" : "StoredSignedLease";
        }
        paths.Add("identity/session.dat");
        return paths;
    }

    internal static OPSConfiguration ReadConfiguration(byte[] bytes)
    {
        // Field names are checked on this untyped form first, and the same bytes are then decoded
        // as the typed configuration.
        var raw = Wire.Decode<Dictionary<string, JsonElement>>(bytes);
        Shape(raw, "BackendOrigin", "TrustedKeys");
        var keys = Object(raw["TrustedKeys"]);
        // There must be between 1 and 32 trusted keys. Each key id must be non-blank and at most
        // 128 characters, and each value must hold exactly Modulus and Exponent.
        if (keys.Count is < 1 or > 32) throw Invalid();
        foreach (var item in keys)
        {
            if (string.IsNullOrWhiteSpace(item.Key) || item.Key.Length > 128) throw Invalid();
            Shape(Object(item.Value), "Modulus", "Exponent");
        }
        var config = Wire.Decode<OPSConfiguration>(bytes);
        if (config.BackendOrigin is null || config.BackendOrigin.Length > 2048 ||
            config.TrustedKeys is null || config.TrustedKeys.Values.Any(k => k is null)) throw Invalid();
        config.Validate();
        // Every modulus must begin with a byte whose high bit is set, so it carries no leading
        // zero byte.
        foreach (var key in config.TrustedKeys.Values)
            if (Convert.FromBase64String(key.Modulus)[0] < 0x80) throw Invalid();
        return config;
    }

    private static RSA ReadIdentity(string xml)
    {
        // Length is limited here and again in the reader, both at 16 * 1024 characters.
        if (string.IsNullOrEmpty(xml) || xml.Length > 16 * 1024) throw Invalid();
        // DTDs are prohibited and no resolver is set, so no external entities or documents are
        // fetched while loading.
        var document = new XmlDocument { XmlResolver = null };
        using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16 * 1024
        })) document.Load(reader);
        var root = document.DocumentElement;
        var names = new[] { "Modulus", "Exponent", "P", "Q", "DP", "DQ", "InverseQ", "D" };
        // Exactly eight child nodes are allowed. Whitespace or comment nodes count toward that
        // number and so cause rejection.
        if (root is null || root.Name != "RSAKeyValue" || root.NamespaceURI != "" ||
            root.Attributes.Count != 0 || root.ChildNodes.Count != names.Length) throw Invalid();
        var parts = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (XmlNode child in root.ChildNodes)
        {
            // Each child must be a plain element from the list, appearing once and holding a
            // single base64 text node.
            if (child is not XmlElement element || element.NamespaceURI != "" || element.Attributes.Count != 0 ||
                !names.Contains(element.Name) || parts.ContainsKey(element.Name) ||
                element.ChildNodes.Count != 1 || element.FirstChild!.NodeType != XmlNodeType.Text)
                throw Invalid();
            parts.Add(element.Name, Convert.FromBase64String(element.InnerText));
        }
        // Example: a 2048-bit modulus is 256 bytes and a 4096-bit one is 512, both in range. The
        // high-bit check means the modulus uses its full byte length. Exponent must be 1 to 4
        // bytes, and the six private parts 1 to 512 bytes each.
        if (parts["Modulus"].Length is < 256 or > 512 || parts["Modulus"][0] < 0x80 ||
            parts["Exponent"].Length is < 1 or > 4 || names.Skip(2).Any(n => parts[n].Length is < 1 or > 512))
            throw Invalid();
        // PersistKeyInCsp set to false keeps the imported key out of a persisted key container.
        var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        try
        {
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = parts["Modulus"], Exponent = parts["Exponent"],
                P = parts["P"], Q = parts["Q"], DP = parts["DP"], DQ = parts["DQ"],
                InverseQ = parts["InverseQ"], D = parts["D"]
            });
            // A fixed message is signed and then verified, proving that the private parts match
            // the public modulus and exponent.
            var proof = new byte[] { (byte)'J', (byte)'G', (byte)'7', (byte)'8' };
            var signature = rsa.SignData(proof, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!rsa.VerifyData(proof, signature, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1)) throw Invalid();
            return rsa;
        }
        catch
        {
            // On any failure the provider is disposed, so only a proven key leaves this method.
            rsa.Dispose();
            throw;
        }
        finally
        {
            // The decoded key bytes are zeroed whether the import succeeded or failed.
            foreach (var value in parts.Values) Array.Clear(value, 0, value.Length);
        }
    }

    /// <summary>
    /// Re-encodes a JSON element and decodes it as an object dictionary, so that Shape can check
    /// its keys.
    /// </summary>
    private static Dictionary<string, JsonElement> Object(JsonElement value) =>
        Wire.Decode<Dictionary<string, JsonElement>>(Wire.Encode(value));

    private static void Shape(Dictionary<string, JsonElement> value, params string[] fields)
    {
        // Matching the count and finding every listed name means the key set is exactly fields,
        // with no extras.
        if (value.Count != fields.Length || fields.Any(n => !value.ContainsKey(n))) throw Invalid();
    }

    private static bool IsFile(string path)
    {
        // A directory at the path is rejected rather than read as missing.
        if (Directory.Exists(path)) throw Invalid();
        return File.Exists(path);
    }

    private static bool Unix(long value) => value is >= 0 and <= MaxUnixSeconds;

    /// <summary>
    /// Only lowercase is accepted, so any uppercase hex digit fails.
    /// </summary>
    private static bool HexId(string value) =>
        value.Length == 64 && value.All(static c => "0123456789abcdef".Contains(c));

    private static InvalidDataException Invalid() =>
        new("Authentication state requires separate review");
}

/// <summary>
/// Persisted record of the last automatic diagnostic queued for one owner. A QueuedUtc of 0 is read
/// by Due as never queued.
/// </summary>
public sealed class AutomaticDiagnosticState
{
    public string Owner { get; set; } = "";
    public string Signal { get; set; } = "";
    /// <summary>Unix time, in seconds, the diagnostic was last queued.</summary>
    public long QueuedUtc { get; set; }
}

/// <summary>
/// Rate-limits automatic diagnostics for one owner at a time, with reads and writes of the cached
/// state serialized by gate.
/// </summary>
public sealed class AutomaticDiagnosticCadence
{
    private readonly IPrivateState store;
    private readonly DateTimeOffset started;
    private AutomaticDiagnosticState? state;
    private readonly object gate = new();

    public AutomaticDiagnosticCadence(IPrivateState store, DateTimeOffset started)
    {
        this.store = store;
        this.started = started;
    }

    private AutomaticDiagnosticState State(string owner)
    {
        // State is loaded from the store only on first use, and later calls reuse the cached
        // object.
        state ??= store.Read<AutomaticDiagnosticState>("diagnostic-auto.json")
            ?? new AutomaticDiagnosticState();
        // A different owner starts from an empty state in memory, and nothing is persisted until
        // Queued.
        if (state.Owner != owner) state = new AutomaticDiagnosticState { Owner = owner };
        return state;
    }

    public bool Due(string owner, string signal, bool active, DateTimeOffset now)
    {
        // Nothing is due for an empty owner, or within the first 30 seconds after started.
        if (owner == "" || now - started < TimeSpan.FromSeconds(30))
            return false;
        lock (gate)
        {
            var current = State(owner);
            var age = now.ToUnixTimeSeconds() - current.QueuedUtc;
            // A queue time more than 5 seconds in the future counts as a clock step back. The
            // reset is kept in memory only.
            if (current.QueuedUtc > now.ToUnixTimeSeconds() + 5)
            {
                // Clock regression is treated as unknown elapsed rather than immediate roll.
                current.QueuedUtc = now.ToUnixTimeSeconds();
                return false;
            }
            if (current.QueuedUtc == 0) return true;
            // Example: queued at 1000 while active with the same signal, a check at 1250 gives age
            // 250 and is not due, while at 1300 age 300 is due. When inactive with the same
            // signal, it waits until age 86400.
            if (age < 60) return false;
            return signal != current.Signal
                || active && age >= 300
                || age >= 86400;
        }
    }

    public void Queued(string owner, string signal, DateTimeOffset now)
    {
        // Owner must be non-empty, and signal may be at most 128 characters.
        if (owner == "" || signal.Length > 128) throw new InvalidDataException("Invalid automatic diagnostic state");
        lock (gate)
        {
            var next = new AutomaticDiagnosticState
            { Owner = owner, Signal = signal, QueuedUtc = now.ToUnixTimeSeconds() };
            // The store is written before the cache is replaced, so a failed write leaves the
            // previous state in memory.
            store.Write("diagnostic-auto.json", next);
            state = next;
        }
    }
}
