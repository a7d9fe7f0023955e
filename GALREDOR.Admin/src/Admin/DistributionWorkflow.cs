/*
 * Keeps one livery distribution job on disk and drives it through a server draft upload to
 * publication. Approve checks a prepared manifest and stores the job. Continue later reconciles it
 * with the server, re-verifies the source folder, uploads missing blob ranges in chunks and
 * publishes. DiscardStopped retires a job that is not mid-flight. Each of these three holds an
 * exclusive lock file while it reads and writes the job record. Phases are saved before the server
 * step that follows them, so an interrupted run can resume or be reconciled.
 */
using System.IO;
using System.Text.Json;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
namespace GALREDOR.Admin;
internal sealed class DistributionWorkflow
{
    internal const string StateName = "distribution-job.json";
    private readonly IPrivateState store;
    private readonly string lockPath;
    private readonly string origin, subject;
    private readonly ServerApi api;
    private readonly IReadOnlyDictionary<string,PublicKey> keys;
    internal DistributionWorkflow(IPrivateState store,string root,ServerApi api,string origin,string subject,IReadOnlyDictionary<string,PublicKey> keys)
    { this.store=store; this.api=api; this.origin=origin; this.subject=subject; this.keys=keys; lockPath=Path.Combine(root,"distribution.lock"); }
    /// <summary>
    /// FileShare.None makes a second open of the lock file fail while this stream is held;
    /// disposing the returned stream releases it.
    /// </summary>
    private FileStream Lock() { PrivateState.Check(lockPath); return new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
    internal DistributionJob? Read() => store.Read<DistributionJob>(StateName);
    /// <summary>
    /// Rejects a stored job that was written for another origin, another subject, or with an
    /// invalid request.
    /// </summary>
    internal DistributionJob? ReadBound()
    {
        var job=Read(); if(job!=null) Validate(job);
        return job;
    }
    /// <summary>
    /// Attention and Conflict still count as active, so they block a new approval until discarded.
    /// </summary>
    internal static bool Active(DistributionJob? job) =>
        job!=null && job.Phase!="Completed" && job.Phase!="Discarded";
    internal void Approve(PreparedContent prepared,string displayName)
    {
        using var gate=Lock();
        // A pending batch draft blocks single approval.
        if(BatchWorkflow.Open(store.Read<BatchJob>("distribution-batch.json")))
            throw new ImportProblem("Bitte den Gesamtentwurf zuerst abschließen oder zurücksetzen.");
        if(Active(Read())) throw new ImportProblem("Ein freigegebener Verteilauftrag ist noch vorhanden. Erst dessen Ergebnis klären.");
        // The encode/decode round trip yields a separate manifest, so renaming it leaves
        // prepared.Manifest untouched.
        var copy=Wire.Decode<ContentManifest>(Wire.Encode(prepared.Manifest));
        copy.Name=displayName.Trim();
        // After trimming, the name must be 1 to 120 characters with no control characters.
        if(copy.Name.Length is 0 or >120 || copy.Name.Any(char.IsControl))
            throw new ImportProblem("Bitte einen lesbaren Paketnamen mit höchstens 120 Zeichen eingeben.");
        try
        { ContentRightsRules.Require(copy,prepared.RightsEvidence,true); }
        catch(InvalidDataException){ throw new ImportProblem("Die optionalen Hinweise enthalten ungültige oder zu lange Angaben."); }
        // The random Id later serves as the draft id on the server and as the key for finding the
        // receipt.
        DraftRequest request=new(){Id=Wire.RandomId(),BaseRevision=prepared.BaseRevision,Manifest=copy,RightsEvidence=prepared.RightsEvidence};
        AdministrationRules.Draft(request);
        if(copy.Type!="Livery"||String.IsNullOrWhiteSpace(subject)) throw new InvalidDataException();
        PrivateState.Check(prepared.Source);
        // The full path is stored so later runs resolve the source independently of the current
        // directory.
        store.Write(StateName,new DistributionJob{Origin=origin,Subject=subject,Source=Path.GetFullPath(prepared.Source),Request=request});
    }
    internal void DiscardStopped()
    {
        using var gate=Lock();
        var job=Read(); if(job==null) return;
        Validate(job);
        // Approved, Checking, Uploading and Publishing are refused, because the server may already
        // hold or publish the draft; inactive jobs, including Completed ones, are marked
        // Discarded.
        if(Active(job)&&job.Phase is not "Attention" and not "Conflict")
            throw new ImportProblem("Der freigegebene Auftrag muss zuerst mit dem Server abgeglichen werden. Eine mögliche Veröffentlichung wird nicht verworfen.");
        job.Phase="Discarded"; store.Write(StateName,job);
    }
    private void Validate(DistributionJob job)
    {
        if(job.Schema!=1||job.Origin!=origin||job.Subject!=subject||job.Request.Manifest.Type!="Livery")
            throw new ImportProblem("Der gespeicherte Auftrag gehört zu einer anderen Anmeldung oder Serververbindung.");
        AdministrationRules.Draft(job.Request);
        if(job.Phase is not ("Approved" or "Checking" or "Uploading" or "Publishing" or "Completed" or "Attention" or "Conflict" or "Discarded"))
            throw new InvalidDataException();
    }
    internal async Task Continue(CancellationToken ct,Action<string,double?>report,Action<PublicationTransferProgress>? transfer=null)
    {
        using var gate=Lock();
        var job=await Task.Run(()=>ReadBound(),ct);
        if(!Active(job)) return;
        void SavePhase(string phase){job.Phase=phase;store.Write(StateName,job);report(phase,null);}
        // These phases are not retried here; they are only reported until the job is discarded.
        if(job.Phase is "Attention" or "Conflict"){report(job.Phase,null);return;}
        try
        {
            ct.ThrowIfCancellationRequested();
            // The response is ignored; the call only matters in that a server error surfaces as an
            // exception before any state changes.
            await api.Bytes("GET","/api/v1/admin/access",null,ct);
            var repository=await api.Send<RepositoryView>("GET","/api/v1/admin/repository?history=paged",null,ct);
            var completed=repository.History.SingleOrDefault(p=>p.RequestId==job.Request.Id);
            // With paged history, the receipt lookup replaces the in-page match, since the page
            // may not contain this request.
            if(repository.HistoryPaged)
                completed=(await api.Send<PublicationLookup>("GET","/api/v1/admin/receipts/"+job.Request.Id,null,ct)).Publication;
            // A publish that succeeded in an earlier, interrupted run is recognised here and
            // completed without uploading again.
            if(completed!=null){Complete(job,completed);report("Completed",100);return;}
            // Another publication moved the repository past the approved base, so this draft can
            // no longer apply.
            if(repository.Revision!=job.Request.BaseRevision){SavePhase("Conflict");return;}
            SavePhase("Checking");
            await Task.Run(()=>VerifySources(job,ct),ct);
            SavePhase("Uploading");
            report("AwaitingServer",null);
            var draft=await api.Send<DraftView>("POST","/api/v1/admin/drafts",job.Request,ct);
            // The server's echoed request must hash identically to the stored one and belong to
            // this subject.
            if(Wire.Hash(Wire.Encode(draft.Request))!=Wire.Hash(Wire.Encode(job.Request))||
                draft.Owner!=subject)
                throw new InvalidDataException("Unexpected draft");
            // Manifest files that share a blob collapse to one entry. For example, three files
            // where two share a hash give two uploads.
            var files=job.Request.Manifest.Files.GroupBy(f=>f.Blob).Select(g=>g.First()).ToDictionary(f=>f.Blob);
            if(draft.Blobs.Count!=files.Count||draft.Blobs.Select(b=>b.Hash).Distinct().Count()!=files.Count)
                throw new InvalidDataException("Incomplete blob inventory");
            foreach(var blob in draft.Blobs)
            {
                // Each resume offset must lie within 0..Size, and a blob marked complete must sit
                // exactly at Size.
                if(!files.TryGetValue(blob.Hash,out var fileInfo)||
                    blob.Offset<0||blob.Offset>fileInfo.Size||(blob.Complete&&blob.Offset!=fileInfo.Size))
                    throw new InvalidDataException("Invalid resume offset");
            }
            // Progress starts from the server offsets. With total 1000 and 400 bytes already held,
            // the first report is 40%.
            long total=files.Values.Sum(f=>f.Size),done=draft.Blobs.Sum(b=>b.Offset);
            object progressGate=new();
            var meter=new PublicationTransferMeter(null);
            // Counts manifest files per blob, so the file counter advances by 2 when a blob shared
            // by two files completes.
            var fileWeights=job.Request.Manifest.Files.GroupBy(f=>f.Blob).ToDictionary(g=>g.Key,g=>g.Count());
            int totalFiles=fileWeights.Values.Sum();
            meter.FileCounts=()=>(draft.Blobs.Where(b=>b.Complete).Sum(b=>fileWeights[b.Hash]),totalFiles);
            report("Uploading",total==0?100:100d*done/total); transfer?.Invoke(meter.Sample(done,total,0));
            int chunkBytes=UploadPolicy.ChunkBytes(draft.MaximumChunkBytes);
            // Captured so progress callbacks run synchronously on the caller's context even though
            // uploads continue on other threads.
            var callbackContext=SynchronizationContext.Current;
            async Task Upload(BlobProgress blob,CancellationToken token)
            {
                var file=files[blob.Hash];
                using var input=Open(job.Source,file);
                // The whole file is rehashed before resuming, so appending to a partial upload
                // from changed content is refused.
                if(input.Length!=file.Size||await Task.Run(()=>Wire.Hash(input),token)!=file.Sha256)
                    throw new InvalidDataException("Source changed");
                input.Position=blob.Offset;
                while(true)
                {
                    token.ThrowIfCancellationRequested();
                    // The last chunk is shortened to what remains. With a 10 MiB file, 4 MiB
                    // chunks and offset 8 MiB, 2 MiB are sent. An empty file sends one empty chunk
                    // that must come back complete.
                    var chunk=new byte[(int)Math.Min(chunkBytes,file.Size-input.Position)];
                    int read=0;
                    while(read<chunk.Length)
                    {
                        int n=await input.ReadAsync(chunk,read,chunk.Length-read,token);
                        // Zero bytes before the chunk is full means the file shrank after the size
                        // check.
                        if(n==0)throw new EndOfStreamException(); read+=n;
                    }
                    var response=await api.Bytes("PUT","/api/v1/admin/drafts/"+job.Request.Id+"/blobs/"+blob.Hash+"?offset="+blob.Offset,chunk,token);
                    var progress=Wire.Decode<BlobProgress>(response);
                    long next=blob.Offset+chunk.Length;
                    // The receipt must advance the offset by exactly the chunk length and report
                    // Complete only at the file size.
                    if(progress.Hash!=blob.Hash||progress.Offset!=next||
                        progress.Complete!=(next==file.Size))
                        throw new InvalidDataException("Invalid upload receipt");
                    // Updating the draft's own BlobProgress objects is what the FileCounts lambda
                    // reads.
                    blob.Offset=progress.Offset;blob.Complete=progress.Complete;
                    void Record()
                    {
                        // Two uploads can run at once, so the shared done counter and meter are
                        // updated under this lock.
                        lock(progressGate)
                        {
                            done+=chunk.Length;
                            report("Uploading",total==0?100:100d*done/total);
                            transfer?.Invoke(meter.Sample(done,total,chunk.Length));
                        }
                    }
                    if(callbackContext==null)
                        Record();
                    else
                        callbackContext.Send(_=>Record(),null);
                    if(blob.Complete)break;
                }
            }
            // Only incomplete blobs are uploaded, with 2 passed as the concurrency bound.
            await BoundedWork.RunAsync(
                draft.Blobs.Where(b=>!b.Complete),2,Upload,ct);
            // The source is verified again after the transfer, so files altered during upload stop
            // the job before publication.
            await Task.Run(()=>VerifySources(job,ct),ct);
            // Saved before the publish request, so a failure after this point is treated as an
            // unclear outcome rather than marked Attention.
            SavePhase("Publishing");
            var received=await api.Send<Publication>("POST","/api/v1/admin/drafts/"+job.Request.Id+"/publish",null,ct);
            Complete(job,received);
            report("Completed",100);
        }
        catch(ServerApiException error) when(error.Status==409)
        {
            // A 409 from any server call turns the job into a Conflict instead of an error.
            SavePhase("Conflict");
        }
        catch(ServerApiException)
        {
            // Other server errors propagate without changing the saved phase, so Continue can be
            // retried later.
            throw;
        }
        catch(Exception error) when(error is InvalidDataException or FileNotFoundException or DirectoryNotFoundException)
        {
            // The publish may already have happened; the saved phase stays Publishing, and the
            // next Continue finds the receipt by request id.
            if(job.Phase=="Publishing")
                throw new ImportProblem(
                    "Die Veröffentlichungsantwort ist unklar. OPS klärt denselben Auftrag beim nächsten Serverabgleich; bitte nicht erneut verteilen.");
            SavePhase("Attention");
            throw new ImportProblem("Der freigegebene Inhalt oder die Serverantwort konnte nicht bestätigt werden. Auftrag prüfen und Quelle erneut auswählen.");
        }
    }
    private void Complete(DistributionJob job,Publication receipt)
    {
        // The receipt must name this request, package and version, must not be an application
        // publication, and must raise the revision above the base.
        if(receipt.RequestId!=job.Request.Id||receipt.Action!="Published"||receipt.Application||
            receipt.PackageId!=job.Request.Manifest.Id||receipt.Version!=job.Request.Manifest.Version||
            receipt.Document==null||receipt.Revision<=job.Request.BaseRevision)
            throw new InvalidDataException("Invalid publication receipt");
        // The signed document is verified with the configured keys, and its manifest must hash
        // equal to the approved one.
        if(Wire.Hash(Wire.Encode(Wire.Verify<ContentManifest>(receipt.Document,keys)))!=Wire.Hash(Wire.Encode(job.Request.Manifest)))
            throw new InvalidDataException("Published content differs from approval");
        job.Receipt=receipt; job.Phase="Completed"; store.Write(StateName,job);
    }
    /// <summary>
    /// Manifest paths use '/', which is converted to the local separator before joining onto the
    /// source folder.
    /// </summary>
    private static FileStream Open(string source,ManifestFile file)
    { var path=Path.Combine(source,file.Path.Replace('/',Path.DirectorySeparatorChar)); PrivateState.Check(path); return new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); }
    private static IEnumerable<string> Inventory(string root,string current,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();PrivateState.Check(current);
        // Relative paths strip the root plus one separator and use '/'. For example, root C:\src\
        // and file C:\src\a\b.png give a/b.png.
        foreach(var file in Directory.GetFiles(current)){ct.ThrowIfCancellationRequested();PrivateState.Check(file);yield return file[(root.TrimEnd(Path.DirectorySeparatorChar).Length+1)..].Replace('\\','/');}
        foreach(var directory in Directory.GetDirectories(current))
            foreach(var relative in Inventory(root,directory,ct)) yield return relative;
    }
    private static void VerifySources(DistributionJob job,CancellationToken ct)
    {
        // The approved content is bounded by the manifest. Stop enumerating as soon as
        // the source adds one unapproved file instead of materialising an arbitrary
        // directory listing in memory before the complete extra identity check.
        var inventory=Inventory(job.Source,job.Source,ct).Take(job.Request.Manifest.Files.Count+1).ToArray();
        var approved=job.Request.Manifest.Files.Select(f=>f.Path).ToArray();
        // The count check catches an extra file. With 3 approved files and 4 on disk, Take yields
        // 4 entries and fails. Names compare case-insensitively.
        if(inventory.Length!=approved.Length||!new HashSet<string>(inventory,StringComparer.OrdinalIgnoreCase).SetEquals(approved))
            throw new InvalidDataException("Source inventory changed");
        // Each approved file must still match its recorded size and SHA-256; file sizes are passed
        // as the work measure.
        FileVerificationWork.Run(job.Request.Manifest.Files,job.Source,f=>f.Size,file=>
        { ct.ThrowIfCancellationRequested(); using var stream=Open(job.Source,file); if(stream.Length!=file.Size||Wire.Hash(stream)!=file.Sha256) throw new InvalidDataException("Source changed"); },ct);
    }
}
/// <summary>
/// An IOException subtype carrying a user-facing message; Continue raises it when the job needs
/// attention.
/// </summary>
internal sealed class ImportProblem(string message):IOException(message){}
internal sealed class PreparedContent
{
    public string Source { get; set; } = "";
    public ContentManifest Manifest { get; set; } = new();
    public long BaseRevision { get; set; }
    public string? RightsEvidence { get; set; }
    /// <summary>
    /// Sums every manifest file, so a blob shared by several files is counted once per file, unlike
    /// the deduplicated upload total.
    /// </summary>
    public long Bytes => Manifest.Files.Sum(f=>f.Size);
}
