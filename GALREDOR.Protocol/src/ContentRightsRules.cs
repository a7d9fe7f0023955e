/*
 * Checks the free-text parts of content rights and evidence references, throwing
 * InvalidDataException on the first failure. Require skips Application manifests, checks rights
 * only when they are present, and checks evidence only when it is given.
 */
using System.IO;
using System.Linq;

namespace GALREDOR.Protocol;

public static class ContentRightsRules
{
    /// <summary>
    /// Rejects null, text longer than maximum, blank text when required, and any control character;
    /// multiline lets only newline, carriage return and tab through.
    /// </summary>
    private static void Text(string value, int maximum, bool required, bool multiline = false)
    {
        if (value == null || value.Length > maximum ||
            required && string.IsNullOrWhiteSpace(value) ||
            value.Any(c => char.IsControl(c) && (!multiline || c is not ('\n' or '\r' or '\t'))))
            throw new InvalidDataException("Invalid content rights text");
    }
    public static void Validate(ContentRights rights)
    {
        if (rights == null || rights.Schema != 1)
            throw new InvalidDataException("Invalid content rights schema");
        Text(rights.Creator, 500, false);
        Text(rights.Source, 2000, false);
        Text(rights.DistributionBasis, 2000, false);
        Text(rights.Notice, 65536, false, true);
    }
    public static void Evidence(string reference) => Text(reference, 2000, false);
    public static void Require(ContentManifest manifest, string evidence = null, bool requireEvidence = false)
    {
        if (manifest.Type == "Application")
            return;
        if (manifest.Rights != null)
            Validate(manifest.Rights);
        if (evidence != null)
            Evidence(evidence);
    }
}
