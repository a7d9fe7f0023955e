/*
 * Holds one content package's location problem: its ids, registered target, expected path, detail,
 * and optional diagnostic codes with a reason that defaults to "Unknown".
 */
namespace GALREDOR.Infrastructure;

public sealed class ContentLocationIssue
{
    public string PackageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string RegisteredTarget { get; set; } = "";
    public string ExpectedPath { get; set; } = "";
    public string Detail { get; set; } = "";
    public int? DiagnosticHResult { get; set; }
    public int? DiagnosticNativeError { get; set; }
    public string DiagnosticReason { get; set; } = "Unknown";
}
