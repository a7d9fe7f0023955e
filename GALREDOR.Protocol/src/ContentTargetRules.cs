/*
 * Enforces where content packages may install and that their claims do not overlap. Validate
 * checks one manifest: the root must already be canonical, schema and type decide the allowed
 * target and root, and Mod and Mission file lists must be canonical and stay out of reserved
 * folders. ValidateCatalogClaims and OverlappingClaims compare manifests per target, without
 * regard to case, using full file paths for missions and the root for every other type.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using GALREDOR.Core;

namespace GALREDOR.Protocol;

public static class ContentTargetRules
{
    public const string SavedGames = "SavedGames";
    public const string DcsInstallation = "DcsInstallation";
    public const string MissionRoot = "Missions/Jalreria";
    public static void ValidateCatalogClaims(IEnumerable<ContentManifest> manifests)
    {
        // Missions claim each file as Root/Path, since schema 1 missions all share MissionRoot,
        // while other types claim their whole root; claims are only compared within one target.
        var claims = manifests.SelectMany(m => (m.Type == "Mission" ? m.Files.Select(f => m.Root + "/" + f.Path) : new[] { m.Root }).Select(path => new { Target = m.Target, Path = path, Owner = m.Id })).GroupBy(c => c.Target);
        foreach (var target in claims)
        {
            string previous = null, owner = null;
            // Each claim is compared only with the one before it. The slash added to the sort key
            // keeps a parent next to its children: Mods/A-B/ sorts before Mods/A/ because hyphen
            // is below slash, which leaves Mods/A/ directly ahead of Mods/A/x/.
            foreach (var claim in target.OrderBy(c => c.Path + "/", StringComparer.OrdinalIgnoreCase))
            {
                // Claims by the same owner pass, and the slash in the prefix test keeps Mods/A
                // from matching Mods/AB.
                if (previous != null && !string.Equals(owner, claim.Owner, StringComparison.OrdinalIgnoreCase) &&
                    (claim.Path.Equals(previous, StringComparison.OrdinalIgnoreCase) ||
                     claim.Path.StartsWith(previous + "/", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Overlapping package roots");
                previous = claim.Path;
                owner = claim.Owner;
            }
        }
    }
    /// <summary>
    /// Pairwise form of the catalog check: different targets never overlap; two missions overlap
    /// when a file path of one equals, or lies under, a file path of the other; any other pair
    /// compares roots.
    /// </summary>
    public static bool OverlappingClaims(ContentManifest a, ContentManifest b)
    {
        if (a.Target != b.Target)
            return false;
        if (a.Type == "Mission" && b.Type == "Mission")
        {
            var paths = new HashSet<string>(a.Files.Select(f => a.Root + "/" + f.Path), StringComparer.OrdinalIgnoreCase);
            var other = new HashSet<string>(b.Files.Select(f => b.Root + "/" + f.Path), StringComparer.OrdinalIgnoreCase);
            return other.Any(p => Claimed(paths, p)) || paths.Any(p => Claimed(other, p));
        }
        return a.Root.Equals(b.Root, StringComparison.OrdinalIgnoreCase) ||
            a.Root.StartsWith(b.Root + "/", StringComparison.OrdinalIgnoreCase) ||
            b.Root.StartsWith(a.Root + "/", StringComparison.OrdinalIgnoreCase);
    }
    public static void Validate(ContentManifest manifest)
    {
        if (manifest == null)
            throw new InvalidDataException("Missing content target");
        // Rejects non-canonical roots instead of rewriting them, so the later prefix checks see
        // exactly the stored root.
        var root = ContentPath.Normalize(manifest.Root);
        if (root != manifest.Root)
            throw new InvalidDataException("Use canonical target paths");
        // Schema 3 accepts Mod only, at either target, with no limit on the root; schema 2
        // confines installation mods to Bazar, CoreMods or Mods, or to paths below them.
        if (manifest.Schema == 3)
        {
            if (manifest.Type != "Mod" || manifest.Target != SavedGames && manifest.Target != DcsInstallation)
                throw new InvalidDataException("Invalid explicit content target");
        }
        else if (manifest.Schema == 2)
        {
            if (manifest.Type != "Mod" || manifest.Target != DcsInstallation ||
                !new[] { "Bazar", "CoreMods", "Mods" }.Any(p => root.Equals(p, StringComparison.OrdinalIgnoreCase) ||
                    root.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Unsupported installation mod target");
        }
        else if (manifest.Schema == 1)
        {
        if (manifest.Type == "Livery")
        {
            if (manifest.Target != SavedGames || !root.StartsWith("Liveries/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid livery target");
        }
        else if (manifest.Type == "Mod")
        {
            if (manifest.Target != SavedGames || !root.StartsWith("Mods/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid mod target");
        }
        else if (manifest.Type == "Mission")
        {
            if (manifest.Target != SavedGames || root != MissionRoot || manifest.Files == null ||
                manifest.Files.Any(f => f == null || string.IsNullOrEmpty(f.Path) || !f.Path.EndsWith(".miz", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Invalid mission target");
        }
        else if (manifest.Type == "Application")
        {
            if (manifest.Target != "Application" || root != "app")
                throw new InvalidDataException("Invalid application target");
        }
        else
        {
            throw new InvalidDataException("Unsupported package type");
        }
        }
        else
            throw new InvalidDataException("Unsupported content schema");
        if (manifest.Type == "Mod" || manifest.Type == "Mission")
        {
            if (manifest.Files == null)
                throw new InvalidDataException("Missing mod inventory");
            foreach (var file in manifest.Files)
            {
                if (file == null)
                    throw new InvalidDataException("Missing mod file");
                var normalized = ContentPath.Normalize(file.Path);
                // A file passes only when its path is already canonical and no segment of
                // root/path is .GALREDOR or .ops-files, in any case.
                if (normalized == file.Path && !(root + "/" + normalized).Split('/').Any(p =>
                    p.Equals(".GALREDOR", StringComparison.OrdinalIgnoreCase) ||
                    p.Equals(".ops-files", StringComparison.OrdinalIgnoreCase)))
                    continue;
                throw new InvalidDataException("Mod target collides with OPS recovery storage");
            }
        }
    }
    /// <summary>
    /// Trims one trailing segment per pass and reports whether path or any parent of it is claimed;
    /// e.g. Missions/Jalreria/a.miz tries itself, then Missions/Jalreria, then Missions.
    /// </summary>
    internal static bool Claimed(HashSet<string> claims, string path)
    {
        while (true)
        {
            if (claims.Contains(path))
                return true;
            var index = path.LastIndexOf('/');
            if (index < 0)
                return false;
            path = path.Substring(0, index);
        }
    }
}
