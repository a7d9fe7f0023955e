/*
 * Holds the records saved for locally imported content packages. Each record has its signed
 * snapshot, source packages, group bindings, phase and error. LocalContentIndex holds the list of
 * these records, and LocalContentKey holds a single Xml string.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;

public sealed class LocalContentRecord {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Records start in "Preparing" until their phase is set.
    /// </summary>
    public string Phase { get; set; } = "Preparing";
    public string Error { get; set; } = "";
    public SignedDocument Snapshot { get; set; } = new();
    public List<ImportedContentPackage> Sources { get; set; } = [];
    public List<ModGroupBinding> Bindings { get; set; } = [];
    public string ActiveGroup { get; set; } = "";

    /// <summary>Lokaler Hilfszustand für ein erzwungenes Zielbereichsverzeichnis.</summary>
    public bool Hidden { get; set; }

    /// <summary>Manifestierte lokale Zielbereichskorrektur; Anzeige liest keine Zielkorrektur aus fremdem Zustand.</summary>
    public LocalTargetChange? TargetChange { get; set; }
    /// <summary>
    /// Not serialized. It falls back to the package Id while no active group is set, so every
    /// record has a group.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string GroupId => ActiveGroup == "" ? Id : ActiveGroup;
}
/// <summary>
/// Holds the list of local package records.
/// </summary>
public sealed class LocalContentIndex { public List<LocalContentRecord> Packages { get; set; } = []; }
public sealed class LocalContentKey { public string Xml { get; set; } = ""; }
