/*
 * Validates the rollout status that devices report, projects each report against a verified
 * content plan into a per-device row, and reduces a pilot's devices to one summary row. Status is
 * the gate: Device and ReportedProgress run it before reading report fields, and Device calls
 * Complete only after it passed, so Complete can rely on distinct ids and profiles. Pilot maps
 * devices in id order through Device, then SummarizeCurrent keeps a single representative device.
 * The rest of the file holds limits for server transfer metrics and upload chunk sizes, RSA public
 * key transport with a fingerprint, and the data shapes for device enrollment, leases, content
 * manifests and application releases.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GALREDOR.Protocol;

public static class RolloutRules {
    public const int OfflineAfterSeconds=60;
    public const long MaximumBytes=long.MaxValue;

    /// <summary>
    /// Throws InvalidDataException at the first broken rule and returns nothing otherwise, so
    /// callers treat the throw as a rejected report. It accepts at most 128 targets and
    /// ContentCapacity.MaximumPackages packages.
    /// </summary>
    public static void Status(ClientStatus s) {
        var r=s.Rollout;
        if(r==null || r.Revision<0 || r.Targets==null || r.Targets.Count>128 || r.Packages==null || r.Packages.Count>ContentCapacity.MaximumPackages)
            throw new InvalidDataException("Invalid distribution report");
        AdministrationRules.Hash(r.SnapshotHash);
        // Target profiles must be unique exactly and package ids unique ignoring case;
        // SamePackages and Complete rely on this.
        if(r.Targets.Any(t=>t==null) || r.Packages.Any(p=>p==null)
            || r.Targets.Select(t=>t.Profile).Distinct(StringComparer.Ordinal).Count()!=r.Targets.Count
            || r.Packages.Select(p=>p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=r.Packages.Count)
            throw new InvalidDataException("Duplicate or missing distribution item");
        foreach(var t in r.Targets) {
            // Profiles must be exactly 32 lowercase hex characters; \A and \z anchor the whole
            // string, so a trailing newline is rejected too.
            if(t.Profile==null || !Regex.IsMatch(t.Profile,"\\A[0-9a-f]{32}\\z"))
                throw new InvalidDataException("Invalid private profile pseudonym");
            if(t.Kind!="SavedGames" && t.Kind!="DcsInstallation")
                throw new InvalidDataException("Invalid profile kind");
        }
        foreach(var v in r.Packages) { AdministrationRules.Id(v.Id); AdministrationRules.Hash(v.ManifestHash); }
        // Total and completed bytes are either both null or both set, and when set 0 <= completed
        // <= total. Comparisons against a null total are false, so an unknown total passes the
        // range checks.
        if(r.TotalBytes==null!=(r.CompletedBytes==null) || r.TotalBytes<0
            || r.TotalBytes>MaximumBytes
            || r.CompletedBytes<0 || r.CompletedBytes>r.TotalBytes)
            throw new InvalidDataException("Invalid distribution progress");
        // A rate is allowed only while the state is Downloading, and it must be finite,
        // non-negative and within the cap.
        if(r.NetworkBytesPerSecond is double rw
            && (double.IsNaN(rw) || double.IsInfinity(rw) || rw<0 || rw>1099511627776d
                || s.SyncState!="Downloading"))
            throw new InvalidDataException("Invalid network rate");
        if(s.ContentVersions==null || s.ContentVersions.Any(c=>c==null || c.Id==null)
            || !new[]{"Idle","Waiting","Checking","Downloading","WaitingForDcs","Installing","Complete","Paused","Error"}
                .Contains(s.SyncState))
            throw new InvalidDataException("Invalid rollout state");
        // Installed entries are keyed by upper-cased id plus profile, so two entries that differ
        // only in id case count as duplicates. Each entry's profile must also be one of the
        // reported targets.
        if(s.ContentVersions.Select(c=>c.Id.ToUpperInvariant()+"\n"+c.Profile).Distinct(StringComparer.Ordinal).Count()!=s.ContentVersions.Count
            || s.ContentVersions.Any(c=>!r.Targets.Any(t=>t.Profile==c.Profile)))
            throw new InvalidDataException("Unbound installed profile");
    }

    /// <summary>
    /// State keeps its default when the device was never seen or sent no schema 2 rollout. The
    /// Disabled check comes first, so a disabled row carries no progress.
    /// </summary>
    public static RolloutDevice Device(DeviceStatusView source,VerifiedContentPlan target) {
        var o=new RolloutDevice { DeviceId=source.DeviceId,LastSeenUtc=source.LastSeenUtc,
            OPSVersion=source.Status?.OPSVersion??"",LastSuccessfulSyncUtc=source.Status?.LastSuccessfulSyncUtc };
        if(source.Disabled) { o.State="Disabled";return o; }
        o.Offline=source.Stale;
        o.ContentWork=source.Status?.ContentWork;

        if(source.LastSeenUtc==null) return o;
        var s=source.Status;
        if(s==null || s.Schema!=2 || s.Rollout==null) return o;
        // A report that fails validation becomes an Error row with invalid_status rather than an
        // exception.
        try { Status(s); }
        catch(InvalidDataException) { o.State="Error"; o.ErrorCode="invalid_status"; return o; }
        var r=s.Rollout;
        o.ContentObservedUtc=s.RolloutObservedUtc ?? source.LastSeenUtc;
        // A different revision or snapshot hash still counts as the current plan when the package
        // id/hash set matches. Otherwise only the raw progress is attached.
        if((r.Revision!=target.Revision || r.SnapshotHash!=target.SnapshotHash)
            && !SamePackages(r,target)) { o.State="DifferentDistribution";o.ReportedProgress=ReportedProgress(source);return o; }
        o.Profiles=Wire.Decode<List<RolloutTargetProfile>>(Wire.Encode(r.Targets));
        o.ContentRevision=r.Revision;
        o.TotalBytes=r.TotalBytes;
        o.CompletedBytes=r.CompletedBytes;
        // Worked: 250 of 1000 bytes gives 25. A zero total gives 100 rather than dividing by zero.
        o.Percent=r.TotalBytes==null?null:r.TotalBytes==0?100:100d*r.CompletedBytes.Value/r.TotalBytes.Value;
        // A stale device shows no rate, even if its last report said Downloading.
        o.NetworkBytesPerSecond=source.Stale || s.SyncState!="Downloading"?null:r.NetworkBytesPerSecond;
        o.ErrorCode=s.ErrorCode;
        o.State=s.SyncState=="Idle"?"Waiting":s.SyncState;
        // The device's own Complete is accepted only after Complete checks it against the plan;
        // manifest lookup failures count as unverified.
        if(s.SyncState=="Complete") {
            bool complete; try { complete=Complete(s,target); }
            catch(InvalidDataException) { complete=false; }
            catch(ArgumentException) { complete=false; }
            if(!complete) { o.State="Incomplete"; o.ErrorCode="unverified_content"; }
        }
        return o;
    }

    /// <summary>
    /// Compares the plan's activation order and the report as sets of case-sensitive
    /// id+newline+hash strings. Example: plan {A:h1, B:h2} against report {B:h2, A:h1} is true,
    /// while a report that also holds C:h3 fails the count check.
    /// </summary>
    static bool SamePackages(ClientRollout report,VerifiedContentPlan plan) {
        var order=plan.Packages.ActivationOrder;
        var reported=new HashSet<string>(report.Packages.Select(r=>r.Id+"\n"+r.ManifestHash),StringComparer.Ordinal);
        return reported.Count==order.Count && order.All(p=>reported.Contains(p.Id+"\n"+p.ManifestHash));
    }

    public static ReportedRolloutProgress ReportedProgress(DeviceStatusView source) {
        var s=source.Status;
        // Returns null for disabled, never-seen, non-schema-2 or invalid reports. Status already
        // rejects a rate outside Downloading, so only staleness is checked here.
        if(source.Disabled || source.LastSeenUtc==null || s?.Schema!=2 || s.Rollout==null) return null;
        try { Status(s); }catch(InvalidDataException) { return null; }
        return new ReportedRolloutProgress { State=s.SyncState,Revision=s.Rollout.Revision,
            ObservedUtc=s.RolloutObservedUtc ?? source.LastSeenUtc.Value,TotalBytes=s.Rollout.TotalBytes,
            CompletedBytes=s.Rollout.CompletedBytes,NetworkBytesPerSecond=source.Stale
                ? null:s.Rollout.NetworkBytesPerSecond };
    }

    // A "Complete" report must consist of all packages of the plan and one installed
    // identifier/version/profile entry per active package and matching target.
    static bool Complete(ClientStatus report,VerifiedContentPlan plan) {
        var r=report.Rollout;
        var order=plan.Packages.ActivationOrder;
        // A null ErrorCode also fails, because only the empty string passes. A known total must
        // equal the completed bytes.
        if(report.ErrorCode!="" || r.TotalBytes!=null && r.TotalBytes!=r.CompletedBytes) return false;
        // Every plan package must be reported ready with the same id and manifest hash, and Livery
        // packages must also be active.
        if(r.Packages.Count!=order.Count || r.Packages.Any(p=>!p.Ready)
            || order.Any(p=>!r.Packages.Any(s=>s.Id==p.Id && s.ManifestHash==p.ManifestHash
                && (p.Type!="Livery" || s.Active)))) return false;
        // The active ids must be exactly the set that ForActivation yields for them, compared
        // ignoring case.
        var active=r.Packages.Where(p=>p.Active).Select(p=>p.Id).ToArray();
        if(!new HashSet<string>(plan.Packages.ForActivation(active).Select(p=>p.Id),StringComparer.OrdinalIgnoreCase)
            .SetEquals(active)) return false;
        var expected=new List<InstalledContent>();
        // Each active package expects one entry per reported target whose Kind equals its manifest
        // Target. For example, an active SavedGames package with two SavedGames targets expects
        // two entries, and having no such target makes the report incomplete.
        foreach(var id in active) {
            var p=plan.Packages.ReadManifest(id);
            var targets=r.Targets.Where(t=>t.Kind==p.Target).ToArray();
            if(targets.Length==0) return false;
            expected.AddRange(targets.Select(t=>new InstalledContent { Id=id,Version=p.Version,Profile=t.Profile }));
        }
        // Equal counts plus every expected entry being present means the installed list holds
        // nothing extra.
        return expected.Count==report.ContentVersions.Count
            && expected.All(e=>report.ContentVersions.Any(c=>c.Id==e.Id && c.Version==e.Version && c.Profile==e.Profile));
    }

    /// <summary>
    /// Devices are mapped in ordinal id order, and then SummarizeCurrent reduces them to one row.
    /// </summary>
    public static RolloutPilot Pilot(string subject,string name,IEnumerable<DeviceStatusView> devices,
            VerifiedContentPlan target) {
        var result=new RolloutPilot { Subject=subject,DisplayName=name };
        result.Devices=devices.OrderBy(d=>d.DeviceId,StringComparer.Ordinal)
            .Select(d=>Device(d,target)).ToList();
        SummarizeCurrent(result);
        return result;
    }

    public static void SummarizeCurrent(RolloutPilot result) {
        // A pilot already marked Disabled with no devices is left as is. Otherwise state and
        // totals are reset and rebuilt.
        if(result.Devices.Count==0 && result.State=="Disabled") return;
        result.State="Unknown";result.Percent=null;result.RemainingBytes=null;
        result.NetworkBytesPerSecond=null;
        if(result.Devices.Count==0) return;
        // Picks one device among enabled, seen devices: a known state before Unknown (false sorts
        // first), then the newest content or last-seen time, then the lowest id.
        var current=result.Devices.Where(d=>d.State!="Disabled" && d.LastSeenUtc!=null)
            .OrderBy(d=>d.State=="Unknown")
            .ThenByDescending(d=>d.ContentObservedUtc??d.LastSeenUtc)
            .ThenBy(d=>d.DeviceId,StringComparer.Ordinal).FirstOrDefault();
        // With no candidate, the pilot is Disabled only if every device is, and the device list is
        // emptied.
        if(current==null) {
            result.State=result.Devices.All(d=>d.State=="Disabled")?"Disabled":"Unknown";
            result.Devices.Clear();
            return;
        }
        result.Devices=new() { current };
        result.State=current.State;result.Percent=current.Percent;
        // This is null when either byte count is unknown, because lifted subtraction yields null.
        result.RemainingBytes=current.TotalBytes-current.CompletedBytes;
        // The rate is copied only from an online, downloading device.
        if(!current.Offline && current.State=="Downloading") result.NetworkBytesPerSecond=current.NetworkBytesPerSecond;
    }
}

public sealed class ServerTransferMetrics {
    public int Schema { get;set; }=1;
    public long ObservedUtc { get;set; }
    public double ProcessElapsedMilliseconds { get;set; }
    public long LimitBytesPerSecond { get;set; }
    public long Active { get;set; }
    public long Completed { get;set; }
    public long Failed { get;set; }
    public long Bytes { get;set; }
    public double BudgetWaitMilliseconds { get;set; }
    public double ResponseWriteMilliseconds { get;set; }
    public long ResponseWriteCalls { get;set; }
    public int ResponseBufferBytes { get;set; }
    public int WriteQuantumBytes { get;set; }

    /// <summary>
    /// Accepts only schema 1, with a positive time and limit, non-negative counters, buffer and
    /// write quantum sizes up to 1048576, and finite non-negative durations.
    /// </summary>
    public bool Valid() {
        return Schema==1 && ObservedUtc>0 && LimitBytesPerSecond>0 && Active>=0 && Completed>=0
            && Failed>=0 && Bytes>=0 && ResponseWriteCalls>=0 && ResponseBufferBytes>=0
            && ResponseBufferBytes<=1048576 && WriteQuantumBytes>=0
            && WriteQuantumBytes<=1048576
            && Finite(ProcessElapsedMilliseconds) && Finite(BudgetWaitMilliseconds)
            && Finite(ResponseWriteMilliseconds);
    }

    /// <summary>
    /// Rejects negative values as well as NaN and infinities.
    /// </summary>
    static bool Finite(double n) { return !double.IsNaN(n)&&!double.IsInfinity(n)&&n>=0; }
}

public static class UploadPolicy {
    public const int LegacyChunkBytes=1048576, MaximumChunkBytes=8388608,
        Workers=2;
    /// <summary>
    /// An advertised size of 0 selects the legacy chunk size. Any other value must lie within
    /// LegacyChunkBytes..MaximumChunkBytes and is returned unchanged: 4194304 stays 4194304, while
    /// 65536 throws.
    /// </summary>
    public static int ChunkBytes(int advertised) {
        if(advertised==0) return LegacyChunkBytes;
        if(advertised<LegacyChunkBytes || advertised>MaximumChunkBytes)
            throw new InvalidDataException("Invalid upload capability");
        return advertised;
    }
}

public sealed class PublicKey {
    public string Modulus { get;set; }="";
    public string Exponent { get;set; }="";

    /// <summary>
    /// Exports only the public parameters, as base64 strings.
    /// </summary>
    public static PublicKey From(RSA rsa) {
        var p=rsa.ExportParameters(false);
        return new PublicKey { Modulus=Convert.ToBase64String(p.Modulus),Exponent=Convert.ToBase64String(p.Exponent) };
    }

    /// <summary>
    /// Text lengths are capped before base64 decoding; then the decoded modulus must be 256 to 512
    /// bytes and the exponent 1 to 4 bytes. The caller owns the returned RSA and must dispose it.
    /// </summary>
    public RSA Open() {
        if(Modulus==null || Exponent==null
            || Modulus.Length>684 || Exponent.Length>8)
            throw new CryptographicException("Invalid public key");
        var modulus=Convert.FromBase64String(Modulus);
        var exponent=Convert.FromBase64String(Exponent);
        if(modulus.Length<256 || modulus.Length>512 || exponent.Length==0 || exponent.Length>4)
            throw new CryptographicException("Invalid public key.");
        var r=RSA.Create();
        r.ImportParameters(new RSAParameters { Modulus=modulus,Exponent=exponent });
        return r;
    }

    public string Fingerprint() {
        // Hashes the parameters re-exported from the imported key rather than the stored strings:
        // SHA-256 of the ASCII text "modulus:exponent" in base64, rendered by Wire.Hex. Open's
        // checks run first, so an invalid key throws instead of producing a fingerprint.
        using var r=Open();using var h=SHA256.Create();var p=r.ExportParameters(false);
        return Wire.Hex(h.ComputeHash(Encoding.ASCII.GetBytes(Convert.ToBase64String(p.Modulus)+":"+Convert.ToBase64String(p.Exponent))));
    }
}

public sealed class SignedDocument {
    public string KeyId { get;set; }="";
    public string Payload { get;set; }="";
    public string Signature { get;set; }="";
}

public sealed class DeviceLease {
    public int Schema { get;set; }=1;
    public string Issuer { get;set; }="";
    public string DeviceId { get;set; }="";
    public string Subject { get;set; }="";
    public string DeviceFingerprint { get;set; }="";
    public string DisplayName { get;set; }="";
    public long MembershipRevision { get;set; }
    public long CheckedAt { get;set; }
    public long OfflineUntil { get;set; }
    public long OnlineUntil { get;set; }
    public bool Authorized { get;set; }
    public bool IsAdmin { get;set; }
    public int FeatureSchema { get;set; }
    public long FeatureRevision { get;set; }
    public List<string> Features { get;set; }=new();
}

public sealed class BeginDevice { public PublicKey Key { get;set; }=new(); }

public sealed class DeviceChallenge {
    public string Id { get;set; }="";
    public string Nonce { get;set; }="";
    public long ExpiresAt { get;set; }
    public string ApprovalUrl { get;set; }="";
}

public sealed class DeviceProof {
    public string DeviceId { get;set; }="";
    public string ChallengeId { get;set; }="";
    public string Signature { get;set; }="";
}

public sealed class DeviceGrant {
    public string Status { get;set; }="";
    public string DeviceId { get;set; }="";
    /// <summary>
    /// Lease can be null, since no default is assigned.
    /// </summary>
    public SignedDocument Lease { get;set; }
}

public sealed class ManifestFile {
    public string Path { get;set; }="";
    public long Size { get;set; }
    public string Sha256 { get;set; }="";
    public string Blob { get;set; }="";
}

public sealed class ContentManifest {
    public int Schema { get;set; }=1;
    public string Id { get;set; }="";
    public string Name { get;set; }="";
    public string Version { get;set; }="";
    /// <summary>
    /// A Livery type makes Complete require the package to be active as well as ready.
    /// </summary>
    public string Type { get;set; }="Livery";
    /// <summary>
    /// Complete matches Target against a reported target's Kind, which Status limits to SavedGames
    /// or DcsInstallation.
    /// </summary>
    public string Target { get;set; }="SavedGames";
    public string Root { get;set; }="";
    public bool Required { get;set; }=true;
    public List<string> Dependencies { get;set; }=new();
    public List<string> Conflicts { get;set; }=new();
    public string DcsCompatibility { get;set; }="";
    public List<ManifestFile> Files { get;set; }=new();
    /// <summary>
    /// Pack and Rights are left out of serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public ContentPack Pack { get;set; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public ContentRights Rights { get;set; }
}

public sealed class AppRelease {
    public int Schema { get;set; }=1;
    public string Version { get;set; }="";
    public string Category { get;set; }="Optional";
    public string Changelog { get;set; }="";
    public ContentManifest Package { get;set; }=new();
    public ApplicationCompatibility Compatibility { get;set; }
    /// <summary>
    /// Assignment is left out of serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public AppAssignmentProof Assignment { get;set; }
}
