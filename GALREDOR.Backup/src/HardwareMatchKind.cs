namespace GALREDOR.Backup;

/// <summary>
/// How a saved controller relates to the attached ones: the same instance, one device with the same
/// stable id, unclear, a changed device, or none at all.
/// </summary>
public enum HardwareMatchKind
{
    ExactIdentity,
    UniqueStableIdentity,
    ConfirmationRequired,
    Incompatible,
    Missing
}
