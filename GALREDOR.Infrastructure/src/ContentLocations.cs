/*
 * Data shapes for a content location change journal. A journal records old and new paths,
 * identities, kind, active group and a phase starting at "Prepared". Each record change pairs a
 * record's name and JSON object before and after.
 */
using System.Text.Json; using System.Text.Json.Nodes;
namespace GALREDOR.Infrastructure;

public sealed class LocationRecordChange
{
    public string BeforeName { get; set; } = "";
    public string AfterName { get; set; } = "";
    public JsonObject Before { get; set; } = new();
    public JsonObject After { get; set; } = new();
}

public sealed class ContentLocationJournal
{
    public int Schema { get; set; } = 1;
    public string Phase { get; set; } = "Prepared";
    public string OldPath { get; set; } = "";
    public string NewPath { get; set; } = "";
    public string Identity { get; set; } = "";
    public string Kind { get; set; } = "";
    public string StateIdentity { get; set; } = "";
    public string ActiveGroup { get; set; } = "";
    public List<LocationRecordChange> Records { get; set; } = [];
}
