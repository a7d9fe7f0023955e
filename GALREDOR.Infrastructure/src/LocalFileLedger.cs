/*
 * Keeps a per-directory record of files by native file identity, hash and size, stored under the
 * root as ".ops-files" and encrypted with ProtectedData for the current user. Every write runs
 * through RecordCore, which reads the current ledger and edits a copy. It writes that copy to a
 * random staging file, flushes it, then moves or atomically replaces it into place, and it refuses
 * if the ledger file changed in the meantime. ReadCore accepts a ledger only when its stored root
 * and ledger identities match the real directory and file. Owns and EvidenceFor match entries by
 * identity, not path, and one static lock serializes ledger work across all instances.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GALREDOR.Core;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;
public sealed class LocalFileLedger
{
    /// <summary>
    /// Static, so it serializes ledger access across every instance in the process, whatever their
    /// roots.
    /// </summary>
    static readonly object gate=new();
    /// <summary>
    /// Fixed entropy mixed into every ProtectedData call; Protect and Unprotect must use the same
    /// bytes, or existing ledgers cannot be decrypted.
    /// </summary>
    static readonly byte[] entropy=System.Text.Encoding.UTF8.GetBytes("CYVATO.LocalFileOwnership.v1");
    /// <summary>
    /// Caches each entry's encoded JSON per FileEvidence instance, so entries kept in the list must
    /// not be mutated after encoding; RecordCore therefore adds fresh copies, not the caller's
    /// objects.
    /// </summary>
    static readonly ConditionalWeakTable<FileEvidence,byte[]> encodedEntries=[];
    /// <summary>
    /// The checkpoint callback, when given, receives "LedgerFlushed" after the staging file is
    /// flushed and "LedgerReplaced" after the ledger is swapped in.
    /// </summary>
    readonly string root;readonly Action<string>? checkpoint;
    public LocalFileLedger(string root,Action<string>? checkpoint=null){this.root=Path.GetFullPath(root);this.checkpoint=checkpoint;}
    /// <summary>
    /// True only when a ledger exists and some entry has the handle's identity; the entry's path
    /// and InstalledByOPS flag are not consulted.
    /// </summary>
    public bool Owns(Microsoft.Win32.SafeHandles.SafeFileHandle handle){var read=Read();var id=NativeFiles.Identity(handle);return read is not null&&read.Files.Any(f=>f.Identity==id);}
    internal FileEvidence EvidenceFor(string name)
    {
        // Accepts only a bare file name inside root, and never the ledger itself.
        if(Path.GetFileName(name)!=name||name==".ops-files")throw new IOException("Invalid local evidence path");
        lock(gate)
        {
            using var boundary=NativeFiles.PinAncestors(root,false);
            using var file=new FileStream(SafePaths.Resolve(root,name),FileMode.Open,FileAccess.Read,FileShare.Read);
            var identity=NativeFiles.Identity(file.SafeFileHandle);
            // Matching is by identity, so a renamed owned file is still found; SingleOrDefault
            // throws if two entries share the identity.
            var owned=(Read()?.Files??[]).SingleOrDefault(f=>f.Identity==identity);
            if(owned is null||!owned.InstalledByOPS)throw new IOException("Missing local ownership evidence");
            // The encode/decode round trip yields an independent copy, so setting Path to the
            // requested name leaves the ledger entry and its cached encoding untouched.
            var copy=Wire.Decode<FileEvidence>(Wire.Encode(owned));copy.Path=name;return copy;
        }
    }
    public void Record(string name,FileEvidence evidence)=>RecordCore(name,evidence,null,null);
    /// <summary>
    /// Stores the entry under the temporary name and drops stale checkpoint entries of target,
    /// keeping any whose identity equals previousIdentity.
    /// </summary>
    internal void RecordCheckpoint(string target,string temporary,FileEvidence evidence,string previousIdentity)=>RecordCore(temporary,evidence,target,previousIdentity);
    /// <summary>
    /// Passing name as the target and the evidence's own identity as previousIdentity is what makes
    /// RecordCore normalize stage aliases.
    /// </summary>
    internal void RecordFinal(string name,FileEvidence evidence)=>RecordCore(name,evidence,name,evidence.Identity);
    void NormalizeStageAliases(LocalOwnership value)
    {
        // Matches 150-character names made of 64 lowercase hex digits, ".stage.", 64 hex digits
        // and ".checkpoint.tmp" (64+7+64+15=150), and reduces each to its first 70 characters, the
        // "<64 hex>.stage" target name.
        var aliases=value.Files.Where(f=>f.Path.Length==150&&f.Path.Substring(64,7)==".stage."&&f.Path.EndsWith(".checkpoint.tmp",StringComparison.Ordinal)&&f.Path[..64].All(c=>c is>='0'and<='9'or>='a'and<='f')&&f.Path.Substring(71,64).All(c=>c is>='0'and<='9'or>='a'and<='f')).Select(f=>f.Path[..70]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach(var target in aliases)
        {
            var path=SafePaths.Resolve(root,target);if(!File.Exists(path))continue;
            // The identity of the file now at the target decides which ledger entry is final;
            // targets with no file, or with no entry of that identity, are left alone.
            using var file=ReadOnlyFilePin.Open(path);var identity=NativeFiles.Identity(file.SafeFileHandle);var final=value.Files.SingleOrDefault(f=>f.Identity==identity);
            if(final is null)continue;
            // Drops every entry with that identity, the target path itself and the target's
            // checkpoint entries whose files are gone, then re-adds one entry under the target
            // name with the final entry's data.
            value.Files.RemoveAll(f=>f.Identity==identity||f.Path.Equals(target,StringComparison.OrdinalIgnoreCase)||(f.Path.StartsWith(target+".",StringComparison.OrdinalIgnoreCase)&&f.Path.EndsWith(".checkpoint.tmp",StringComparison.Ordinal)&&CheckpointAbsent(f.Path)));
            value.Files.Add(new(){Path=target,Identity=final.Identity,Hash=final.Hash,Size=final.Size,InstalledByOPS=final.InstalledByOPS});
        }
    }
    void RecordCore(string name,FileEvidence evidence,string? checkpointTarget,string? previousIdentity)
    {
        using var measurement=PerformanceTrace.Measure(PerformanceStep.LocalLedgerWrite,0);
        if(Path.GetFileName(name)!=name||name==".ops-files")throw new IOException("Invalid local ledger path");
        // Only the wait for the lock is measured; the finally below releases it.
        using(PerformanceTrace.Measure(PerformanceStep.LocalLockWait,0))Monitor.Enter(gate);
        try
        {
            using var boundary=NativeFiles.PinAncestors(root,false);var ledger=Path.Combine(root,".ops-files");
            var current=Read();
            // Copies the Files list so that edits do not change the list held by the value Read
            // returned.
            var value=current is null
                ?new LocalOwnership()
                :new LocalOwnership{RootIdentity=current.RootIdentity,LedgerIdentity=current.LedgerIdentity,Files=new(current.Files)};
            // Runs only for RecordFinal-style calls, where target equals name and previousIdentity
            // equals the new identity.
            if(checkpointTarget==name&&previousIdentity==evidence.Identity)NormalizeStageAliases(value);
            if(checkpointTarget is not null)
            {
                if(Path.GetFileName(checkpointTarget)!=checkpointTarget||checkpointTarget==".ops-files")throw new IOException("Invalid checkpoint target");
                // Removes the target's checkpoint entries whose files no longer exist, except one
                // with previousIdentity; entries whose files still exist stay.
                value.Files.RemoveAll(f=>f.Identity!=previousIdentity&&f.Path.StartsWith(checkpointTarget+".",StringComparison.OrdinalIgnoreCase)&&f.Path.EndsWith(".checkpoint.tmp",StringComparison.Ordinal)&&CheckpointAbsent(f.Path));
            }
            // Captures the on-disk ledger so that Replace can verify it later; a ledger whose
            // identity differs from the one stored in the last read was replaced since then, and
            // the write is refused.
            var expected=File.Exists(ledger)?AtomicStateReplacement.Capture(ledger):null;
            if(expected is not null&&expected.Identity!=value.LedgerIdentity)throw new IOException("Ownership ledger changed before replacement");
            using(var directory=new DirectoryPin(root,false,false))value.RootIdentity=directory.Identity;
            // The random suffix plus CreateNew ensures an existing file is never reused as the
            // staging file.
            var staging=ledger+"."+Wire.RandomId()+".tmp";
            FileEvidence replacement;byte[] encoded;
            using(var stream=new FileStream(staging,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None))
            {
                // The staging file becomes the ledger, so its identity is recorded now; ReadCore
                // rejects a ledger whose own identity differs.
                value.LedgerIdentity=NativeFiles.Identity(stream.SafeFileHandle);
                evidence.Path=name;
                // Keeps at most one entry per identity and per case-insensitive path, so
                // re-recording a file replaces its old entry; the caller's evidence also gets its
                // Path set above.
                value.Files.RemoveAll(f=>f.Identity==evidence.Identity||f.Path.Equals(name,StringComparison.OrdinalIgnoreCase));
                value.Files.Add(new(){Path=name,Identity=evidence.Identity,Hash=evidence.Hash,Size=evidence.Size,InstalledByOPS=evidence.InstalledByOPS});
                encoded=ProtectedData.Protect(Encode(value),entropy,DataProtectionScope.CurrentUser);
                // The size is checked after encryption, against the same limit ReadCore enforces
                // before reading.
                if(encoded.Length>ContentCapacity.MetadataBytes)throw new IOException("Ownership ledger too large");
                measurement.AddBytes(encoded.Length);
                // Flush(true) pushes the data to disk before the swap, and the returned evidence
                // lets Replace check the staging file.
                stream.Write(encoded,0,encoded.Length);stream.Flush(true);replacement=Evidence(stream);
            }
            checkpoint?.Invoke("LedgerFlushed");
            // An existing ledger is swapped through AtomicStateReplacement against the captured
            // state; otherwise the staging file is just moved into place.
            if(expected is not null)AtomicStateReplacement.Replace(staging,ledger,replacement,expected);else File.Move(staging,ledger);
            // Registers the new bytes and the in-memory value under the same cache key ReadCore
            // uses.
            DecodedMetadataCache.Read("LocalOwnership",encoded,()=>value,4,ledger);checkpoint?.Invoke("LedgerReplaced");
        }
        finally{Monitor.Exit(gate);}
    }
    bool CheckpointAbsent(string name)
    {
        // Any existing file or directory counts as present; only not-found errors mean absent, and
        // other exceptions propagate.
        try{File.GetAttributes(SafePaths.Resolve(root,name));return false;}catch(FileNotFoundException){return true;}catch(DirectoryNotFoundException){return true;}
    }
    public static FileEvidence Evidence(FileStream file)
    {
        using var measurement=PerformanceTrace.Measure(PerformanceStep.LocalProtection,file.Length);
        // Flushes pending writes and rewinds so the hash covers the whole file, then restores the
        // caller's position.
        file.Flush();var position=file.Position;file.Position=0;
        var value=new FileEvidence{Identity=NativeFiles.Identity(file.SafeFileHandle),Size=file.Length,Hash=Wire.Hash(file)};
        file.Position=position;return value;
    }
    static byte[] Encode(LocalOwnership value)
    {
        using var memory=new MemoryStream();using var writer=new System.Text.Json.Utf8JsonWriter(memory);
        writer.WriteStartObject();writer.WriteString("RootIdentity",value.RootIdentity);writer.WriteString("LedgerIdentity",value.LedgerIdentity);writer.WriteStartArray("Files");
        // Each entry's JSON is fetched from or added to encodedEntries and written raw without
        // validation, so unchanged entries are not re-encoded on every write.
        foreach(var entry in value.Files)writer.WriteRawValue(encodedEntries.GetValue(entry,f=>Wire.Encode(f)),true);
        writer.WriteEndArray();writer.WriteEndObject();writer.Flush();return memory.ToArray();
    }
    public IReadOnlyList<string> RemoveOwnedFiles(IReadOnlyCollection<string> names)
    {
        // The safety scope is entered and RequireNoModEvidence runs before taking the lock and
        // before any deletion.
        using var privilege=ContentMutationSafety.Enter(root,root);ContentMutationSafety.RequireNoModEvidence(root);lock(gate)
        {
            var ledger=Read();var failures=new List<string>();if(ledger is null)return failures;using var boundary=NativeFiles.PinAncestors(root,false);
            // Only ledger entries whose path is among names (case-insensitive) are touched; names
            // that are not in the ledger are ignored.
            foreach(var owned in ledger.Files.Where(f=>names.Contains(f.Path,StringComparer.OrdinalIgnoreCase)))
            {
                // Missing files are skipped, not reported, and the ledger itself is not updated
                // here.
                var file=SafePaths.Resolve(root,owned.Path);if(!File.Exists(file))continue;
                // OwnedFilePin is built from the ledger entry and performs the delete; IO and
                // Win32 errors are collected as full paths, so the remaining files are still
                // processed.
                try{using var pin=new OwnedFilePin(file,owned);pin.Delete();}catch(Exception ex)when(ex is IOException or Win32Exception)
                {
                    failures.Add(file);
                }
            }
            return failures;
        }
    }
    public IReadOnlyList<string> RemoveOwned()
    {
        using var privilege=ContentMutationSafety.Enter(root,root);ContentMutationSafety.RequireNoModEvidence(root);lock(gate)return RemoveOwnedCore();
    }
    IReadOnlyList<string> RemoveOwnedCore()
    {
        var ledger=Read();
        var failures=new List<string>();
        if(ledger is null)return failures;
        // Monitor locks are reentrant, so taking gate again while RemoveOwned holds it does not
        // block.
        lock(gate)
        {
            using var boundary=NativeFiles.PinAncestors(root,false);
            foreach(var item in ledger.Files)
            {
                var file=SafePaths.Resolve(root,item.Path);
                if(!File.Exists(file))
                {
                    // A file missing under its recorded name is searched for by identity among
                    // root's top-level files; an empty string marks no match, and the entry is
                    // skipped.
                    file=Directory.EnumerateFiles(root).FirstOrDefault(candidate=>MatchesIdentity(candidate,item.Identity))??"";
                    if(file=="")continue;
                }
                try{using var pin=new OwnedFilePin(file,item);pin.Delete();}catch(Exception ex)when(ex is IOException or Win32Exception)
                {
                    failures.Add(file);
                }
            }
            // The ledger is deleted only after every owned file was removed, so a partial failure
            // keeps the record of the remaining files.
            if(failures.Count==0)
            {
                var ledgerFile=Path.Combine(root,".ops-files");
                FileEvidence evidence;using(var stream=new FileStream(ledgerFile,FileMode.Open,FileAccess.Read,FileShare.Read))evidence=Evidence(stream);
                // Refuses to delete a ledger file whose identity differs from the identity
                // recorded inside it.
                if(evidence.Identity!=ledger.LedgerIdentity)throw new IOException("Ledger identity changed");
                using var pin=new OwnedFilePin(ledgerFile,evidence);pin.Delete();
            }
            return failures;
        }
    }
    static bool MatchesIdentity(string path,string identity)
    {
        // Any IOException, including one from opening the file, yields false; other exception
        // types propagate.
        try{SafePaths.EnsureNoReparsePoints(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return NativeFiles.Identity(stream.SafeFileHandle)==identity;}catch(IOException){return false;}
    }
    LocalOwnership? Read(){lock(gate)return ReadCore();}
    internal LocalOwnership InspectFormat()
    {
        lock(gate)
        {
            var value=ReadCore(true)??throw new IOException("Missing ownership ledger");
            // Requires a Files list holding at most ContentCapacity.MaximumEntries entries.
            if(value.Files==null||value.Files.Count>ContentCapacity.MaximumEntries)throw new IOException("Invalid ownership ledger");
            var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var identities=new HashSet<string>(StringComparer.Ordinal);
            foreach(var item in value.Files)
            {
                // Each entry must be installed by OPS and have a bare, normalized,
                // case-insensitively unique name other than the ledger. It also needs a unique
                // identity of 1 to 128 characters and a non-negative size.
                if(item==null||!item.InstalledByOPS||string.IsNullOrEmpty(item.Path)||Path.GetFileName(item.Path)!=item.Path||item.Path==".ops-files"||ContentPath.Normalize(item.Path)!=item.Path||!paths.Add(item.Path)||string.IsNullOrEmpty(item.Identity)||item.Identity.Length>128||!identities.Add(item.Identity)||item.Size<0)throw new IOException("Invalid ownership ledger entry");
                // The hash is passed to AdministrationRules.Hash, whose result is not used here.
                AdministrationRules.Hash(item.Hash);
            }
            return value;
        }
    }
    LocalOwnership? ReadCore(bool inspectFormat=false)
    {
        using var measurement=PerformanceTrace.Measure(PerformanceStep.LocalState,0);var path=Path.Combine(root,".ops-files");
        // Returns null only when the ledger file does not exist.
        if(!File.Exists(path))return null;SafePaths.EnsureNoReparsePoints(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The size is capped before the buffer is allocated.
        if(stream.Length>ContentCapacity.MetadataBytes)throw new IOException("Ownership ledger too large");measurement.AddBytes(stream.Length);
        // Reads until the buffer is full; a stream that ends early throws EndOfStreamException.
        var bytes=new byte[(int)stream.Length];int total=0;while(total<bytes.Length){int read=stream.Read(bytes,total,bytes.Length-total);if(read==0)throw new EndOfStreamException();total+=read;}
        // InspectFormat decodes directly with PersistedFormat, while normal reads decrypt and
        // decode through DecodedMetadataCache.
        var value=inspectFormat?PersistedFormat.Decode<LocalOwnership>(ProtectedData.Unprotect(bytes,entropy,DataProtectionScope.CurrentUser)):DecodedMetadataCache.Read("LocalOwnership",bytes,()=>Wire.DecodeMetadata<LocalOwnership>(ProtectedData.Unprotect(bytes,entropy,DataProtectionScope.CurrentUser)),4,path);
        using var directory=new DirectoryPin(root,false,false);
        // Binds the ledger to this directory and this file, so a ledger copied from elsewhere, or
        // another file under the ledger name, is rejected.
        if(value.RootIdentity!=directory.Identity||value.LedgerIdentity!=NativeFiles.Identity(stream.SafeFileHandle))throw new IOException("Ownership ledger does not belong to this directory");
        return value;
    }
}
