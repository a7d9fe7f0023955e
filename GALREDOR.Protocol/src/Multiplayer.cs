/*
 * Validates and normalizes multiplayer endpoints and saved server credentials, parses and checks a
 * JSON help guide, checks that a content manifest carries the release-information marker and
 * documents, and declares the data shapes for publications and client rollouts. The validators
 * throw InvalidDataException at the first broken rule instead of returning a flag. Endpoint also
 * returns a canonical form. Credential combines the general credential check with strict endpoint
 * parsing. Capture applies only the general check to each entry, then rejects repeated endpoint
 * strings.
 */
using System.Net;
using System.Net.Sockets;
using System.Text; using System.Text.Json; using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Globalization;
using GALREDOR.Core;
namespace GALREDOR.Protocol;
public static class MultiplayerPasswords
{
 public const int MaxEntries=1024,MaxPasswordBytes=1024;
 /// <summary>
 /// Returns a canonical "host:port". For example, "Example.COM.:0443" becomes host "example.com"
 /// (trailing dot trimmed, lowercased) and port 443, giving "example.com:443".
 /// </summary>
 public static string Endpoint(string value){if(value==null||value.Length>300||value.Any(c=>char.IsWhiteSpace(c)||char.IsControl(c)))throw new InvalidDataException("Invalid multiplayer endpoint");
 // A leading "[" selects the IPv6 branch, where the host is rebuilt from the parsed address so its
 // text is normalized. Any other value must contain exactly one colon, so an unbracketed IPv6
 // address fails with the "port required" error. Its host labels must each be 1–63 characters of
 // a–z, 0–9 or "-", and must not start or end with "-".
 string host,portText;
 // bracket<2 rejects "[]" with nothing inside, and the address must be followed directly by ":"
 // and at least one more character.
 if(value.StartsWith("[",StringComparison.Ordinal)){var bracket=value.IndexOf(']');if(bracket<2||bracket+1>=value.Length||value[bracket+1]!=':')throw new InvalidDataException("Invalid multiplayer endpoint");host=value.Substring(1,bracket-1);portText=value.Substring(bracket+2);if(!IPAddress.TryParse(host,out var address)||address.AddressFamily!=AddressFamily.InterNetworkV6)throw new InvalidDataException("Invalid multiplayer endpoint");host="["+address+"]";}
 else{var colon=value.LastIndexOf(':');if(colon<1||value.IndexOf(':')!=colon)throw new InvalidDataException("Explicit multiplayer port required");host=value[..colon].TrimEnd('.').ToLowerInvariant();portText=value[(colon+1)..];if(host.Length==0||host.Length>253||host.Split('.').Any(p=>p.Length==0||p.Length>63||p[0]=='-'||p[^1]=='-'||p.Any(c=>!((c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='-'))))throw new InvalidDataException("Invalid multiplayer host");}
 // NumberStyles.None rejects signs, spaces and separators, so "+80" and " 80" fail while "080"
 // parses as 80.
 if(!int.TryParse(portText,NumberStyles.None,CultureInfo.InvariantCulture,out var port)||port<1||port>65535)throw new InvalidDataException("Invalid multiplayer port");
 return host+":"+port.ToString(CultureInfo.InvariantCulture);
 }
 /// <summary>
 /// The canonical string from Endpoint is discarded; the call is made only for its throwing checks.
 /// </summary>
 public static void Credential(ServerPassword entry){PersonalCredential(entry);Endpoint(entry.Endpoint);}
 /// <summary>
 /// Password limits are counted in UTF-8 bytes, so 1024 bytes allow at most 341 three-byte
 /// characters. An empty password passes. Version may be empty; otherwise it must be a 64-character
 /// Id, and a null Version throws.
 /// </summary>
 public static void PersonalCredential(ServerPassword entry){if(entry==null||entry.Endpoint==null||entry.Endpoint.Length<1||entry.Endpoint.Length>300||(entry.Endpoint.Any(char.IsControl))||entry.Password==null||Encoding.UTF8.GetByteCount(entry.Password)>MaxPasswordBytes||entry.Password.Any(c=>c is '\0' or '\r' or '\n'))throw new InvalidDataException("Invalid multiplayer credential");if(entry.Version!=""&&!Id(entry.Version))throw new InvalidDataException("Invalid multiplayer version");}
 /// <summary>
 /// Exactly 64 lowercase hex characters; uppercase digits A–F fail.
 /// </summary>
 public static bool Id(string value)=>value!=null&&value.Length==64&&value.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'));
 /// <summary>
 /// Entries are checked with PersonalCredential, not Credential, so endpoints need only be 1–300
 /// characters without control characters. The duplicate test compares the raw strings ordinally,
 /// so "Host:1" and "host:1" count as different. An empty entry list passes.
 /// </summary>
 public static void Capture(PasswordCapture capture){if(capture==null||!Id(capture.Id)||!Id(capture.Profile)||capture.Entries==null||capture.Entries.Count>MaxEntries)throw new InvalidDataException("Invalid multiplayer capture");foreach(var entry in capture.Entries)PersonalCredential(entry);if(capture.Entries.Select(e=>e.Endpoint).Distinct(StringComparer.Ordinal).Count()!=capture.Entries.Count)throw new InvalidDataException("Duplicate multiplayer endpoint");}
}
public sealed class NativeGuide
{
 /// <summary>
 /// 262144 bytes is 256 KiB, checked on the raw bytes before any decoding.
 /// </summary>
 public const int MaximumBytes=262144;
 public int Schema{get;set;}=1;
 public string Audience{get;set;}="Member";
 public string Updated{get;set;}="";
 public List<GuideTopic> Topics{get;set;}=new();
 public static NativeGuide Read(byte[] bytes,bool admin)
 {
  if(bytes==null||bytes.Length==0||bytes.Length>MaximumBytes)throw new InvalidDataException("Invalid help size");
  // JSON failures are rewrapped so callers handle a single exception type for every rejection.
  NativeGuide value;try{value=Wire.Decode<NativeGuide>(bytes);}catch(JsonException ex){throw new InvalidDataException("Invalid help JSON",ex);}
  if(value==null)throw new InvalidDataException("Missing help document");
  value.Validate(admin);
  return value;
 }
 public void Validate(bool admin)
 {
  // Audience must be exactly "Admin" or "Member" to match the admin flag. Updated must be a real
  // calendar date in zero-padded year-month-day form. Topics must number from 1 to 64.
  if(Schema!=1||Audience!=(admin?"Admin":"Member")||!DateTime.TryParseExact(Updated,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)||Topics==null||Topics.Count==0||Topics.Count>64)throw new InvalidDataException("Invalid help document");
  HashSet<string> ids=new(StringComparer.Ordinal);
  foreach(var topic in Topics)
  {
   // An Id is a lowercase letter followed by up to 63 characters of a–z, 0–9 or "-". Ids must be
   // unique by ordinal comparison.
   if(topic==null||topic.Id==null||!Regex.IsMatch(topic.Id,"^[a-z][a-z0-9-]{0,63}$")||!ids.Add(topic.Id))throw new InvalidDataException("Invalid help topic");
   Text(topic.Category,60);Text(topic.Title,100);
   // Each topic needs 1–5 steps, 0–2 notes and 0–16 keywords.
   if(topic.Steps==null||topic.Steps.Count==0||topic.Steps.Count>5||topic.Notes==null||topic.Notes.Count>2||topic.Keywords==null||topic.Keywords.Count>16)throw new InvalidDataException("Invalid help entries");
   foreach(var text in topic.Steps.Concat(topic.Notes))Text(text,320);
   foreach(var keyword in topic.Keywords)Text(keyword,40);
  }
 }
 /// <summary>
 /// Rejects null, empty or whitespace-only text, text over max characters, and any control
 /// character, including newlines and tabs.
 /// </summary>
 static void Text(string text,int max){if(string.IsNullOrWhiteSpace(text)||text.Length>max||text.Any(char.IsControl))throw new InvalidDataException("Invalid help text");}
}
public sealed class GuideTopic
{
 public string Id{get;set;}="";public string Category{get;set;}="";public string Title{get;set;}="";
 public List<string> Keywords{get;set;}=new();public List<string> Steps{get;set;}=new();public List<string> Notes{get;set;}=new();
}
public sealed class PublicationLookup
{
 public Publication Publication{get;set;}
 public DistributionReceipt Distribution{get;set;}
}
public sealed class PublicationPage
{
 public string Head{get;set;}="";public List<Publication> Items{get;set;}=new();
 public int? NextOffset{get;set;}
}
public static class ReleaseInformationContract
{
 public const string Marker = "GALREDOR.information";
 /// <summary>
 /// A new array is built on each access. The marker entry's Size must equal its length and its
 /// Sha256 must equal Wire.Hash of these bytes.
 /// </summary>
 public static byte[] MarkerBytes => Encoding.UTF8.GetBytes("GALREDOR release information 1\n");
 public static string[] Documents => new[] { "NUTZUNG.txt", "DATENSCHUTZ.txt", "BETRIEB.txt", "DRITTANBIETER.txt" };
 public static void Require(ContentManifest manifest)
 {
  // SingleOrDefault throws InvalidOperationException rather than InvalidDataException if two
  // entries share the marker path. Paths are compared case-sensitively.
  var file = manifest.Files.SingleOrDefault(f => f.Path == Marker);
  if (file == null || file.Size != MarkerBytes.Length || file.Sha256 != Wire.Hash(MarkerBytes)) throw new InvalidDataException("Missing release information capability");
  // The four documents under "information/" plus component-files.json must each be present with a
  // nonzero size. Only size is checked here, not their hashes.
  foreach (var path in Documents.Select(d => "information/" + d).Concat(new[] { "information/component-files.json" }))
   if (!manifest.Files.Any(f => f.Path == path && f.Size > 0)) throw new InvalidDataException("Incomplete offline release information");
 }
}
public sealed class RolloutTargetProfile
{
 public string Profile { get; set; } = "";
 public string Kind { get; set; } = "";
}
public sealed class RolloutPackageState
{
 public string Id { get; set; } = "";
 public string ManifestHash { get; set; } = "";
 public bool Ready { get; set; }
 public bool Active { get; set; }
}
public sealed class ClientRollout
{
 public long Revision { get; set; }
 public string SnapshotHash { get; set; } = "";
 public List<RolloutTargetProfile> Targets { get; set; } = new();
 public List<RolloutPackageState> Packages { get; set; } = new();
 public long? TotalBytes { get; set; }
 public long? CompletedBytes { get; set; }
 public double? NetworkBytesPerSecond { get; set; }
}
public sealed class RolloutTarget
{
 public long Revision { get; set; }
 /// <summary>
 /// A target that is not assigned an Id is named "current".
 /// </summary>
 public string Id { get; set; } = "current";
 public SignedDocument Snapshot { get; set; } = new();
}
/// <summary>
/// Holds flat progress fields next to ReportedProgress. Percent here is stored as given, unlike the
/// computed one in ReportedRolloutProgress.
/// </summary>
public sealed class RolloutDevice
{
 public string DeviceId { get; set; } = "";
 public string OPSVersion { get; set; } = "";
 public string State { get; set; } = "Unknown";
 public string ErrorCode { get; set; } = "";
 public List<RolloutTargetProfile> Profiles { get; set; } = new();
 public ContentWorkReport ContentWork { get; set; }
 public long? LastSeenUtc { get; set; }
 public long? ContentObservedUtc { get; set; }
 public long? LastSuccessfulSyncUtc { get; set; }
 public long? TotalBytes { get; set; }
 public long? CompletedBytes { get; set; }
 public double? Percent { get; set; }
 public double? NetworkBytesPerSecond { get; set; }
 public long? ContentRevision { get; set; }
 public bool Offline { get; set; }
 public ReportedRolloutProgress ReportedProgress { get; set; }
 // App release state of the device, read by the rollout setup and content hints.
 public bool Activating { get; set; }
 public RolloutFailure? Blocker { get; set; }
 public string Active { get; set; } = "";
 public string ReleasePhase { get; set; } = "";
 public bool UpdateBlocked { get; set; }
 public RolloutFailure? Failure { get; set; }
 public string Mode { get; set; } = "";
}
public sealed class RolloutFailure
{
 public string Code { get; set; } = "";
}
public sealed class ReportedRolloutProgress
{
 public long Revision { get; set; }
 public string State { get; set; } = "Unknown";
 public long ObservedUtc { get; set; }
 public long? TotalBytes { get; set; }
 public long? CompletedBytes { get; set; }
 public double? NetworkBytesPerSecond { get; set; }
 /// <summary>
 /// With TotalBytes 200 and CompletedBytes 50 the result is 25. A TotalBytes of 0 yields 100, and a
 /// null TotalBytes yields null. A null CompletedBytes with a nonzero total also yields null
 /// through lifted arithmetic. The value is not clamped, so completed bytes above the total give
 /// more than 100.
 /// </summary>
 public double? Percent => TotalBytes.HasValue && TotalBytes.Value != 0 ? 100d * CompletedBytes / (double)TotalBytes.Value : TotalBytes.HasValue ? 100 : (double?)null;
}
public sealed class RolloutPilot
{
 public string Subject { get; set; } = "";
 public string DisplayName { get; set; } = "";
 public string State { get; set; } = "Unknown";
 public List<RolloutDevice> Devices { get; set; } = new();
 public bool CanRemove { get; set; }
 /// <summary>
 /// Pairs with CanRemove and with the Token carried by RolloutRemoval.
 /// </summary>
 public string RemovalToken { get; set; } = "";
 public double? Percent { get; set; }
 public double? NetworkBytesPerSecond { get; set; }
 public long? RemainingBytes { get; set; }
}
public sealed class RolloutRemoval
{
 public string Token { get; set; } = "";
}
public sealed class RolloutPage
{
 public long Revision { get; set; }
 public string TargetId { get; set; } = "";
 public string SnapshotHash { get; set; } = "";
 /// <summary>
 /// Carried beside SnapshotHash, which also appears on ClientRollout.
 /// </summary>
 public string RosterHash { get; set; } = "";
 public List<RolloutPilot> Items { get; set; } = new();
 public int? NextOffset { get; set; }
}
