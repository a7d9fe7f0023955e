/*
 * Declares an IOException subtype for rejected content imports and a mutable holder for an
 * imported package's revision, source and manifest.
 */
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using GALREDOR.Core;

namespace GALREDOR.Infrastructure;

public sealed class ContentImportProblem(string message) : IOException(message);

public sealed class ImportedContentPackage
{
    public long BaseRevision { get; set; }
    public string Source { get; set; } = "";
    public ContentManifest Manifest { get; set; } = new();
    internal bool NeedsTankerDescription { get; set; }
}
