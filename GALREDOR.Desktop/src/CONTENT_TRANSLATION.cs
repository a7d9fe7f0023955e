/*
 * Plain data holders for content rows: saved selection preferences keyed by origin and subject
 * with a disabled list, a display snapshot that bundles signed documents, rows, client status and
 * confirmed context, a single display row, and a record of an install attempt with its failure
 * count. Strings default to empty and lists to new empty lists, so fresh instances need no null
 * checks.
 */
using System.Collections.Generic;
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File ownership: Content row translation.
public sealed class ContentSelectionPreferences
{
    public string Origin { get; set; } = "";
    public string Subject { get; set; } = "";
    public List<string> Disabled { get; set; } = [];
}
public sealed class ContentDisplaySnapshot
{
    public string Origin { get; set; } = "";
    public string Subject { get; set; } = "";
    public List<SignedDocument> Documents { get; set; } = [];
    public List<ContentDisplayRow> Rows { get; set; } = [];
    public ClientStatus Status { get; set; } = new();
    public string ConfirmedContext { get; set; } = "";
}
public sealed class ContentDisplayRow
{
    public string Id { get; set; } = "";
    public string State { get; set; } = "";
    public string Color { get; set; } = "Green";
    public bool Selected { get; set; }
}
public sealed class ContentAttemptSnapshot
{
    public string Origin { get; set; } = "";
    public string Subject { get; set; } = "";
    public string OPSVersion { get; set; } = "";
    public bool Failed { get; set; }
    public int AutomaticFailures { get; set; }
    public bool NeedsHelp { get; set; }
}
