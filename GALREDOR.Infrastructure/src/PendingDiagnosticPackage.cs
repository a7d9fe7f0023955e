using System.Security.Cryptography;
namespace GALREDOR.Infrastructure;

/// <summary>A privacy-reviewed bounded evidence package awaiting the shared activation-time upload path.</summary>
public sealed class PendingDiagnosticPackage
{
    public long CreatedMilliseconds { get; set; }
    public string Owner { get; set; } = "";
    public string Id { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// An empty payload is the default until a package is filled in.
    /// </summary>
    public byte[] Payload { get; set; } = [];
}
