/*
 * Keeps one persisted batch distribution job per origin and subject and carries it from editing
 * against a server revision, through approval, to a resumable upload and publication. Editing
 * methods load the job under an exclusive file lock, change the request's packages, removals,
 * sources and rights evidence in memory, then call Validate and Save, so only checked state is
 * stored. Continue drives an approved job through Checking, Uploading and Publishing, and looks up
 * a server receipt first, so a run that stopped after publishing completes from that receipt.
 * Rollout changes and reset requests made after approval are kept in intent files tied to the
 * request id. ApprovePackage splits one pack off and defers the rest of the draft.
 */
using System.IO;
using GALREDOR.Infrastructure; using GALREDOR.Protocol;
namespace GALREDOR.Admin;
/// <summary>
/// The editing, approving, resetting and running methods hold the handle returned by Lock for their
/// whole body. FileShare.None makes any second open of the lock file fail while it is held, so two
/// calls or processes cannot interleave reads and writes of the job. The lock path is checked
/// before it is opened.
/// </summary>
internal sealed class BatchWorkflow(IPrivateState store,string root,ServerApi api,string origin,string subject,IReadOnlyDictionary<string,PublicKey> keys){internal const string StateName="distribution-batch.json";const string Endpoint="/api/v1/admin/distributions";readonly string lockPath=Path.Combine(root,"distribution.lock");FileStream Lock(){PrivateState.Check(lockPath);return new(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
 /// <summary>
 /// Open means a job exists and is in neither terminal phase, Completed or Reset. Approved also
 /// excludes Editing, so it covers Approved, Checking, Uploading, Publishing, Conflict, Attention
 /// and Resetting. Continue acts only on jobs for which Approved is true.
 /// </summary>
 internal static bool Open(BatchJob? job)=>job is not null&&job.Phase is not("Completed"or"Reset");internal static bool Approved(BatchJob? job)=>Open(job)&&job!.Phase is not"Editing";
 /// <summary>
 /// Returns null when nothing is stored. A stored job always passes through Validate, so a job for
 /// another origin or subject, or one with broken invariants, throws instead of being returned.
 /// </summary>
 internal BatchJob? ReadBound(){var job=store.Read<BatchJob>(StateName);if(job is not null)Validate(job);return job;}
 /// <summary>
 /// Save checks the encoded size against the metadata capacity before writing, so an oversized job
 /// leaves the stored file as it was. NoLegacy blocks batch work while the single-job workflow's
 /// file holds an active job.
 /// </summary>
 void Save(BatchJob job){if(Wire.Encode(job).Length>ContentCapacity.MetadataBytes)throw new ImportProblem("Für die Verwaltung dieses Gesamtentwurfs reicht der verfügbare Arbeitsspeicher nicht aus.");store.Write(StateName,job);}void NoLegacy(){if(DistributionWorkflow.Active(store.Read<DistributionJob>("distribution-job.json")))throw new ImportProblem("Bitte den vorhandenen Einzelauftrag zuerst abschließen oder klären.");}
 /// <summary>
 /// Returns the job that editing methods change in memory. A newly created job is not written here;
 /// it reaches storage only when the caller finishes with Validate and Save.
 /// </summary>
 BatchJob Editing(RepositoryView repository){NoLegacy();var job=ReadBound();
  // A finished split-out job that still carries a deferred draft is first swapped for the restored
  // draft, so editing continues on the changes that were set aside.
  if(job?.DeferredDraft is not null&&job.Phase is"Completed"or"Reset")job=RestoreDeferredDraft(job);
  // Without an open job, a fresh one starts from the server's current revision and catalog and
  // gets a random request id.
  if(!Open(job))return new(){Origin=origin,Subject=subject,Request=new(){Id=Wire.RandomId(),BaseRevision=repository.Revision},Baseline=repository.Catalog};
  if(job!.Phase is not"Editing")throw new ImportProblem("Die Freigabe läuft bereits. Zum Ändern zuerst den Gesamtentwurf zurücksetzen.");
  // An existing draft must still be Editing and based on the revision passed in. For example, a
  // draft based on revision 10 is refused when the server reports 11, until RebaseUnchangedCatalog
  // moves it or the draft is reset.
  if(job.Request.BaseRevision!=repository.Revision)throw new ImportProblem("Der Serverstand hat sich geändert. Bitte den Entwurf zurücksetzen und die Änderungen erneut vorbereiten.");
  return job;}
 /// <summary>
 /// All packages are staged on the in-memory job and saved once after the loop, so a failure on any
 /// one of them leaves the stored draft unchanged. Each manifest is an independent encode/decode
 /// copy. A manifest that carries a pack is set to preview-only for this subject, with rollout off.
 /// </summary>
 internal void Add(RepositoryView repository,IEnumerable<PreparedContent>packages){using var gate=Lock();var job=Editing(repository);var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var prepared in packages){var manifest=Wire.Decode<ContentManifest>(Wire.Encode(prepared.Manifest));ContentImportBoundary.Require([manifest]);if(manifest.Pack is not null){manifest.Pack.RolloutEnabled=false;manifest.Pack.PreviewSubject=subject;}
   // ids compares case-insensitively, so "Abc" and "abc" in one call count as the same package and
   // are refused.
   if(prepared.BaseRevision!=job.Request.BaseRevision||manifest.Type is not("Livery"or"Mod"or"Mission"))throw new ImportProblem("Die vorbereiteten Quellen passen nicht zum Entwurfsstand.");AdministrationRules.Manifest(manifest);if(!ids.Add(manifest.Id))throw new ImportProblem("Mehrere Quellen in derselben Auswahl belegen dasselbe Paket. Bitte eindeutig auswählen.");PrivateState.Check(prepared.Source);
   // A drafted package with the same id, in any letter case, is replaced. Its old entry and rights
   // evidence are removed, new evidence is stored if supplied, and any pending removal of that id
   // is cancelled. The source is stored as a full path for later verification and upload.
   job.Request.Packages.RemoveAll(p=>p.Id.Equals(manifest.Id,StringComparison.OrdinalIgnoreCase));job.Request.RightsEvidence?.Remove(manifest.Id);if(prepared.RightsEvidence is not null){job.Request.RightsEvidence??=new();job.Request.RightsEvidence[manifest.Id]=prepared.RightsEvidence;}job.Request.Remove.RemoveAll(id=>id.Equals(manifest.Id,StringComparison.OrdinalIgnoreCase));job.Request.Packages.Add(manifest);job.Sources[manifest.Id]=Path.GetFullPath(prepared.Source);}Validate(job);Save(job);}
 /// <summary>
 /// Moves a package, and every drafted or published member sharing its pack key, onto newly
 /// prepared content. Old members leave the draft first and, when published, are queued for
 /// removal. That order means a new manifest reusing an old id is not counted as a collision. Ids
 /// here compare with ==, unlike the case-insensitive matching in Add.
 /// </summary>
 internal void ReassignSource(RepositoryView repository,string id,IEnumerable<PreparedContent>packages,string kind){var staged=packages.ToArray();if(staged.Length==0)throw new ImportProblem("Am neuen Ort wurde kein gültiges Paket gefunden.");ContentImportBoundary.Require(staged.Select(p=>p.Manifest),kind);using var gate=Lock();var job=Editing(repository);var current=job.Baseline.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();var old=job.Request.Packages.Concat(current).FirstOrDefault(m=>m.Id==id)??throw new ImportProblem("Paket nicht mehr vorhanden.");var oldIds=job.Request.Packages.Concat(current).Where(m=>ContentPackRules.Key(m)==ContentPackRules.Key(old)).Select(m=>m.Id).Distinct().ToArray();foreach(var oldId in oldIds){job.Request.Packages.RemoveAll(m=>m.Id==oldId);job.Sources.Remove(oldId);job.Request.RightsEvidence?.Remove(oldId);if(current.Any(m=>m.Id==oldId)&&!job.Request.Remove.Contains(oldId))job.Request.Remove.Add(oldId);}var requested=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var prepared in staged){if(prepared.BaseRevision!=job.Request.BaseRevision)throw new ImportProblem("Der Serverstand wurde inzwischen geändert.");var manifest=Wire.Decode<ContentManifest>(Wire.Encode(prepared.Manifest));
 // A new id is refused if it repeats within this call, is already drafted, or belongs to a
 // published package outside the old pack.
 if(!requested.Add(manifest.Id)||job.Request.Packages.Any(p=>p.Id==manifest.Id)||current.Any(p=>p.Id==manifest.Id&&!oldIds.Contains(p.Id)))throw new ImportProblem("Die neue Position gehört bereits zu einem anderen Paket.");
 // New manifests inherit the old pack's id (or "pack-" plus the old id), its name and its rollout
 // setting. A preview subject is set only when the old pack had rollout switched off. Rights
 // missing from a new manifest fall back to the old package's rights.
 PrivateState.Check(prepared.Source);AdministrationRules.Manifest(manifest);manifest.Pack=new(){Id=old.Pack?.Id??"pack-"+old.Id,Name=ContentPackRules.Name(old),Kind=kind,RolloutEnabled=old.Pack?.RolloutEnabled??true,PreviewSubject=old.Pack?.RolloutEnabled==false?subject:null};if(manifest.Rights is null)manifest.Rights=old.Rights;
 // This undoes a removal queued above when a replacement keeps a published id. For example,
 // baseline id X is first added to Remove, then cleared here because the replacement is also X.
 job.Request.Packages.Add(manifest);job.Sources[manifest.Id]=Path.GetFullPath(prepared.Source);job.Request.Remove.RemoveAll(p=>p==manifest.Id);
    if(prepared.RightsEvidence is not null){job.Request.RightsEvidence??=new();job.Request.RightsEvidence[manifest.Id]=prepared.RightsEvidence;}}Validate(job);Save(job);}
 internal void EditPublished(RepositoryView repository,string id){using var gate=Lock();var job=Editing(repository);
  // Brings a published pack into the draft without new files. Each baseline member of the selected
  // pack key that is not already drafted is copied and given the next version after the server's
  // latest, or after its own version when the server lists none. It is stored with an empty
  // source, which marks a metadata-only entry that Validate compares against the baseline and
  // whose bytes Continue cannot upload.
  if(job.Request.Packages.Any(m=>m.Id==id))return;var baseline=job.Baseline.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();var selected=baseline.SingleOrDefault(m=>m.Id==id)??throw new ImportProblem("Paket nicht mehr veröffentlicht.");foreach(var original in baseline.Where(m=>ContentPackRules.Key(m)==ContentPackRules.Key(selected))){if(job.Request.Packages.Any(m=>m.Id==original.Id))continue;
   var entry=Wire.Decode<ContentManifest>(Wire.Encode(original));entry.Version=LiveryImport.Next(repository.LatestVersions.TryGetValue(entry.Id,out var current)?Version.Parse(current):Version.Parse(entry.Version)).ToString();job.Request.Packages.Add(entry);job.Sources[entry.Id]="";job.Request.Remove.RemoveAll(p=>p==entry.Id);}Validate(job);Save(job);}
 /// <summary>
 /// Runs only on an empty draft. Each proposed correction queues its key id for removal and adds
 /// the replacements as metadata-only entries. The version is bumped past the server's latest when
 /// one is known. The return value is the number of corrected ids, zero when nothing is proposed.
 /// </summary>
 internal int CorrectLiveryTargets(RepositoryView repository){using var gate=Lock();var job=Editing(repository);if(job.Request.Packages.Count!=0||job.Request.Remove.Count!=0)throw new ImportProblem("Bitte den offenen Entwurf zuerst abschließen oder verwerfen.");
  var proposed=LiveryTargetCorrection.Propose(job.Baseline.Select(d=>Wire.Verify<ContentManifest>(d,keys)));foreach(var entry in proposed){job.Request.Remove.Add(entry.Key);
   foreach(var replacement in entry.Value){if(repository.LatestVersions.TryGetValue(replacement.Id,out var version))replacement.Version=LiveryImport.Next(Version.Parse(version)).ToString();job.Request.Packages.Add(replacement);job.Sources[replacement.Id]="";}}
  Validate(job);Save(job);return proposed.Count;}
 /// <summary>
 /// Works on the stored draft without checking the repository revision. Single throws when the id
 /// is not drafted. Every drafted member sharing the selected pack key gets the kind. Members
 /// without a pack first receive one with id "pack-" plus the package id and the package's name.
 /// </summary>
 internal void SetKind(string id,string kind){using var gate=Lock();var job=ReadBound()??throw new ImportProblem("Kein Entwurf vorhanden.");if(job.Phase is not"Editing")throw new ImportProblem("Freigegebener Entwurf ist nicht bearbeitbar.");var selected=job.Request.Packages.Single(m=>m.Id==id);var members=job.Request.Packages.Where(m=>ContentPackRules.Key(m)==ContentPackRules.Key(selected)).ToArray();ContentImportBoundary.Require(members,kind);foreach(var member in members)member.Pack??=new(){Id="pack-"+member.Id,Name=member.Name,Kind=kind};foreach(var member in members)member.Pack!.Kind=kind;Validate(job);Save(job);}
 /// <summary>
 /// The trimmed name must be 1 to 120 characters with no control characters. A package without a
 /// pack is renamed itself. Otherwise the pack name is set on every drafted member with the same
 /// pack id, and package names stay as they were.
 /// </summary>
 internal void Rename(string id,string name){using var gate=Lock();var job=ReadBound()??throw new ImportProblem("Kein Entwurf vorhanden.");if(job.Phase is not"Editing")throw new ImportProblem("Der freigegebene Name kann nicht verändert werden.");name=name.Trim();if(name.Length==0||name.Length>120||name.Any(char.IsControl))throw new ImportProblem("Bitte einen lesbaren Namen mit höchstens 120 Zeichen eingeben.");var package=job.Request.Packages.SingleOrDefault(m=>m.Id==id)??throw new ImportProblem("Zum Umbenennen die Paketquelle erneut aufnehmen.");if(package.Pack is null)package.Name=name;else foreach(var member in job.Request.Packages.Where(m=>m.Pack?.Id==package.Pack.Id))member.Pack!.Name=name;Validate(job);Save(job);}
 /// <summary>
 /// Each affected member, the id itself plus drafted members with the same pack id, gets its own
 /// copy of the rights. With preserveEmpty, blank fields keep the member's existing value; for
 /// example, a blank incoming Creator keeps the stored Creator, and blank evidence leaves stored
 /// evidence alone. Without preserveEmpty, blank evidence deletes the member's evidence.
 /// </summary>
 internal void SetRights(string id,ContentRights rights,string evidence,bool preserveEmpty=false){using var gate=Lock();var job=ReadBound()??throw new ImportProblem("Kein Entwurf vorhanden.");if(job.Phase is not"Editing")throw new ImportProblem("Freigegebene Rechteangaben können nicht verändert werden.");var package=job.Request.Packages.SingleOrDefault(p=>p.Id==id)??throw new ImportProblem("Für bestehende Pakete bitte die Quelle erneut aufnehmen, damit die Hinweise eine neue Version erhalten.");ContentRightsRules.Validate(rights);ContentRightsRules.Evidence(evidence);job.Request.RightsEvidence??=new();foreach(var member in job.Request.Packages.Where(m=>m.Id==id||(package.Pack is not null&&m.Pack?.Id==package.Pack.Id))){var entry=Wire.Decode<ContentRights>(Wire.Encode(rights));if(preserveEmpty&&member.Rights is not null){entry.Creator=string.IsNullOrWhiteSpace(entry.Creator)?member.Rights.Creator:entry.Creator;entry.Source=string.IsNullOrWhiteSpace(entry.Source)?member.Rights.Source:entry.Source;entry.DistributionBasis=string.IsNullOrWhiteSpace(entry.DistributionBasis)?member.Rights.DistributionBasis:entry.DistributionBasis;entry.Notice=string.IsNullOrWhiteSpace(entry.Notice)?member.Rights.Notice:entry.Notice;}member.Rights=entry;if(string.IsNullOrWhiteSpace(evidence)){if(!preserveEmpty)job.Request.RightsEvidence.Remove(member.Id);}else job.Request.RightsEvidence[member.Id]=evidence;}Validate(job);Save(job);}
 internal void Remove(RepositoryView repository,string id){using var gate=Lock();var job=Editing(repository);AdministrationRules.Id(id);var current=job.Baseline.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();var selected=job.Request.Packages.Concat(current).FirstOrDefault(m=>m.Id==id)??throw new ImportProblem("Paket nicht im Entwurf gefunden.");
  // The id may name a drafted or a published package, and every package sharing its pack id (not
  // its pack key) goes with it. Drafted entries, sources and evidence are dropped. Only ids
  // present in the baseline are added to Remove, once each; unpublished ones simply disappear from
  // the draft.
  var removed=job.Request.Packages.Concat(current).Where(m=>m.Id==id||(selected.Pack is not null&&m.Pack?.Id==selected.Pack.Id)).Select(m=>m.Id).Distinct().ToArray();foreach(var member in removed){job.Request.Packages.RemoveAll(m=>m.Id==member);job.Sources.Remove(member);job.Request.RightsEvidence?.Remove(member);if(current.Any(m=>m.Id==member)&&!job.Request.Remove.Contains(member))job.Request.Remove.Add(member);}Validate(job);Save(job);}
 /// <summary>
 /// Inventory reduces a catalog to the sorted hashes of its verified manifests, so the server's
 /// ordering does not matter.
 /// </summary>
 internal void RebaseUnchangedCatalog(RepositoryView repository){string[] Inventory(IEnumerable<SignedDocument>documents)=>documents.Select(d=>Wire.Hash(Wire.Encode(Wire.Verify<ContentManifest>(d,keys)))).Order(StringComparer.Ordinal).ToArray();using var gate=Lock();
  var job=ReadBound()??throw new ImportProblem("Bitte zuerst Pakete vorbereiten.");if(job.Phase is not"Editing"||job.Request.BaseRevision==repository.Revision)return;
  // A server revision behind the draft, or any content difference, is refused. For example, a
  // draft on revision 10 and a server on 12 with identical manifest hashes moves the draft to 12,
  // with the server's catalog as its baseline.
  if(repository.Revision<job.Request.BaseRevision||!Inventory(job.Baseline).SequenceEqual(Inventory(repository.Catalog)))throw new ImportProblem("Der veröffentlichte Inhalt wurde inzwischen geändert. Bitte den Entwurf zurücksetzen und erneut vorbereiten.");
  job.Request.BaseRevision=repository.Revision;job.Baseline=repository.Catalog;Validate(job);Save(job);}
 internal bool RolloutChoice(ContentManifest manifest)=>RolloutChoices(ReadBound())(manifest);
 /// <summary>
 /// The intent file is read once and captured by the returned function. Its choices apply only when
 /// it belongs to this job's request id, origin and subject. A recorded choice for the manifest's
 /// pack key wins. Otherwise rollout counts as enabled unless the pack explicitly disables it, so a
 /// manifest without a pack reads as enabled.
 /// </summary>
 internal Func<ContentManifest,bool>RolloutChoices(BatchJob? job){var intent=store.Read<BatchRolloutIntent>("distribution-batch-rollout.json");var bound=job is not null&&intent?.Id==job.Request.Id&&intent.Origin==origin&&intent.Subject==subject;return manifest=>bound&&intent!.Choices.TryGetValue(ContentPackRules.Key(manifest),out var choice)?choice:manifest.Pack?.RolloutEnabled!=false;}
 /// <summary>
 /// Before approval the change goes into the draft itself. EditPublished first pulls a published
 /// pack into the draft, or returns at once if it is already drafted. The job is then reread under
 /// the lock, and every member with the same pack key gets the rollout flag, with a preview subject
 /// only when rollout is off.
 /// </summary>
 internal void SetRollout(RepositoryView repository,string id,bool enabled){var job=ReadBound();if(!Approved(job)){EditPublished(repository,id);using var gate=Lock();job=ReadBound();var selected=job!.Request.Packages.Single(m=>m.Id==id);foreach(var member in job.Request.Packages.Where(m=>ContentPackRules.Key(m)==ContentPackRules.Key(selected))){member.Pack??=new(){Id="pack-"+member.Id,Name=member.Name,Kind=ContentPackRules.Kind(member)};member.Pack.RolloutEnabled=enabled;member.Pack.PreviewSubject=enabled?null:subject;}Validate(job);Save(job);return;}
  // After approval, choices can change only in Approved, Checking or Uploading; Publishing,
  // Conflict, Attention and Resetting refuse.
  if(job!.Phase is not("Approved"or"Checking"or"Uploading"))throw new ImportProblem("Die Übernahme wird bereits bestätigt. Bitte danach die Freigabe ändern.");
  var proposed=Proposed(job!).Single(m=>m.Id==id);
  // Single requires the id in the proposed catalog, and the id must also be a drafted package,
  // because only drafted packages are part of this upload.
  if(!job!.Request.Packages.Any(m=>m.Id==id))throw new ImportProblem("Während des Uploads bitte nur die hochgeladenen Pakete ändern.");
  // An intent bound to another request, origin or subject is replaced by an empty one rather than
  // merged. The choice is stored under the pack key, and Continue applies it after the upload
  // finishes.
  var intent=store.Read<BatchRolloutIntent>("distribution-batch-rollout.json");if(intent?.Id!=job.Request.Id||intent.Origin!=origin||intent.Subject!=subject)intent=new()
  {Id=job.Request.Id,Origin=origin,Subject=subject};
  intent.Choices[ContentPackRules.Key(proposed)]=enabled;
  store.Write("distribution-batch-rollout.json",intent);}
 internal void Approve(long currentRevision){using var gate=Lock();NoLegacy();var job=ReadBound()??throw new ImportProblem("Bitte zuerst Pakete vorbereiten.");ApproveJob(job,currentRevision);}
 void ApproveJob(BatchJob job,long currentRevision){
  // Approval needs an Editing job based on the revision passed in. Rights are checked for every
  // manifest in the proposed catalog without evidence, then for each drafted package with its
  // stored evidence. An InvalidDataException from these checks becomes a user-facing problem. The
  // job is saved as Approved, and no server call is made.
  if(job.Phase is not"Editing"||job.Request.BaseRevision!=currentRevision)throw new ImportProblem("Der Entwurf ist nicht mehr aktuell oder bereits freigegeben.");DistributionRules.Draft(job.Request);ContentImportBoundary.Require(job.Request.Packages);
  try{foreach(var proposed in Proposed(job))ContentRightsRules.Require(proposed,null,false);foreach(var package in job.Request.Packages)ContentRightsRules.Require(package,job.Request.RightsEvidence?.TryGetValue(package.Id,out var evidence)==true?evidence:null,true);}
  catch(InvalidDataException){throw new ImportProblem("Die optionalen Hinweise enthalten ungültige oder zu lange Angaben.");}
  job.Phase="Approved";Save(job);}
 /// <summary>
 /// Builds the catalog that would exist after publishing: published manifests whose id is neither
 /// drafted nor queued for removal (compared case-insensitively), followed by the drafted packages.
 /// For example, baseline A, B, C with B drafted as B', D new and C removed gives A, B', D.
 /// </summary>
 internal List<ContentManifest>Proposed(BatchJob job){var changes=new HashSet<string>(job.Request.Packages.Select(m=>m.Id).Concat(job.Request.Remove),StringComparer.OrdinalIgnoreCase);return job.Baseline.Select(d=>Wire.Verify<ContentManifest>(d,keys)).Where(m=>!changes.Contains(m.Id)).Concat(job.Request.Packages).ToList();}
 void Validate(BatchJob job){
  // A split-out job carrying a deferred draft must hold exactly one pack key. The deferred draft
  // must be a plain Editing draft with a different request id, no newer base revision and the same
  // baseline. The drafted ids must equal that pack key's members in the deferred draft's proposed
  // catalog, so the split job publishes exactly what was set aside.
  if(job.DeferredDraft is not null){var deferred=job.DeferredDraft;if(deferred.DeferredDraft is not null||deferred.Phase!="Editing"||deferred.Receipt is not null||deferred.SupersededRequest is not null||deferred.Request.Id==job.Request.Id||deferred.Request.BaseRevision>job.Request.BaseRevision||Hash(deferred.Baseline)!=Hash(job.Baseline)||job.Request.Packages.Select(ContentPackRules.Key).Distinct().Count()!=1)throw new InvalidDataException("Invalid deferred draft");Validate(deferred);var proposed=Proposed(deferred);var selected=proposed.Single(m=>m.Id==job.Request.Packages.First().Id);var isolated=proposed.Where(m=>ContentPackRules.Key(m)==ContentPackRules.Key(selected)).Select(m=>m.Id).ToHashSet();if(!isolated.SetEquals(job.Request.Packages.Select(m=>m.Id)))throw new InvalidDataException("Isolated package membership changed");}
  // An origin or subject mismatch surfaces as an ImportProblem; the structural failures below
  // throw InvalidDataException.
  if(job.Schema!=1||job.Origin!=origin||job.Subject!=subject||string.IsNullOrWhiteSpace(subject))throw new ImportProblem("Dieser Entwurf gehört zu einer anderen Anmeldung oder Serververbindung.");
  if(job.Phase is not("Editing"or"Approved"or"Checking"or"Uploading"or"Publishing"or"Completed"or"Conflict"or"Attention"or"Resetting"or"Reset"))throw new InvalidDataException("Invalid batch state");AdministrationRules.Hash(job.Request.Id);
  // A superseded request, left by a rebase after app-only updates, must be older and may differ
  // from the current request only in id and base revision. The current request is copied with
  // those two fields taken from the old one, and the two must hash the same.
  if(job.SupersededRequest is not null){DistributionRules.Draft(job.SupersededRequest);var refreshed=Wire.Decode<DistributionDraftRequest>(Wire.Encode(job.Request));refreshed.Id=job.SupersededRequest.Id;refreshed.BaseRevision=job.SupersededRequest.BaseRevision;if(job.SupersededRequest.Id==job.Request.Id||job.SupersededRequest.BaseRevision>=job.Request.BaseRevision||Hash(refreshed)!=Hash(job.SupersededRequest))throw new InvalidDataException("Rebased approval changed content intent");}
  // An empty request is allowed only while Editing or after Reset; every other phase needs a
  // non-empty, rule-checked draft.
  if(job.Request.Packages.Count+job.Request.Remove.Count>0)DistributionRules.Draft(job.Request);else if(job.Phase is not("Editing"or"Reset"))throw new InvalidDataException("Empty approval");
  // Sources must hold exactly one entry per drafted package.
  if(job.Sources.Count!=job.Request.Packages.Count||job.Request.Packages.Any(m=>!job.Sources.ContainsKey(m.Id)))throw new InvalidDataException("Missing sources");
  var baseline=job.Baseline.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();Dictionary<string,ContentManifest[]>?redirects=null;
  // Each metadata-only entry must keep the baseline's type, target, root and file list for its id.
  // The only exception is a replacement that a livery target correction proposes for an id queued
  // for removal, matched on those fields and on its pack. That is what lets CorrectLiveryTargets
  // change targets without uploading files. Proposals are computed once, on the first entry that
  // needs them.
  foreach(var manifest in job.Request.Packages.Where(m=>job.Sources[m.Id]==""))
  {var original=baseline.SingleOrDefault(p=>p.Id==manifest.Id);
   if(original is null||original.Type!=manifest.Type||original.Target!=manifest.Target||original.Root!=manifest.Root||Hash(original.Files)!=Hash(manifest.Files))
   {redirects??=LiveryTargetCorrection.Propose(baseline);
    if(!redirects.Where(p=>job.Request.Remove.Contains(p.Key)).SelectMany(p=>p.Value).Any(p=>p.Id==manifest.Id&&p.Type==manifest.Type&&p.Target==manifest.Target&&p.Root==manifest.Root&&Hash(p.Files)==Hash(manifest.Files)&&p.Pack is not null&&manifest.Pack is not null&&Hash(p.Pack)==Hash(manifest.Pack)))throw new InvalidDataException("Metadata-only edit changed file inventory");}}
  // The published baseline and the proposed catalog must both satisfy the catalog rules.
  DistributionRules.Catalog(job.Baseline.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray());DistributionRules.Catalog(Proposed(job));}
 /// <summary>
 /// RequestReset only records an intent for an approved job, without taking the lock; Continue acts
 /// on it. ResetRequested also accepts the superseded request id, so an intent written before a
 /// rebase still applies.
 /// </summary>
 internal void RequestReset(){var job=ReadBound();if(!Approved(job))return;store.Write("distribution-batch-reset.json",new BatchResetIntent{Id=job!.Request.Id,Origin=origin,Subject=subject});}
 bool ResetRequested(BatchJob job)=>store.Read<BatchResetIntent>("distribution-batch-reset.json") is{}intent&&(intent.Id==job.Request.Id||intent.Id==job.SupersededRequest?.Id)&&intent.Origin==origin&&intent.Subject==subject;
 /// <summary>
 /// An Editing job is reset only locally. Otherwise Resetting is saved before the server is
 /// contacted, so if the call fails or the process stops, Continue sees Resetting and retries the
 /// reset.
 /// </summary>
 internal async Task Reset(CancellationToken ct){using var gate=Lock();var job=ReadBound();if(!Open(job))return;if(job!.Phase is "Editing"){job.Phase="Reset";Save(job);return;}
  job.Phase="Resetting";Save(job);await ResetCore(job,ct);}
 async Task ResetCore(BatchJob job,CancellationToken ct){await api.Bytes("GET","/api/v1/admin/access",null,ct);
  // The reset reply must belong to this subject and request, report Reset, and carry a
  // non-negative count of retained staging files, which is recorded on the job. On a 409 the
  // server is searched for a receipt for this request, through the receipts endpoint when history
  // is paged. The job completes from that receipt, or the 409 is rethrown when none exists.
  try{var draft=await api.Send<DistributionDraftView>("POST",Endpoint+"/"+job.Request.Id+"/reset",job.Request,ct);ValidateDraft(job,draft);if(draft.State!="Reset"||draft.RetainedStagingFiles<0)throw new InvalidDataException("Reset not confirmed");job.RetainedStagingFiles=draft.RetainedStagingFiles;await RetireSupersededRequest(job,ct);job.Phase="Reset";Save(job);}
  catch(ServerApiException ex)when(ex.Status==409){var view=await api.Send<RepositoryView>("GET","/api/v1/admin/repository?history=paged",null,ct);var receipt=view.Distributions.SingleOrDefault(r=>r.RequestId==job.Request.Id);if(view.HistoryPaged)receipt=(await api.Send<PublicationLookup>("GET","/api/v1/admin/receipts/"+job.Request.Id,null,ct)).Distribution;if(receipt is null)throw;Complete(job,receipt);}}
 /// <summary>
 /// Lets an approved job follow the server when only application updates were published since its
 /// base revision. The gap must be 1 to 64 revisions, no earlier rebase may be pending, and the
 /// catalog hashes must be unchanged. On success the request gets a new id and base revision, and
 /// the old request is kept for retirement.
 /// </summary>
 async Task<bool>RebaseApprovedAfterAppUpdates(BatchJob job,RepositoryView view,CancellationToken ct){
  var distance=view.Revision-job.Request.BaseRevision;if(distance is<1 or>64||job.SupersededRequest is not null)return false;
  string[]Inventory(IEnumerable<SignedDocument>documents)=>documents.Select(d=>Hash(Wire.Verify<ContentManifest>(d,keys))).Order(StringComparer.Ordinal).ToArray();
  if(!Inventory(job.Baseline).SequenceEqual(Inventory(view.Catalog)))return false;
  // With paged history, only the first page of up to 100 entries is read, and its head must match
  // the repository view's head.
  var history=view.History;if(view.HistoryPaged){var page=await api.Send<PublicationPage>("GET","/api/v1/admin/history?head="+view.HistoryHead+"&offset=0&limit=100",null,ct);if(page.Head!=view.HistoryHead)return false;history=page.Items;}
  var published=history.Where(h=>h.Revision>job.Request.BaseRevision&&h.Revision<=view.Revision).ToArray();
  // Every revision in the gap must appear as an application entry. For example, base 40 with the
  // server at 43 needs entries for 41, 42 and 43, all marked as applications.
  if(published.Any(h=>!h.Application)||published.Select(h=>h.Revision).Distinct().LongCount()!=distance)return false;
  var previous=Wire.Decode<DistributionDraftRequest>(Wire.Encode(job.Request));job.Request.Id=Wire.RandomId();job.Request.BaseRevision=view.Revision;job.SupersededRequest=previous;job.Phase="Approved";Validate(job);Save(job);return true;}
 /// <summary>
 /// Moves a bound rollout intent from the superseded id to the current one so recorded choices
 /// survive. It then resets the old server draft and checks that the reply matches the old request
 /// exactly before clearing SupersededRequest. Continue calls this only after the new draft exists.
 /// </summary>
 async Task RetireSupersededRequest(BatchJob job,CancellationToken ct){var previous=job.SupersededRequest;if(previous is null)return;var intent=store.Read<BatchRolloutIntent>("distribution-batch-rollout.json");if(intent?.Id==previous.Id&&intent.Origin==origin&&intent.Subject==subject){intent.Id=job.Request.Id;store.Write("distribution-batch-rollout.json",intent);}
  var draft=await api.Send<DistributionDraftView>("POST",Endpoint+"/"+previous.Id+"/reset",previous,ct);if(draft.Owner!=subject||Hash(draft.Request)!=Hash(previous)||draft.State!="Reset")throw new InvalidDataException("Superseded upload was not retired");job.RetainedStagingFiles+=draft.RetainedStagingFiles;job.SupersededRequest=null;Save(job);}
 /// <summary>
 /// Reads the job on a worker thread under the lock and returns unless the job is approved. A
 /// recorded reset intent takes priority over everything else. Attention stops the run without
 /// server calls until the job is reset.
 /// </summary>
 internal async Task Continue(CancellationToken ct,Action<string,double?>report,Action<PublicationTransferProgress>? transfer=null){using var gate=Lock();var job=await Task.Run(ReadBound,ct);if(!Approved(job))return;NoLegacy();if(ResetRequested(job!)){job!.Phase="Resetting";Save(job);}if(job!.Phase=="Resetting"){await ResetCore(job,ct);report(job.Phase,null);return;}if(job.Phase=="Attention"){report(job.Phase,null);return;}
  void StateAndReport(string phase){job.Phase=phase;Save(job);report(phase,null);}
  try{await api.Bytes("GET","/api/v1/admin/access",null,ct);
   var view=await api.Send<RepositoryView>("GET","/api/v1/admin/repository?history=paged",null,ct);
   // A receipt for this request means an earlier run already published, for example one that
   // stopped during Publishing. The receipt is verified and the job completes without uploading
   // again.
   var received=view.Distributions.SingleOrDefault(r=>r.RequestId==job.Request.Id);if(view.HistoryPaged)received=(await api.Send<PublicationLookup>("GET","/api/v1/admin/receipts/"+job.Request.Id,null,ct)).Distribution;
   if(received is not null){Complete(job,received);report("Completed",100);return;}
   ContentImportBoundary.Require(job.Request.Packages);
   // If the server moved on and the job cannot be rebased, the job becomes Conflict; a job already
   // in Conflict stays there. Sources are rehashed in Checking before any upload starts.
   if(view.Revision!=job.Request.BaseRevision&&!await RebaseApprovedAfterAppUpdates(job,view,ct)){StateAndReport("Conflict");return;}
   if(job.Phase=="Conflict"){report(job.Phase,null);return;}StateAndReport("Checking");await Task.Run(()=>VerifySources(job,ct),ct);
   // Posting the request yields its server draft. Only the Draft state goes on to upload;
   // Published completes with the returned receipt, and Reset mirrors the server's state.
   StateAndReport("Uploading");report("AwaitingServer",null);var draft=await api.Send<DistributionDraftView>("POST",Endpoint,job.Request,ct);ValidateDraft(job,draft);
   if(draft.State=="Published"){Complete(job,draft.Receipt??throw new InvalidDataException());report("Completed",100);return;}
   if(draft.State=="Reset"){StateAndReport("Reset");return;}
   if(draft.State!="Draft")throw new InvalidDataException("Invalid draft state");
   await RetireSupersededRequest(job,ct);
   // Several files may share one blob hash, so each blob maps to a single (manifest, file) pair.
   // An entry with a local source is preferred over a metadata-only one, so a blob is read from
   // disk whenever any drafted package provides it.
   var files=job.Request.Packages.SelectMany(m=>m.Files.Select(f=>(Manifest:m,File:f))).GroupBy(p=>p.File.Blob).Select(g=>g.OrderBy(p=>job.Sources[p.Manifest.Id]==""?1:0).First()).ToDictionary(p=>p.File.Blob);
   // The server must list exactly these blobs, once each. Every resume offset must lie within its
   // file, and a blob marked complete must have an offset equal to the file size.
   if(draft.Blobs.Count!=files.Count||draft.Blobs.Select(b=>b.Hash).Distinct().Count()!=files.Count)throw new InvalidDataException("Incomplete blob inventory");
   foreach(var blob in draft.Blobs){if(!files.TryGetValue(blob.Hash,out var expected)||blob.Offset<0||blob.Offset>expected.File.Size||(blob.Complete&&blob.Offset!=expected.File.Size))throw new InvalidDataException("Invalid resume offset");}
   // Progress starts from the bytes the server already holds. The file count weights each
   // completed blob by how many drafted files use it.
   var total=files.Values.Sum(p=>p.File.Size);var done=draft.Blobs.Sum(b=>b.Offset);var meter=new PublicationTransferMeter();
   var fileWeights=job.Request.Packages.SelectMany(m=>m.Files).GroupBy(f=>f.Blob).ToDictionary(g=>g.Key,g=>g.Count());var totalFiles=fileWeights.Values.Sum();
   meter.FileCounts=()=>(draft.Blobs.Where(b=>b.Complete).Sum(b=>fileWeights[b.Hash]),totalFiles);
   // With nothing to send, progress reports 100 instead of dividing by zero.
   report("Uploading",total==0?100:100*done/(double)total);transfer?.Invoke(meter.Sample(done,total,0));
   var chunkBytes=UploadPolicy.ChunkBytes(draft.MaximumChunkBytes);
   // Progress callbacks are sent to the caller's synchronization context when one exists.
   // progressGate serializes them because two blobs upload at once.
   var callbackContext=SynchronizationContext.Current;var progressGate=new object();
   await BoundedWork.RunAsync(draft.Blobs.Where(b=>!b.Complete),2,async(blob,token)=>{
   // A blob the server still lacks whose only entry is metadata-only cannot be supplied, so the
   // run stops. The whole local file is rehashed before the upload resumes at the server's offset.
   var(_,file)=files[blob.Hash];if(job.Sources[files[blob.Hash].Manifest.Id]==""){throw new ImportProblem("Der Server hat nicht mehr alle Dateien dieses Pakets. Bitte die Paketquelle erneut aufnehmen.");}
   using var input=OpenSource(job.Sources[files[blob.Hash].Manifest.Id],file);if(input.Length!=file.Size||await Task.Run(()=>Wire.Hash(input),token)!=file.Sha256)throw new InvalidDataException("Source changed");input.Position=blob.Offset;
    // Each chunk is the smaller of the chunk size and the bytes left. For example, a 10 MiB file
    // at offset 0 with 4 MiB chunks goes as 4, 4 and 2 MiB. The read loop fills the buffer
    // completely. A zero-length remainder still sends one empty chunk, which must report
    // completion.
    do{token.ThrowIfCancellationRequested();byte[]buffer=new byte[(int)Math.Min(chunkBytes,file.Size-input.Position)];
    for(int read=0;read<buffer.Length;){int n=await input.ReadAsync(buffer.AsMemory(read),token);if(n==0)throw new EndOfStreamException();read+=n;}
    var piece=Wire.Decode<BlobProgress>(await api.Bytes("PUT",Endpoint+"/"+job.Request.Id+"/blobs/"+blob.Hash+"?offset="+blob.Offset,buffer,token));long end=blob.Offset+buffer.Length;
    // The receipt must echo the blob hash and the new end offset, and must report completion
    // exactly when the end reaches the file size.
    if(piece.Hash!=blob.Hash||piece.Offset!=end||piece.Complete!=(end==file.Size))throw new InvalidDataException("Invalid upload receipt");
    blob.Offset=piece.Offset;blob.Complete=piece.Complete;
    void Record(){lock(progressGate){done+=buffer.Length;report("Uploading",total==0?100:100*done/(double)total);transfer?.Invoke(meter.Sample(done,total,buffer.Length));}}
    if(callbackContext is null)Record();else callbackContext.Send(_=>Record(),null);}while(!blob.Complete);
  },ct);await Task.Run(()=>VerifySources(job,ct),ct);
   if(ResetRequested(job)){StateAndReport("Resetting");await ResetCore(job,ct);report(job.Phase,null);return;}
   var intent=store.Read<BatchRolloutIntent>("distribution-batch-rollout.json");
   // If a recorded rollout choice differs from a drafted pack's setting, the choices are written
   // into the packages. The request then gets a new id and returns to Approved, and the uploaded
   // server draft is reset; the next Continue uploads under the new request. Packs without a
   // recorded choice keep their setting.
   if(intent?.Id==job.Request.Id&&intent.Origin==origin&&intent.Subject==subject&&job.Request.Packages.Any(m=>intent.Choices.TryGetValue(ContentPackRules.Key(m),out var choice)&&choice!=(m.Pack?.RolloutEnabled!=false))){var old=Wire.Decode<DistributionDraftRequest>(Wire.Encode(job.Request));foreach(var m in job.Request.Packages){if(intent.Choices.TryGetValue(ContentPackRules.Key(m),out var enabled)){m.Pack??=new(){Id="pack-"+m.Id,Name=m.Name,Kind=ContentPackRules.Kind(m)};m.Pack.RolloutEnabled=enabled;m.Pack.PreviewSubject=enabled?null:subject;}}
    job.Request.Id=Wire.RandomId();job.Phase="Approved";Validate(job);Save(job);await api.Send<DistributionDraftView>("POST",Endpoint+"/"+old.Id+"/reset",old,ct);report("Approved",null);return;}
   // Publishing is saved before the publish call, so an interrupted publish is reconciled by the
   // receipt lookup on the next run.
   StateAndReport("Publishing");received=await api.Send<DistributionReceipt>("POST",Endpoint+"/"+job.Request.Id+"/publish",null,ct);Complete(job,received);report("Completed",100);
  }catch(ServerApiException ex)when(ex.Status==409){StateAndReport("Conflict");}catch(ServerApiException){throw;}catch(ContentImportProblem){StateAndReport("Attention");throw;}catch(Exception ex)when(ex is InvalidDataException or FileNotFoundException or DirectoryNotFoundException){if(job.Phase!="Publishing")StateAndReport("Attention");throw new ImportProblem("Der Gesamtauftrag konnte nicht bestätigt werden. Quelle prüfen oder Entwurf zurücksetzen; eine unklare Veröffentlichung wird zuerst abgeglichen.");}}
 static string Hash(object value)=>Wire.Hash(Wire.Encode(value));
 /// <summary>
 /// A server draft is accepted only when its owner is this subject and its request hashes the same
 /// as the job's request.
 /// </summary>
 void ValidateDraft(BatchJob job,DistributionDraftView draft){if(draft.Owner!=subject||Hash(draft.Request)!=Hash(job.Request))throw new InvalidDataException("Unexpected draft");}
 DistributionSnapshot VerifyReceipt(
  BatchJob job,DistributionReceipt receipt){var snapshot=Wire.Verify<DistributionSnapshot>(receipt.Snapshot,keys);
  // The receipt and its signed snapshot must name this subject, request id and request hash, and
  // the snapshot must be exactly one revision past the base. For example, base 10 requires
  // revision 11 on both.
  if(receipt.Actor!=subject||receipt.RequestId!=job.Request.Id||receipt.RequestHash!=Hash(job.Request)||snapshot.Schema!=1||snapshot.RequestId!=job.Request.Id||snapshot.RequestHash!=Hash(job.Request)||snapshot.BaseRevision!=job.Request.BaseRevision||snapshot.Revision!=job.Request.BaseRevision+1||receipt.Revision!=snapshot.Revision)throw new InvalidDataException("Unexpected distribution receipt");
  var published=snapshot.Catalog.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();DistributionRules.Catalog(published);var expected=Proposed(job);
  // The published catalog, compared as sorted manifest hashes, must equal the approved proposal.
  if(!published.Select(Hash).Order().SequenceEqual(expected.Select(Hash).Order()))throw new InvalidDataException("Published set differs from approval");
  return snapshot;}
 void Complete(BatchJob job,DistributionReceipt receipt){VerifyReceipt(job,receipt);job.Receipt=receipt;job.Phase="Completed";Save(job);}
 /// <summary>
 /// Manifest paths use "/"; they are converted to the platform separator and joined under the
 /// source root.
 /// </summary>
 static FileStream OpenSource(string root,ManifestFile file){var path=Path.Combine(root,file.Path.Replace('/',Path.DirectorySeparatorChar));PrivateState.Check(path);return new(path,FileMode.Open,FileAccess.Read,FileShare.Read);}
 static void VerifySources(BatchJob job,CancellationToken ct){
  // Walks each local source root depth-first with an explicit stack and skips metadata-only
  // entries. The walk allows at most ContentCapacity.MaximumEntries entries, directories up to 32
  // separators below the root, and no more files than the manifest lists. Relative paths use "/"
  // and compare case-insensitively. The found set must equal the manifest's paths, and then every
  // file is rehashed against its size and SHA-256.
  foreach(var manifest in job.Request.Packages){if(job.Sources[manifest.Id]=="")continue;var root=job.Sources[manifest.Id].TrimEnd(Path.DirectorySeparatorChar);var pending=new Stack<string>();pending.Push(root);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int entries=0;
    while(pending.Count>0){ct.ThrowIfCancellationRequested();var directory=pending.Pop();PrivateState.Check(directory);
     foreach(var path in Directory.EnumerateFileSystemEntries(directory)){ct.ThrowIfCancellationRequested();
      if(++entries>ContentCapacity.MaximumEntries)throw new InvalidDataException("Source inventory too large");
      PrivateState.Check(path);if(Directory.Exists(path)){if(path[root.Length..].Count(c=>c==Path.DirectorySeparatorChar)>32||pending.Count>ContentCapacity.MaximumEntries)throw new InvalidDataException();pending.Push(path);continue;}var relative=path[(root.Length+1)..].Replace('\\','/');if(!seen.Add(relative)||seen.Count>manifest.Files.Count)throw new InvalidDataException("Source inventory changed");}}
    if(!seen.SetEquals(manifest.Files.Select(f=>f.Path)))throw new InvalidDataException("Source inventory changed");
    FileVerificationWork.Run(manifest.Files,root,f=>f.Size,file=>{ct.ThrowIfCancellationRequested();using var input=OpenSource(root,file);if(input.Length!=file.Size||Wire.Hash(input)!=file.Sha256)throw new InvalidDataException("Source changed");},ct);}}
 /// <summary>
 /// Splits one pack out of the current draft and approves it alone. The draft is copied first, so
 /// its remaining changes can be set aside. The method returns without approving when the pack has
 /// no drafted changes and every member already has rollout enabled.
 /// </summary>
 internal void ApprovePackage(RepositoryView repository,string id){using var gate=Lock();var original=Wire.Decode<BatchJob>(Wire.Encode(Editing(repository)));
  var selected=Proposed(original).SingleOrDefault(m=>m.Id==id)??throw new ImportProblem("Paket nicht mehr vorhanden.");
  var key=ContentPackRules.Key(selected);var baseline=original.Baseline.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();
  var selectedContent=Proposed(original).Where(m=>ContentPackRules.Key(m)==key).ToArray();
  if(original.Request.Packages.All(m=>ContentPackRules.Key(m)!=key)&&selectedContent.All(m=>m.Pack?.RolloutEnabled!=false))return;
  // A pack with any member queued for removal cannot be split out.
  if(selectedContent.Any(m=>original.Request.Remove.Contains(m.Id)))throw new ImportProblem("Das Paket ist zur Entfernung vorgemerkt.");
  var job=new BatchJob{Origin=origin,Subject=subject,Baseline=original.Baseline,
   Request=new(){Id=Wire.RandomId(),BaseRevision=repository.Revision}};
  foreach(var item in selectedContent)
  {var entry=Wire.Decode<ContentManifest>(Wire.Encode(item));
   // Drafted members keep their local source. Published members are republished metadata-only,
   // with the next version past the server's latest, or past their own version when the server
   // lists none.
   if(original.Request.Packages.Any(m=>m.Id==item.Id))job.Sources[item.Id]=original.Sources[item.Id];
   else
   {var current=repository.LatestVersions.TryGetValue(item.Id,out var version)?version:item.Version;
    entry.Version=LiveryImport.Next(Version.Parse(current)).ToString();job.Sources[item.Id]="";}
   entry.Pack??=new(){Id="pack-"+entry.Id,Name=entry.Name,Kind=ContentPackRules.Kind(entry)};
   // The split job always enables rollout for the pack and clears any preview subject.
   entry.Pack.RolloutEnabled=true;entry.Pack.PreviewSubject=null;
   job.Request.Packages.Add(entry);
   if(original.Request.RightsEvidence?.TryGetValue(item.Id,out var evidence)==true)
   {job.Request.RightsEvidence??=new();job.Request.RightsEvidence[item.Id]=evidence;}}
  // Only removals of published members with this pack key move to the split job. The original
  // draft is deferred when it has other changes, and it is restored once the split job completes
  // or resets.
  job.Request.Remove=original.Request.Remove.Where(id=>baseline.Any(m=>m.Id==id&&ContentPackRules.Key(m)==key)).ToList();
  if(original.Request.Packages.Any(m=>ContentPackRules.Key(m)!=key)||original.Request.Remove.Except(job.Request.Remove).Any())job.DeferredDraft=original;
  Validate(job);ApproveJob(job,repository.Revision);}
 /// <summary>
 /// Displaying a finished split job restores and saves its deferred draft, so this read can also
 /// write.
 /// </summary>
 internal BatchJob? ReadForDisplay(){using var gate=Lock();var active=ReadBound();if(active?.DeferredDraft is null||active.Phase is not("Completed"or"Reset"))return active;return RestoreDeferredDraft(active);}
 BatchJob RestoreDeferredDraft(BatchJob active){
  var draft=Wire.Decode<BatchJob>(Wire.Encode(active.DeferredDraft!));
  // After a completed split job, its published packages and removals are dropped from the deferred
  // draft, which is rebased on the verified snapshot's catalog and revision. For example, if pack
  // P was published at revision 11 from base 10, the restored draft keeps only the other changes,
  // based on 11.
  if(active.Phase=="Completed"){var published=VerifyReceipt(active,active.Receipt??throw new InvalidDataException("Missing package receipt"));
   var key=ContentPackRules.Key(active.Request.Packages.First());var publishedIds=active.Request.Packages.Select(m=>m.Id).ToArray();draft.Request.Packages.RemoveAll(m=>publishedIds.Contains(m.Id));foreach(var id in publishedIds){draft.Sources.Remove(id);draft.Request.RightsEvidence?.Remove(id);}
   draft.Request.Remove.RemoveAll(id=>active.Request.Remove.Contains(id));draft.Baseline=published.Catalog;draft.Request.BaseRevision=published.Revision;}
  // After a reset, the deferred draft comes back as it was, apart from a new request id and the
  // added count of retained staging files.
  draft.Request.Id=Wire.RandomId();draft.RetainedStagingFiles+=active.RetainedStagingFiles;
  Validate(draft);Save(draft);return draft;}}
