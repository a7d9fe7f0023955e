/*
 * Proposes how to move livery bundles that were scanned as mods into the installation folder over
 * to separate livery packages in SavedGames. Each qualifying manifest has its file paths mapped
 * through LiverySourceLayout, is split into one cloned manifest per three-segment folder, and each
 * clone is checked with AdministrationRules. The catalog is checked with DistributionRules before
 * and after the change, and the result maps each old manifest Id to its replacements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;

using C = ContentManifest;

/// <summary>Offline-Entwurf ausschließlich für GUI-/Scan-erzeugte Livery-Sammelpakete.</summary>
public static class LiveryTargetCorrection {

    public static Dictionary<string, ContentManifest[]> Propose(IEnumerable<C> input) {
        var all = input.ToArray();
        DistributionRules.Catalog(all);

        // Keys ignore case, so two source Ids that differ only in case would make Add throw.
        var result = new Dictionary<string, ContentManifest[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var old in all.Where(m =>
            m.Type == "Mod" &&
            m.Target == "DcsInstallation" &&
            m.Pack?.Kind == "Livery")) {
            // The path is mapped from the manifest root joined to the file's relative path with
            // "/".
            var mapped = old.Files.Select(f => new { File = f, Path = LiverySourceLayout.SavedGamesPath(old.Root + "/" + f.Path) }).ToArray();

            // A single unmappable file leaves the whole manifest out of the result, so it stays as
            // it is.
            if (mapped.Any(p => p.Path == null)) continue;

            // Abhängigkeiten/Konflikte sind paketgebundene Leistungsanforderungen. Der Scan-Mappingweg darf
            // diese nicht stillschweigend übernehmen; der bestehende Entwurf bleibt unverändert.
            if (old.Dependencies.Count > 0 || old.Conflicts.Count > 0 || all.Any(m => m.Dependencies.Contains(old.Id) || m.Conflicts.Contains(old.Id)))
                throw new InvalidDataException("Livery-Zielkorrektur mit Paketabhängigkeiten erfordert einen gesonderten Entwurf.");

            // Mapped paths are grouped by their first three segments. For example, "A/B/C/x/y.dds"
            // gets the key "A/B/C" and the file path "x/y.dds".
            var split = mapped.GroupBy(p => string.Join("/", p.Path.Split('/').Take(3)), StringComparer.OrdinalIgnoreCase);
            result.Add(old.Id, [.. split.Select(g => {
                // The clone is made by encoding and then decoding old, and its fields are then
                // overwritten for the new target.
                var clone = Wire.Decode<ContentManifest>(Wire.Encode(old));
                clone.Schema = 1;
                clone.Type = "Livery";
                clone.Target = "SavedGames";
                clone.Root = g.Key;
                // The Id comes from the lowercased root, so the same folder gets the same Id
                // whatever its case.
                clone.Id = "livery-" + Wire.Hash(Encoding.UTF8.GetBytes(g.Key.ToLowerInvariant()))[..32];
                clone.Version = "1.0.0";
                clone.Pack.Kind = "Livery";
                clone.Files = [.. g.Select(p => {
                    var f = Wire.Decode<ManifestFile>(Wire.Encode(p.File));
                    f.Path = string.Join("/", p.Path.Split('/').Skip(3));
                    return f;
                })];
                // description.lua must sit directly in the new root, after the first three
                // segments are removed.
                if (!clone.Files.Any(f => f.Path.Equals("description.lua", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Livery-Zielkorrektur ohne description.lua nicht möglich.");
                AdministrationRules.Manifest(clone);
                return clone;
            })]);
        }

        // The second check runs on the catalog with each replaced manifest swapped for its
        // proposed pieces.
        DistributionRules.Catalog([.. all.Where(m => !result.ContainsKey(m.Id)), .. result.Values.SelectMany(m => m)]);
        return result;
    }
}
