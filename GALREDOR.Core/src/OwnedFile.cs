/*
 * Records one file tracked for a target and a package. Every field is validated in the
 * constructor, so an instance holds a normalized path, a lowercase hex SHA-256 and, for
 * OPS-installed files, an install operation id.
 */
using System.Text.RegularExpressions;

namespace GALREDOR.Core;

public sealed class OwnedFile
{
    public string TargetId { get; }
    public string RelativePath { get; }
    public string PackageId { get; }
    public ContentOrigin Origin { get; }
    public FileProvenance Provenance { get; }
    public string Sha256 { get; }
    public string InstallOperationId { get; }

    public OwnedFile(
        string targetId, string relativePath, string packageId, ContentOrigin origin,
        FileProvenance provenance, string sha256, string installOperationId)
    {
        if (string.IsNullOrWhiteSpace(targetId) || string.IsNullOrWhiteSpace(packageId))
            throw new ArgumentException("Missing identity.");
        // The path is checked before the hash, so a bad path is reported first.
        RelativePath = ContentPath.Normalize(relativePath);
        // The \z anchor rejects a trailing newline that $ would accept.
        if (sha256 is null || sha256.Length != 64 || !Regex.IsMatch(sha256, @"\A[0-9a-fA-F]{64}\z"))
            throw new ArgumentException("Invalid SHA-256.");
        if (!Enum.IsDefined(origin) || !Enum.IsDefined(provenance))
            throw new ArgumentException("Unknown ownership value.");
        // Only OPSInstalled needs the operation id; other provenances may pass null.
        if (provenance == FileProvenance.OPSInstalled && string.IsNullOrWhiteSpace(installOperationId))
            throw new ArgumentException("Installation evidence required.");
        TargetId = targetId; PackageId = packageId; Origin = origin; Provenance = provenance;
        // Lowercasing makes hashes given in either case compare equal as strings.
        Sha256 = sha256.ToLowerInvariant(); InstallOperationId = installOperationId;
    }
}
