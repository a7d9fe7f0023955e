/*
 * Decides what uninstall does with a tracked file, based on its origin, its provenance and whether
 * it still matches the installed bytes.
 */
namespace GALREDOR.Core;

public enum ContentOrigin
{
    Local,
    OfficialCyvato
}

public enum FileProvenance
{
    Unknown,
    PreExisting,
    OPSInstalled,
    /// <summary>
    /// This alias has the same value as OPSInstalled, so every check against OPSInstalled also
    /// matches it.
    /// </summary>
    Installation = OPSInstalled
}

public enum UninstallDisposition
{
    Preserve,
    RestorePreviousFile,
    EligibleForVerifiedRemoval
}

public static class ContentPolicies
{
    /* A user's existing file remains PreExisting, even with matching bytes. */
    public static FileProvenance ReuseMatchingFile(FileProvenance original) => original;

    public static UninstallDisposition PlanUninstall(
        ContentOrigin origin,
        FileProvenance provenance,
        bool currentFileMatchesInstalledVersion,
        bool hasPreviousFile)
    {
        // Any one failing condition keeps the file, so a local file, a pre-existing file or a file
        // changed since install is never removed or replaced here.
        if (origin != ContentOrigin.OfficialCyvato ||
            provenance != FileProvenance.OPSInstalled ||
            !currentFileMatchesInstalledVersion)
        {
            return UninstallDisposition.Preserve;
        }

        return hasPreviousFile
            ? UninstallDisposition.RestorePreviousFile
            : UninstallDisposition.EligibleForVerifiedRemoval;
    }

    public static string OriginLabel(ContentOrigin origin) =>
        origin == ContentOrigin.OfficialCyvato ? "CYVATO · signiert" : "Lokal · nicht CYVATO-signiert";
}
