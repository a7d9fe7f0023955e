/*
 * Defines the serializable shapes exchanged for content distribution, feature grants, diagnostics,
 * server passwords and module settings, plus static rule classes that check incoming instances.
 * Each rule method throws InvalidDataException on the first violation and returns normally when
 * the value passes, so callers validate before using a value. DiagnosticRules.Description runs the
 * full diagnostic validation before it turns a record into a German status line.
 * ModuleConfiguration keeps the user's per-area switches and answers whether official content,
 * work kinds or backup areas are allowed.
 */
using System.Text.Json.Serialization;
namespace GALREDOR.Protocol;
/// <summary>
/// Carries a LeaseValidationFailure and folds it into HResult as 0xA1780100 plus the enum's numeric
/// value, so the failure kind survives wherever only the HResult is kept.
/// </summary>
public sealed class LeaseValidationException:System.Security.Cryptography.CryptographicException
{
 public LeaseValidationFailure Failure{get;}
 public LeaseValidationException(LeaseValidationFailure failure):base("Anmeldefreigabe konnte nicht geprüft werden: "+failure){Failure=failure;HResult=unchecked((int)0xA1780100)+(int)failure;}
}

/// <summary>
/// Describes one proposed catalog change: manifests to add or replace and package ids to remove,
/// both against BaseRevision.
/// </summary>
public sealed class DistributionDraftRequest
{
 public int Schema{get;set;}=1;
 public string Id{get;set;}="";
 public long BaseRevision{get;set;}
 public List<ContentManifest> Packages{get;set;}=new();
 public List<string> Remove{get;set;}=new();
 /// <summary>
 /// Omits the property from written JSON when null, so requests without rights evidence serialize
 /// without the key.
 /// </summary>
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
 public Dictionary<string,string>? RightsEvidence{get;set;}
}
/// <summary>
/// Pairs a draft request with its server-side progress: owner, state text, per-blob upload
/// progress, chunk limit and, once published, the receipt.
/// </summary>
public sealed class DistributionDraftView
{
 public DistributionDraftRequest Request{get;set;}=new();
 public string Owner{get;set;}="";
 public string State{get;set;}="Draft";
 public List<BlobProgress> Blobs{get;set;}=new();
 public int MaximumChunkBytes{get;set;}
 public DistributionReceipt? Receipt{get;set;}
 public int RetainedStagingFiles{get;set;}
}
/// <summary>
/// Published catalog state at Revision, tied back to the request by id and hash; RolloutCatalog is
/// left out of JSON when null.
/// </summary>
public sealed class DistributionSnapshot
{
 public int Schema{get;set;}=1;
 public string RequestId{get;set;}="";
 public string RequestHash{get;set;}="";
 public long BaseRevision{get;set;}
 public long Revision{get;set;}
 public List<SignedDocument> Catalog{get;set;}=new();
 [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public List<SignedDocument>? RolloutCatalog{get;set;}
}
/// <summary>
/// Records who published which request at which revision, together with the signed snapshot and the
/// catalog it replaced.
/// </summary>
public sealed class DistributionReceipt
{
 public string RequestId{get;set;}="";
 public string RequestHash{get;set;}="";
 public string Actor{get;set;}="";
 public long Revision{get;set;}
 public long PublishedUtc{get;set;}
 public SignedDocument Snapshot{get;set;}=new();
 public List<SignedDocument> PreviousCatalog{get;set;}=new();
}
public static class DistributionRules
{
 /// <summary>
 /// Checks run in order, and the first failure throws: the request itself, its id, the header
 /// fields and counts, each package, each removal, the rights evidence, and finally blob size
 /// consistency.
 /// </summary>
 public static void Draft(DistributionDraftRequest request)
 {
  if(request==null)throw new InvalidDataException("Missing distribution");
  AdministrationRules.Hash(request.Id);
  // The counts are added as long so a huge pair of lists cannot overflow int and slip past the
  // zero or maximum check; at least one change is required.
  if(request.Schema!=1||request.BaseRevision<0||request.Packages==null||request.Remove==null||(long)request.Packages.Count+request.Remove.Count==0||(long)request.Packages.Count+request.Remove.Count>ContentCapacity.MaximumPackages)throw new InvalidDataException("Invalid distribution");
  // Package ids and removed ids share this case-insensitive set, so an id cannot be both changed
  // and removed, or appear twice differing only in case.
  var identifiers=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Manifests of Type "Application" are rejected here even when the manifest passes its own
  // checks.
  foreach(var package in request.Packages){AdministrationRules.Manifest(package);if(package.Type=="Application"||!identifiers.Add(package.Id))throw new InvalidDataException("Invalid distribution package");}
  foreach(var removed in request.Remove){AdministrationRules.Id(removed);if(!identifiers.Add(removed))throw new InvalidDataException("Ambiguous distribution change");}
  // Evidence keys are matched to changed package ids with case-sensitive equality, unlike the
  // case-insensitive duplicate check above; removed ids cannot carry evidence.
  if(request.RightsEvidence!=null)foreach(var entry in request.RightsEvidence){if(!request.Packages.Any(p=>p.Id==entry.Key))throw new InvalidDataException("Rights evidence has no changed package");ContentRightsRules.Evidence(entry.Value);}
  // Every file pointing at the same blob must declare one size across all packages, e.g. two files
  // with blob X at 100 and 120 bytes make that group have two distinct sizes and throw.
  if(request.Packages.SelectMany(static p=>p.Files).GroupBy(static f=>f.Blob).Any(static g=>g.Select(static f=>f.Size).Distinct().Count()!=1))throw new InvalidDataException("Conflicting distribution blob sizes");
 }
 /// <summary>
 /// Runs the dependency plan first, then the pack-level catalog checks; either call may throw.
 /// </summary>
 public static void Catalog(IReadOnlyCollection<ContentManifest> packages){ContentDependencyPlan.Create(packages);ContentPackRules.Catalog(packages);}
}


public sealed class FeatureDefinition
{
 public string Id{get;set;}="";
 public string Name{get;set;}="";
}
public sealed class FeatureAssignment
{
 public string Subject{get;set;}="";
 public long Revision{get;set;}
 public List<string> Enabled{get;set;}=new();
}
public static class Features
{
 /// <summary>
 /// Assignment subject used when no specific subject applies.
 /// </summary>
 public const string DefaultSubject="CYVATO_Default";
 public const string ModManagement="mod-management",BackupRecovery="backup-recovery",PerformanceAnalyzer="performance-analyzer",AutoTuner="auto-tuner",FightAnalysis="fight-analysis";
 /// <summary>
 /// Returns a new array on every call; the ids here are the only ones Validate accepts.
 /// </summary>
 public static FeatureDefinition[]Catalog()=>[new(){Id=ModManagement,Name="Modmanagement"},new(){Id=BackupRecovery,Name="Backup & Recovery"},new(){Id=PerformanceAnalyzer,Name="Performance Analyzer"},new(){Id=AutoTuner,Name="Auto-Tuner"},new(){Id=FightAnalysis,Name="FightAnalysis"}];
 /// <summary>
 /// Grants a feature only for an authorized lease on feature schema 1 whose list contains the id
 /// with exact case; a null lease or list yields false.
 /// </summary>
 public static bool Allows(DeviceLease lease,string feature)=>lease!=null&&lease.Authorized&&lease.FeatureSchema==1&&lease.Features!=null&&lease.Features.Contains(feature,StringComparer.Ordinal);
 /// <summary>
 /// Rejects null, any id not in the catalog (exact case), and duplicates; the sequence is
 /// enumerated more than once.
 /// </summary>
 public static void Validate(IEnumerable<string> enabled){if(enabled==null||enabled.Any(id=>!Catalog().Any(f=>f.Id==id))||enabled.Distinct(StringComparer.Ordinal).Count()!=enabled.Count())throw new InvalidDataException("Invalid feature assignment");}
}
public static class DiagnosticRules
{
 public const int RetentionDays=14;
 public const int MaximumRecordBytes=16384;
 /// <summary>
 /// Null or overlong input fails before the regex runs; CultureInvariant keeps character classes
 /// independent of the current culture.
 /// </summary>
 static bool Match(string? s,string pattern,int max)=>s!=null&&s.Length<=max&&System.Text.RegularExpressions.Regex.IsMatch(s,pattern,System.Text.RegularExpressions.RegexOptions.CultureInvariant);
 public static void Validate(DiagnosticRecord e)
 {
  // Nullable HttpStatus passes when null and otherwise must be 100 to 599; Utc must lie between 0
  // and 253402300799; up to 12 stack frames are allowed, each a GALREDOR-prefixed type path of at
  // most 180 characters. The context is checked only once all of these pass.
  if(e!=null&&e.Schema==1&&Match(e.Id,@"\A[a-f0-9]{32}\z",32)&&Match(e.OperationId,@"\A[a-f0-9]{32}\z",32)&&0<=e.Utc&&253402300799>=e.Utc&&Enum.IsDefined(typeof(DiagnosticLevel),e.Level)&&Enum.IsDefined(typeof(DiagnosticWorkflow),e.Workflow)&&Enum.IsDefined(typeof(DiagnosticAction),e.Action)&&Enum.IsDefined(typeof(DiagnosticFailure),e.Failure)&&!(e.HttpStatus<100&&e.HttpStatus!=null)&&!(e.HttpStatus>599&&e.HttpStatus!=null)&&e.Frames!=null&&e.Frames.Count<=12&&!e.Frames.Any(f=>!Match(f,@"\AGALREDOR\.[A-Za-z0-9_.<>`+]+\z",180)))Context(e.Context);
  else throw new InvalidDataException("Invalid diagnostic event");
  // The size limit applies to the encoded record, so it is checked last, after every field is
  // known to be well formed.
  DiagnosticEvidence.Validate(e.Remote);DiagnosticEvidence.Validate(e.LocalEvidence);if(Wire.Encode(e).Length>MaximumRecordBytes)throw new InvalidDataException("Diagnostic event too large");
 }
 public static void Context(DiagnosticContext c)
 {
  DiagnosticEvidence.Validate(c?.ServerReports);
  var clock=c?.AuthenticationClock;
  // Clock evidence is optional, but when present both required timestamps must be in range,
  // ServerUtc may be null or in range, and Purpose must be Renew or Diagnostics.
  if(clock!=null&&!(0<=clock.ClientReceivedUtc&&253402300799>=clock.ClientReceivedUtc&&!(clock.ServerUtc<0&&clock.ServerUtc!=null)&&!(clock.ServerUtc>253402300799&&clock.ServerUtc!=null)&&0<=clock.ChallengeExpiresUtc&&253402300799>=clock.ChallengeExpiresUtc&&new[]{"Renew","Diagnostics"}.Contains(clock.Purpose)))throw new InvalidDataException("Invalid authentication clock evidence");
  // Lifted comparisons let null CatalogRevision, RemainingBytes and Percent pass; a null Percent
  // is read as 0 for the NaN and infinity test. ManifestHash must be empty or 64 lowercase hex
  // characters, and profile ids must be unique with at most 32 profiles and 32 content versions.
  if(c!=null&&IsVersion(c.OPSVersion)&&IsVersion(c.WindowsVersion)&&c.Architecture=="x64"&&new[]{"Unknown","Idle","Waiting","Checking","Downloading","Installing","Complete","Paused","Error","WaitingForDcs"}.Contains(c.SyncState)&&new[]{"Unknown","Idle","Prepared","Applying","Healthy","RollingBack","RolledBack","Deferred","Error"}.Contains(c.UpdateState)&&!(c.CatalogRevision<0)&&(c.ManifestHash==""||Match(c.ManifestHash,@"\A[a-f0-9]{64}\z",64))&&!(double.IsNaN(c.Percent??0)||double.IsInfinity(c.Percent??0)||0>c.Percent||100<c.Percent)&&!(c.RemainingBytes<0)&&c.Profiles!=null&&c.Profiles.Count<=32&&!c.Profiles.Any(static p=>p==null||!Match(p.Id,@"\A[a-f0-9]{32,64}\z",64)||!new[]{"SavedGames","Installation"}.Contains(p.Kind))&&c.Profiles.Select(static p=>p.Id).Distinct(StringComparer.Ordinal).Count()==c.Profiles.Count&&c.ContentVersions!=null&&c.ContentVersions.Count<=32&&c.OmittedContentVersions>=0&&c.OmittedProfiles>=0&&!c.ContentVersions.Any(static v=>v==null||!IsVersion(v.Version)||!Match(v.Id,@"\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,99}\z",100)||!Match(v.Profile,@"\A[a-f0-9]{32,64}\z",64)))return;
  throw new InvalidDataException("Invalid diagnostic context");
 }
 public static string Description(DiagnosticRecord e)
 {
  // Indexed by the numeric values of DiagnosticWorkflow and DiagnosticAction, so the order of
  // entries must follow those enums.
  var work=new[]{"Anwendung","Discord-Anmeldung","Mitgliedschaft","Serververbindung","Inhaltskatalog","Download","Veröffentlichung","Livery-Synchronisation","Mod-Synchronisation","Installation","Aktivierung","Dateizuordnung","Wiederherstellung","Verwaltung","Deinstallation","App-Update","Update-Rückstellung","DCS-Erkennung","Profilzuordnung","Diagnose","Allgemein","HTTP-Antwort","Integrationsprüfung"};
  var action=new[]{"gestartet","abgeschlossen","fehlgeschlagen","abgebrochen","aufgeschoben","wiederhergestellt","Status geändert"};
  // Validation runs first, so Workflow and Action are defined enum values before they are used as
  // indexes.
  Validate(e);
  // Specific HResult codes get a German lease message; any other code falls back to the failure
  // enum name.
  var failure=e.HResult==unchecked((int)0xA1780101)?"Gerätebindung der Anmeldefreigabe stimmt nicht überein":e.HResult==unchecked((int)0xA1780102)?"Gültigkeitsdauer der Anmeldefreigabe ist ungültig":e.HResult==unchecked((int)0xA1780103)?"Anmeldefreigabe liegt vor der lokalen PC-Zeit":e.HResult==unchecked((int)0xA1780104)?"Anmeldefreigabe ist abgelaufen":null;
  // An HTTP status takes precedence over the HResult text, e.g. HttpStatus 503 gives
  // "Serverantwort HTTP 503". The parenthesis is added only when Failure is not None.
  var status=e.HttpStatus==null?failure??e.Failure.ToString():e.HttpStatus>=500?"Serverantwort HTTP "+e.HttpStatus:e.HttpStatus==403?"Zugriff verweigert, HTTP 403":e.HttpStatus==401?"Anmeldung erforderlich, HTTP 401":"HTTP "+e.HttpStatus;return work[(int)e.Workflow]+": "+action[(int)e.Action]+(e.Failure==DiagnosticFailure.None?"":" ("+status+")");
 }
 /// <summary>
 /// Accepts two to four dot-separated numeric parts of up to five digits each, e.g. "2.9.1".
 /// </summary>
 internal static bool IsVersion(string s)=>Match(s,@"\A[0-9]{1,5}(\.[0-9]{1,5}){1,3}\z",32);
}
public sealed class DiagnosticPage{public List<PilotDiagnostic> Items{get;set;}=new();public long? Before{get;set;}}
public sealed class PasswordConsent{public bool Backup{get;set;}public bool Share{get;set;}}
public sealed class ServerPassword{public string Endpoint{get;set;}="";public string Password{get;set;}="";public string Version{get;set;}="";}
public sealed class PasswordAttempt{public string Id{get;set;}="";public string Endpoint{get;set;}="";public string Password{get;set;}="";public string Version{get;set;}="";public bool ProtectedServer{get;set;}}
public sealed class PasswordOutcome{public string Attempt{get;set;}="";public string Result{get;set;}="";}
public sealed class PasswordCapture{public string Id{get;set;}="";public string Profile{get;set;}="";public long CapturedUtc{get;set;}public List<ServerPassword>Entries{get;set;}=new();}
public sealed class PasswordPoint{public string Id{get;set;}="";public string Profile{get;set;}="";public long CapturedUtc{get;set;}}
public sealed class PasswordInventory{public PasswordConsent Consent{get;set;}=new();public List<ServerPassword>Active{get;set;}=new();public List<PasswordPoint>Points{get;set;}=new();}
public sealed class ModuleConfiguration
{
 public int Schema{get;set;}=1;
 public bool Modmanagement{get;set;}=true;
 public bool OfficialContent{get;set;}=true;
 /// <summary>
 /// A null per-category flag falls back to OfficialContent.
 /// </summary>
 public bool? OfficialLiveries{get;set;}
 public bool? OfficialMods{get;set;}
 public bool? OfficialMissions{get;set;}
 /// <summary>
 /// Unknown categories and a disabled Modmanagement both yield false.
 /// </summary>
 public bool OfficialEnabled(string category)=>Modmanagement&&(category=="Livery"?OfficialLiveries??OfficialContent:category=="Mod"?OfficialMods??OfficialContent:category=="Mission"?OfficialMissions??OfficialContent:false);
 public bool AnyOfficial=>OfficialEnabled("Livery")||OfficialEnabled("Mod")||OfficialEnabled("Mission");
 public bool OfficialRemovalPending{get;set;}
 public bool OfficialAccessRevoked{get;set;}
 public bool OfficialAccessRemovalPending{get;set;}
 public void SetOfficial(string category,bool value)
 {
  // Fills in the null categories from OfficialContent before changing one, so the others keep
  // their effective value. For example, with everything null and OfficialContent true,
  // SetOfficial("Mod",false) leaves liveries and missions true.
  OfficialLiveries??=OfficialContent;OfficialMods??=OfficialContent;OfficialMissions??=OfficialContent;
  switch(category)
  {
   case"Livery":OfficialLiveries=value;break;
   case"Mod":OfficialMods=value;break;
   case"Mission":OfficialMissions=value;break;
   default:throw new ArgumentException("Unknown official category");
  }
  // OfficialContent becomes true exactly when at least one category is on.
  OfficialContent=OfficialLiveries==true||OfficialMods==true||OfficialMissions==true;
 }
 /// <summary>
 /// Type Mission wins; otherwise a DcsInstallation target counts as Mod and everything else as
 /// Livery.
 /// </summary>
 public static string OfficialCategory(ContentManifest manifest)=>manifest.Type=="Mission"?"Mission":manifest.Target=="DcsInstallation"?"Mod":"Livery";
 public bool AllowsOfficial(ContentManifest manifest)=>OfficialEnabled(OfficialCategory(manifest));
 /// <summary>
 /// Update is always allowed. Other kinds need Modmanagement, and then either any official category
 /// or one of the local kinds listed here.
 /// </summary>
 public bool AllowsWork(string kind)=>kind=="Update"||(Modmanagement&&(AnyOfficial||kind=="Import"||kind=="Local"||kind=="RemoveLocal"||kind=="Pause"));
 public bool? ShareServerPasswords{get;set;}
 public bool BackupRecovery{get;set;}=true;
 public List<string> DisabledBackupAreas{get;set;}=new();
 public bool BackupAreaEnabled(string area)=>BackupRecovery&&!DisabledBackupAreas.Contains(area);
 public void SetBackupArea(string area,bool enabled)
 {
  if(!new[]{"System","Controls","Gameplay","Miscellaneous","Audio","Special","VR"}.Contains(area))throw new ArgumentException("Unknown backup area");
  // Removing before the optional add keeps each area in the list at most once.
  DisabledBackupAreas.RemoveAll(value=>value==area);
  if(!enabled)DisabledBackupAreas.Add(area);
 }
 public bool PerformanceAnalyzer{get;set;}=true;
 public bool AutoTuner{get;set;}=true;
 public bool FightAnalysis{get;set;}=true;
 /// <summary>
 /// The keys match the names Set accepts, so a caller can display Values and write changes back
 /// through Set.
 /// </summary>
 public Dictionary<string,bool>Values()=>new(){["Modmanagement"]=Modmanagement,["Backup & Recovery"]=BackupRecovery,["Performance Analyzer"]=PerformanceAnalyzer,["Auto-Tuner"]=AutoTuner,["FightAnalysis"]=FightAnalysis};
 public string Summary()=>String.Join(" · ",Values().Select(p=>p.Key+": "+(p.Value?"Aktiv":"Pausiert")));
 public void Set(string name,bool value)
 {
  switch(name)
  {
   case"Modmanagement":Modmanagement=value;break;
   case"Backup & Recovery":BackupRecovery=value;break;
   case"Performance Analyzer":PerformanceAnalyzer=value;break;
   case"Auto-Tuner":AutoTuner=value;break;
   case"FightAnalysis":FightAnalysis=value;break;
   default:throw new ArgumentException("Unknown area");
  };
 }
}
