/*
 * Builds a report on an installation and its personal data directory before migration. Inspect
 * holds the installation lease and pins the personal tree, the install's bootstrap-state tree and
 * the application baseline. It classifies the binding and the application and adds a finding code
 * for each mismatch or item needing review. Both trees are checked as unchanged at the end, and
 * their fingerprints plus the application's are hashed into Snapshot.
 */
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
/// <summary>
/// Kinds start as Unknown or Absent and counts at zero until Inspect and the inspectors it calls
/// fill them; problems are added to Findings as codes.
/// </summary>
public sealed class InstallationMigrationReport
{
 public int Schema{get;set;}=1;public string BindingKind{get;set;}="Unknown";public string ApplicationKind{get;set;}="Unknown";public string ApplicationVersion{get;set;}="";
 public string UpdatePhase{get;set;}="None";public string ConnectionKind{get;set;}="Absent";public string DeviceIdentityKind{get;set;}="Absent";public string SessionKind{get;set;}="Absent";public string ContentKind{get;set;}="Absent";public string PublisherKind{get;set;}="Absent";
 public int? DatabaseSchema{get;set;}public int AuxiliaryMetadataFiles{get;set;}public int CacheFiles{get;set;}public int PublisherMetadataFiles{get;set;}public int ContentMetadataFiles{get;set;}public int PersonalFiles{get;set;}
 public long PersonalBytes{get;set;}public bool MigrationAuthorized{get;set;}public string Snapshot{get;set;}="";public List<string> Findings{get;set;}=[];
}
public static class InstallationMigrationInspection
{
 public static InstallationMigrationReport Inspect(string installRoot,string dataRoot,Action<string>? checkpoint=null)
 {
  installRoot=ModOverlayTransactions.NormalizeRoot(installRoot);dataRoot=ModOverlayTransactions.NormalizeRoot(dataRoot);
  using var authority=ApplicationInstallationLease.Acquire(installRoot,dataRoot);using var pins=new OverlayPins();
  var binding=new ProtectedLocalState(Path.Combine(dataRoot,"installation-binding")).Read<InstallationBinding>("binding.state");
  // Schema 1 means a legacy identity binding; any other schema counts as CurrentV2 only with that
  // exact data profile string, and anything else is Unsupported.
  var report=new InstallationMigrationReport{BindingKind=binding.Schema==1?"LegacyIdentity":(binding.DataProfile=="ops-personal-20261001-v3"?"CurrentV2":"Unsupported")};
  var personal=new ReadOnlyTree(dataRoot,pins,false);var bootstrap=new ReadOnlyTree(Path.Combine(installRoot,"bootstrap-state"),pins,false);
  var application=ApplicationUpdater.InspectMigrationBaseline(installRoot,pins);
  report.ApplicationKind=application.Profile;report.ApplicationVersion=application.Version;report.UpdatePhase=application.UpdatePhase;report.PersonalFiles=personal.Files;report.PersonalBytes=personal.Bytes;checkpoint?.Invoke("InventoryPinned");
  // Only the None, Healthy and RolledBack update phases count as settled.
  if(application.UpdatePhase is not ("None"or"Healthy"or"RolledBack"))report.Findings.Add("PendingApplicationUpdate");
  if(report.BindingKind=="Unsupported")report.Findings.Add("UnsupportedLocalFormat");
  if(application.Profile=="Unknown")report.Findings.Add("UnknownApplicationContract");
  // Binding and application must agree: LegacyIdentity with LegacyV1, and CurrentV2 with
  // CurrentV2.
  if((report.BindingKind=="LegacyIdentity"&&application.Profile!="LegacyV1")||(report.BindingKind=="CurrentV2"&&application.Profile!="CurrentV2"))report.Findings.Add("BindingApplicationMismatch");
  InspectPersonal(dataRoot,personal,pins,report);
  if(report.BindingKind=="LegacyIdentity")report.Findings.Add("ExplicitMigrationRequired");
  // RequireUnchanged is called on both trees only after every inspector has run, so Snapshot
  // covers the state that was actually inspected.
  checkpoint?.Invoke("InspectionValidated");personal.RequireUnchanged();bootstrap.RequireUnchanged();
  // The three fingerprints are encoded in this fixed order before hashing, so reordering them
  // changes every Snapshot.
  report.Snapshot=Wire.Hash(Wire.Encode<string[]>([personal.Fingerprint,bootstrap.Fingerprint,application.Fingerprint]));return report;
 }
 internal static void InspectPersonal(string dataRoot,ReadOnlyTree personal,OverlayPins pins,InstallationMigrationReport report)
 {
  // A directory at state/ops.db throws, and a missing database leaves DatabaseSchema null.
  string db=Path.Combine(dataRoot,"state","ops.db");if(Directory.Exists(db))throw new IOException("Database path is a directory");
  if(File.Exists(db))report.DatabaseSchema=StateStore.InspectSchemaReadOnly(db);
  var auxiliaryFiles=AuxiliaryMigrationInspection.Inspect(dataRoot,personal.Paths,pins,report);
  var authenticationFiles=AuthenticationMigrationInspection.Inspect(dataRoot,pins,report);
  var contentFiles=ContentMigrationInspection.Inspect(dataRoot,personal.Paths,pins,report);
  var publisherFiles=PublisherMigrationInspection.Inspect(dataRoot,personal.Paths,pins,report);
  // Each inspector returns the relative paths it accounts for. Any personal path outside those,
  // outside the installation-binding/ prefix and other than state/ops.db or state/.ops-files adds
  // one review finding. The prefix match ignores case, but the two exact paths are compared
  // case-sensitively.
  if(personal.Paths.Any(p=>!p.StartsWith("installation-binding/",StringComparison.OrdinalIgnoreCase)&&p!="state/ops.db"&&p!="state/.ops-files"&&!authenticationFiles.Contains(p)&&!contentFiles.Contains(p)&&!auxiliaryFiles.Contains(p)&&!publisherFiles.Contains(p)))report.Findings.Add("OtherPersonalFilesNeedSemanticReview");
 }
}
