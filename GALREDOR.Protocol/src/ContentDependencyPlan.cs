/*
 * Turns a set of content manifests into a dependency-ordered package plan, and verifies the signed
 * snapshot that carries those manifests. VerifiedContentPlan.Verify checks the snapshot's
 * signature, schema, revision and hash. It then verifies each catalog entry as a signed manifest
 * and hands the manifests to ContentDependencyPlan.Create, which checks limits, relations and blob
 * sizes and sorts packages so each follows its dependencies. ForActivation and ForDeactivation cut
 * that order down to a closed subset. Verified plans live in a process-wide LRU cache guarded by
 * one lock. ContentPackRules decides which pack manifests apply under rollout and preview
 * settings.
 */
namespace GALREDOR.Protocol;
using GALREDOR.Core;

using System.Text.Json;

public sealed class ContentDependencyPlan {
    /// <summary>
    /// Encoded manifest bytes keyed by package id, compared case-insensitively; ReadManifest
    /// decodes a new object from them on every call.
    /// </summary>
    private readonly Dictionary<string,byte[]> manifests;
    private readonly Dictionary<string,PlannedContent> packages;
    /// <summary>
    /// Reverse edges: for each package id, the ids of packages listing it as a dependency; used by
    /// the sort and by the deactivation closure.
    /// </summary>
    private readonly Dictionary<string,List<string>> dependents;
    public static int MaximumPackages=>ContentCapacity.MaximumPackages;
    public static int MaximumRelations=>ContentCapacity.MaximumRelations;
    public IReadOnlyList<PlannedContent> ActivationOrder {get;}
    private ContentDependencyPlan(Dictionary<string,byte[]> manifests,Dictionary<string,PlannedContent> packages,Dictionary<string,List<string>> dependents,List<PlannedContent> order) {
        this.manifests=manifests; this.packages=packages; this.dependents=dependents;
        ActivationOrder=Array.AsReadOnly(order.ToArray());
    }
    /// <summary>
    /// Any failed check throws InvalidDataException, so a plan is returned only for a fully
    /// consistent catalog.
    /// </summary>
    public static ContentDependencyPlan Create(IReadOnlyCollection<ContentManifest> input) {
        if(input==null||input.Count>MaximumPackages) throw new InvalidDataException("Catalog limit");
        var raw=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
        var validated=new Dictionary<string,PlannedContent>(StringComparer.OrdinalIgnoreCase);
        var prepared=new List<ContentManifest>();
        var blobs=new Dictionary<string,long>(StringComparer.Ordinal);
        long relationCount=0;
        foreach(var m in input) {
            AdministrationRules.Manifest(m);
            // The running total is checked against the remaining budget rather than summed first;
            // with a cap of 1000 and 500 already counted, 300 dependencies plus 250 conflicts (550
            // > 500) is rejected.
            if(m.Dependencies.Count>MaximumPackages || m.Conflicts.Count>MaximumPackages || m.Dependencies.Count+m.Conflicts.Count>MaximumRelations-relationCount)
                throw new InvalidDataException("Catalog relation limit");
            relationCount+=m.Dependencies.Count+m.Conflicts.Count;
            // Planning continues on a copy decoded from these bytes and validated again, so the
            // stored bytes, the hash and the planned object all come from one encoding.
            var bytes=Wire.Encode(m);
            var copy=Wire.Decode<ContentManifest>(bytes);
            AdministrationRules.Manifest(copy);
            // "Application" packages are refused, and ids must be unique ignoring case, so "Maps"
            // and "maps" collide.
            if(copy.Type=="Application"||validated.ContainsKey(copy.Id)) throw new InvalidDataException("Invalid catalog package");
            ValidateRelations(copy.Id,copy.Dependencies); ValidateRelations(copy.Id,copy.Conflicts);
            raw.Add(copy.Id,bytes); validated.Add(copy.Id,new PlannedContent(copy,Wire.Hash(bytes))); prepared.Add(copy);
            foreach(var f in copy.Files) {
                // Files in different packages may share a blob name only if every use declares the
                // same size; blob names compare ordinally, unlike package ids.
                if(blobs.TryGetValue(f.Blob,out var existing)&&existing!=f.Size) throw new InvalidDataException("Conflicting catalog blob sizes");
                blobs[f.Blob]=f.Size;
            }
        }
        // Dependencies are resolved only after every manifest is loaded, so a package may depend
        // on one listed later in the input.
        var dependents=validated.Keys.ToDictionary(id=>id,_=>new List<string>(),StringComparer.OrdinalIgnoreCase);
        var remaining=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        for(int i=0;i<prepared.Count;i++) {
            var m=prepared[i];
            foreach(var dependency in m.Dependencies) { if(!validated.ContainsKey(dependency)) throw new InvalidDataException("Missing package dependency"); dependents[dependency].Add(m.Id); }
            // Naming any catalog package as a conflict invalidates the whole catalog, not just the
            // pair.
            if(m.Conflicts.Any(validated.ContainsKey)) throw new InvalidDataException("Conflicting catalog packages");
            // remaining counts the dependencies not yet placed; it hits zero once all of them are
            // in the order.
            remaining.Add(m.Id,m.Dependencies.Count);
        }
        ContentTargetRules.ValidateCatalogClaims(prepared);
        // Kahn's sort with a sorted ready set: the smallest ready id (ignoring case) goes next,
        // keeping the order deterministic; with B and C depending on A, the order is A, B, C.
        var ready=new SortedSet<string>(remaining.Where(p=>p.Value==0).Select(p=>p.Key),StringComparer.OrdinalIgnoreCase);
        var ordered=new List<PlannedContent>();
        while(ready.Count>0) {
            var id=ready.Min!;ready.Remove(id);ordered.Add(validated[id]);
            foreach(var p in dependents[id]) { if(--remaining[p]==0) ready.Add(p); }
        }
        // Packages on a cycle never reach zero remaining dependencies, so they are never placed
        // and the count falls short.
        if(ordered.Count!=validated.Count) throw new InvalidDataException("Cyclic dependencies");
        return new ContentDependencyPlan(raw,validated,dependents,ordered);
    }
    public ContentManifest ReadManifest(string id) {
        AdministrationRules.Id(id);
        if(!manifests.TryGetValue(id,out var b)) throw new InvalidDataException("Unknown package");
        return Wire.Decode<ContentManifest>(b);
    }
    /// <summary>
    /// Adds every transitive dependency through a breadth-first walk, then filters ActivationOrder
    /// so dependencies come first; requesting C where C needs B and B needs A yields A, B, C.
    /// </summary>
    public IReadOnlyList<PlannedContent> ForActivation(IEnumerable<string> requested) {
        var selected=Selection(requested); var pending=new Queue<string>(selected);
        while(pending.Count>0) foreach(var dependency in packages[pending.Dequeue()].Dependencies) if(selected.Add(packages[dependency].Id)) pending.Enqueue(packages[dependency].Id);
        return Array.AsReadOnly(ActivationOrder.Where(p=>selected.Contains(p.Id)).ToArray());
    }
    /// <summary>
    /// Widens the request with every active package depending on it, directly or transitively, and
    /// returns them in reverse activation order so dependents go before what they use.
    /// </summary>
    public IReadOnlyList<PlannedContent> ForDeactivation(IEnumerable<string> active,IEnumerable<string> requested) {
        var activeSet=Selection(active); var selected=Selection(requested);
        if(selected.Any(id=>!activeSet.Contains(id))) throw new InvalidDataException("Requested package is not active");
        // Every active package must have all its dependencies active as well, or the call fails
        // before any closure is computed.
        foreach(var id in activeSet) if(packages[id].Dependencies.Any(d=>!activeSet.Contains(d))) throw new InvalidDataException("Active set has missing dependencies");
        var pending=new Queue<string>(selected);
        while(pending.Count>0) foreach(var dependent in dependents[pending.Dequeue()]) if(activeSet.Contains(dependent)&&selected.Add(dependent)) pending.Enqueue(dependent);
        // With A, B and C active and C needing B needing A, deactivating A returns C, B, A.
        return Array.AsReadOnly(ActivationOrder.Reverse().Where(p=>selected.Contains(p.Id)).ToArray());
    }
    /// <summary>
    /// Resolves ids to the catalog's spelling; rejects null, more than MaximumPackages entries,
    /// unknown ids and ids that repeat, even if only their case differs.
    /// </summary>
    private HashSet<string> Selection(IEnumerable<string> requested) {
        if(requested==null) throw new InvalidDataException("Missing package selection");
        var selected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int count=0;
        foreach(var raw in requested) {
            if(++count>MaximumPackages) throw new InvalidDataException("Selection limit");
            AdministrationRules.Id(raw); if(!packages.TryGetValue(raw,out var p)||!selected.Add(p.Id)) throw new InvalidDataException("Unknown or duplicate selected package");
        }
        return selected;
    }
    /// <summary>
    /// Rejects a relation naming its owner or repeating an id, ignoring case; an empty list passes.
    /// </summary>
    private static void ValidateRelations(string owner,IReadOnlyCollection<string> relations) {
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var r in relations) if(r.Equals(owner,StringComparison.OrdinalIgnoreCase)||!seen.Add(r)) throw new InvalidDataException("Self or duplicate package relation");
    }
}
/// <summary>
/// Payload of the signed snapshot; Verify accepts only Schema 1 and a Revision at or above the
/// caller's minimum.
/// </summary>
public sealed class ContentSetSnapshot {
    public int Schema {get;set;}=1;
    public long Revision {get;set;}
    public List<SignedDocument> Catalog {get;set;}=new();
}
public sealed class VerifiedContentPlan {
    /// <summary>
    /// Cache state shared by all callers and guarded by cacheGate; cachedBytes is the sum of the
    /// Bytes of the entries held.
    /// </summary>
    private static readonly object cacheGate=new(); private static long cachedBytes;
    private sealed class CachedPlan {internal string Key="";internal VerifiedContentPlan Value=null!;internal long Bytes;}
    private static readonly Dictionary<string,LinkedListNode<CachedPlan>> cachedPlans=new(StringComparer.Ordinal);
    private static readonly LinkedList<CachedPlan> cacheOrder=new();
    private const long MaximumCachedBytes=128L*1024*1024;
    private readonly byte[] signedSnapshot;
    private readonly IReadOnlyDictionary<string,byte[]> signedPackages;
    public long Revision {get;}
    public string SnapshotHash {get;}
    public ContentDependencyPlan Packages {get;}
    /// <summary>
    /// The snapshot is kept as encoded bytes, and ReadDocument decodes a new object from them each
    /// time.
    /// </summary>
    private VerifiedContentPlan(long revision,string hash,ContentDependencyPlan packages,SignedDocument snapshot,IReadOnlyDictionary<string,byte[]> documents) {
        (Revision,SnapshotHash,Packages)=(revision,hash,packages);signedSnapshot=Wire.Encode(snapshot);signedPackages=documents;
    }
    public SignedDocument ReadDocument()=>Wire.Decode<SignedDocument>(signedSnapshot);
    public SignedDocument ReadPackageDocument(string id) {
        AdministrationRules.Id(id);
        if(!signedPackages.TryGetValue(id,out var bytes)) throw new InvalidDataException("Unknown package"); return Wire.Decode<SignedDocument>(bytes);
    }
    /// <summary>
    /// A revision below minimumRevision fails; at exactly that revision, a given knownSnapshotHash
    /// must match the payload hash.
    /// </summary>
    public static VerifiedContentPlan Verify(SignedDocument document,IReadOnlyDictionary<string,PublicKey> keys,long minimumRevision=0,string? knownSnapshotHash=null) {
        if(minimumRevision<0) throw new ArgumentOutOfRangeException(nameof(minimumRevision));
        if(knownSnapshotHash!=null) AdministrationRules.Hash(knownSnapshotHash);
        var documentBytes=Wire.Encode(document); var keyBytes=Wire.Encode(keys);
        // The key covers the document and the key set, so the same document under other keys is
        // verified again.
        var cacheKey=Wire.Hash(documentBytes)+":"+Wire.Hash(keyBytes);
        lock(cacheGate) {
            if(cachedPlans.TryGetValue(cacheKey,out var cached)) {
                var value=cached.Value.Value;
                // The key does not include the caller's revision and hash limits, so a cached plan
                // still faces these checks.
                if(value.Revision<minimumRevision||(value.Revision==minimumRevision&&knownSnapshotHash!=null&&value.SnapshotHash!=knownSnapshotHash)) throw new InvalidDataException("Stale or contradictory content snapshot");
                // Moving the node to the end marks it most recently used; eviction takes from the
                // front.
                cacheOrder.Remove(cached);cacheOrder.AddLast(cached);return value;
            }
        }
        // Verification runs outside the lock on freshly decoded inputs; if two threads verify the
        // same document, the later one finds the key present and adds nothing.
        var result=VerifyUncached(Wire.Decode<SignedDocument>(documentBytes),Wire.DecodeMetadata<Dictionary<string,PublicKey>>(keyBytes),minimumRevision,knownSnapshotHash);
        // Cost is four times the document size plus the key size: a 1 MiB document with 2 KiB of
        // keys costs 4 MiB plus 2 KiB. Anything above 128 MiB is never cached.
        long cost=documentBytes.Length*4L+keyBytes.Length;
        if(cost<=MaximumCachedBytes) lock(cacheGate) { if(!cachedPlans.ContainsKey(cacheKey)) {
            // Evicts least recently used entries until fewer than 32 remain and the new cost fits
            // the byte budget.
            while(cachedPlans.Count>=32||cachedBytes+cost>MaximumCachedBytes) {var victim=cacheOrder.First!;cacheOrder.RemoveFirst();cachedPlans.Remove(victim.Value.Key);cachedBytes-=victim.Value.Bytes;}
            var node=cacheOrder.AddLast(new CachedPlan{Key=cacheKey,Value=result,Bytes=cost});cachedPlans.Add(cacheKey,node);cachedBytes+=cost;
        }}
        return result;
    }
    private static VerifiedContentPlan VerifyUncached(SignedDocument document,IReadOnlyDictionary<string,PublicKey> keys,long minimumRevision,string? knownSnapshotHash) {
        var set=Wire.Verify<ContentSetSnapshot>(document,keys); var payload=Convert.FromBase64String(document.Payload);
        // The raw payload must carry Schema, Revision and Catalog with these JSON types, so
        // property defaults such as Schema 1 or an empty list cannot stand in for absent fields.
        using(var json=JsonDocument.Parse(payload)) {var r=json.RootElement;if(!r.TryGetProperty("Schema",out var sj)||sj.ValueKind!=JsonValueKind.Number||!r.TryGetProperty("Revision",out var rj)||rj.ValueKind!=JsonValueKind.Number||!r.TryGetProperty("Catalog",out var cj)||cj.ValueKind!=JsonValueKind.Array) throw new InvalidDataException("Content snapshot requires explicit schema, revision and catalog");}
        if(set.Schema!=1||set.Revision<minimumRevision||set.Catalog==null||set.Catalog.Count>ContentDependencyPlan.MaximumPackages) throw new InvalidDataException("Invalid or stale content snapshot");
        // The hash is over the signed payload bytes, so one revision with different content is
        // caught even if the manifests decode alike.
        var hash=Wire.Hash(payload); if(set.Revision==minimumRevision&&knownSnapshotHash!=null&&hash!=knownSnapshotHash) throw new InvalidDataException("Different content at an already known revision");
        // Each catalog entry must verify against the same key set as the snapshot.
        var manifests=set.Catalog.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();
        var plan=ContentDependencyPlan.Create(manifests);
        var verifiedDocuments=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
        // Index i pairs each manifest with its own signed document; Create has already rejected
        // duplicate ids, so Add cannot collide here.
        for(int i=0;i<manifests.Length;i++) verifiedDocuments.Add(manifests[i].Id,Wire.Encode(set.Catalog[i]));
        return new VerifiedContentPlan(set.Revision,hash,plan,document,verifiedDocuments);
    }
}
public sealed class ContentPack {
    public string Id {get;set;}="";
    public string Name {get;set;}="";
    /// <summary>
    /// Kind, RolloutEnabled and PreviewSubject are left out of written JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string? Kind {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public bool? RolloutEnabled {get;set;}
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string? PreviewSubject {get;set;}
}
public static class ContentPackRules {
    /// <summary>
    /// A manifest with no pack, or a pack not explicitly disabled, is available; a disabled pack is
    /// available only to its preview subject.
    /// </summary>
    public static bool Available(ContentManifest m,string? subject=null)=>m.Pack?.RolloutEnabled!=false||(subject!=null&&m.Pack!.PreviewSubject==subject);
    /// <summary>
    /// Starts from released groups available to everyone and drops groups absent from current. It
    /// then swaps in a current group only if every manifest in it is available to the subject. A
    /// released v1 and a current disabled v2 previewed by "s" give v2 to "s" and v1 to everyone
    /// else.
    /// </summary>
    public static ContentManifest[] Project(IEnumerable<ContentManifest> current,IEnumerable<ContentManifest> released,string? subject=null) {
        var applied=released.Where(m=>Available(m)).GroupBy(Key).ToDictionary(g=>g.Key,g=>g.ToArray());
        var desired=current.GroupBy(Key).ToArray();var present=new HashSet<string>(desired.Select(g=>g.Key));
        foreach(var key in applied.Keys.Where(k=>!present.Contains(k)).ToArray()) applied.Remove(key);
        foreach(var g in desired) if(g.All(m=>Available(m,subject))) applied[g.Key]=g.ToArray();
        var result=applied.Values.SelectMany(g=>g).ToArray(); DistributionRules.Catalog(result); return result;
    }
    public static List<SignedDocument> ProjectDocuments(IEnumerable<SignedDocument> current,IEnumerable<SignedDocument> released,IReadOnlyDictionary<string,PublicKey> keys,string? subject=null) {
        var pairs=current.Select(d=>(Document:d,Manifest:Wire.Verify<ContentManifest>(d,keys))).ToArray();
        // A null released list falls back to current.
        var releasedPairs=(released??current).Select(d=>(Document:d,Manifest:Wire.Verify<ContentManifest>(d,keys))).ToArray();
        var projected=Project(pairs.Select(p=>p.Manifest),releasedPairs.Select(p=>p.Manifest),subject);
        // Documents are keyed by id and version; when both lists hold a pair, the current document
        // wins because it comes first.
        var documents=pairs.Concat(releasedPairs).GroupBy(p=>p.Manifest.Id+":"+p.Manifest.Version).ToDictionary(g=>g.Key,g=>g.First().Document);
        return projected.Select(m=>documents[m.Id+":"+m.Version]).ToList();
    }
    /// <summary>
    /// The prefixes keep pack ids and package ids apart, so a pack and a package with the same id
    /// form separate groups.
    /// </summary>
    public static string Key(ContentManifest m)=>m.Pack==null?"package:"+m.Id:"pack:"+m.Pack.Id;
    /// <summary>
    /// Without a pack kind, a Mod whose every file path (after Root) has a "Liveries" segment
    /// counts as Livery: Root "aircraft" with "Liveries/red.png" gives "aircraft/Liveries/red.png".
    /// </summary>
    public static string Kind(ContentManifest m)=>m.Pack?.Kind??(m.Type=="Mod"&&m.Files.Count>0&&m.Files.All(f=>(m.Root+"/"+f.Path).Split('/').Any(part=>part.Equals("Liveries",StringComparison.OrdinalIgnoreCase)))?"Livery":m.Type);
    public static string Name(ContentManifest m)=>m.Pack?.Name??m.Name;
    public static void Validate(ContentPack pack) {
        AdministrationRules.Id(pack.Id);
        // RolloutEnabled false requires a preview subject, and a preview subject requires false;
        // null or true without a subject passes.
        if(pack.RolloutEnabled==false&&pack.PreviewSubject==null||pack.RolloutEnabled!=false&&pack.PreviewSubject!=null) throw new InvalidDataException("Invalid rollout preview binding");
        if(pack.PreviewSubject!=null&&(pack.PreviewSubject.Length==0||pack.PreviewSubject.Length>120||pack.PreviewSubject.Any(char.IsControl))) throw new InvalidDataException("Invalid preview owner");
        if(pack.Kind!=null&&pack.Kind!="Livery"&&pack.Kind!="Mod"&&pack.Kind!="Mission") throw new InvalidDataException("Invalid content pack kind");
        if(string.IsNullOrWhiteSpace(pack.Name)||pack.Name.Length>120||pack.Name.Any(char.IsControl)) throw new InvalidDataException("Invalid content pack name");
    }
    public static void Catalog(IEnumerable<ContentManifest> packages) {
        // Manifests sharing a pack id, ignoring case, must agree on name, kind, rollout flag and
        // preview subject; names and kinds compare ordinally, so a case difference counts as a
        // conflict.
        foreach(var g in packages.Where(m=>m.Pack!=null).GroupBy(m=>m.Pack!.Id,StringComparer.OrdinalIgnoreCase)) {
            if(g.Select(m=>m.Pack!.Name).Distinct(StringComparer.Ordinal).Count()==1&&g.Select(m=>m.Pack!.Kind).Distinct(StringComparer.Ordinal).Count()==1&&g.Select(m=>m.Pack!.RolloutEnabled).Distinct().Count()==1&&g.Select(m=>m.Pack!.PreviewSubject).Distinct().Count()==1) continue;
            throw new InvalidDataException("Conflicting content pack metadata");
        }
    }
}
public sealed class ContentRights {
    public int Schema {get;set;}=1;
    public string Creator {get;set;}="";
    public string Source {get;set;}="";
    public string DistributionBasis {get;set;}="";
    public bool ConfirmedForCYVATO {get;set;}
    public string Notice {get;set;}="";
}
