/*
 * Checks that a release, an installed payload and a finished probe process all support the
 * isolated startup protocol, and that SQLite works at startup. The manifest and evidence checks
 * each look for the one marker file at path MarkerName and require its size and SHA-256 to match
 * the contract's marker bytes. Accepts judges an exited probe by its exit code and its health
 * report.
 */
using GALREDOR.Protocol;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace GALREDOR.Infrastructure;
public static class ApplicationStartupProbe {
  public const string MarkerName = "GALREDOR.startup";
  public const string Protocol = "IsolatedStartupV1";
  public static byte[] MarkerBytes => ApplicationContract.StartupMarkerBytes;
  public static void RequireManifest(ContentManifest manifest) {
    // SingleOrDefault throws if the manifest lists the marker path more than once, so a duplicate
    // entry fails as well as a missing one.
    var marker = manifest.Files.SingleOrDefault(f => f.Path == MarkerName);
    if(marker is null || marker.Size != MarkerBytes.Length || marker.Sha256 != Wire.Hash(MarkerBytes)) throw new InvalidDataException("Release does not support the isolated startup protocol");
  }
  internal static void RequireEvidence(PackageEvidence evidence) {
    var marker = evidence.Files.SingleOrDefault(f => f.Path == MarkerName);
    if(marker is null || marker.Size != MarkerBytes.Length || marker.Hash != Wire.Hash(MarkerBytes)) throw new IOException("Installed payload lacks the isolated startup protocol");
  }
  /// <summary>
  /// The nonce must be exactly 64 lowercase hex characters, so uppercase fails. The health report
  /// must echo this protocol, nonce and process id, and the process must have exited with code 0.
  /// </summary>
  public static bool Accepts(UpdateHealth? health, string nonce, int processId, bool hasExited, int? exitCode) =>
    hasExited && exitCode == 0 && processId > 0 && nonce is not null && nonce.Length == 64 && nonce.All("0123456789abcdef".Contains) &&
    health is not null && health.ProbeProtocol == Protocol && health.Nonce == nonce && health.ProcessId == processId;
  public static void CheckDependencies() {
    using var connection = new SqliteConnection("Data Source=:memory:;Pooling=False");
    connection.Open();
    using var command = connection.CreateCommand();
    // The table round-trips the value 78, so any other scalar means SQLite did not run the
    // statements.
    command.CommandText = "CREATE TABLE probe(value INTEGER NOT NULL); INSERT INTO probe VALUES (78); SELECT value FROM probe;";
    if(Convert.ToInt32(command.ExecuteScalar()) != 78) throw new IOException("SQLite startup probe failed");
  }
}
