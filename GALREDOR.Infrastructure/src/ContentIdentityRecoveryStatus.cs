/*
 * Settable holder for a phase name, package count, start time and optional completion time.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class ContentIdentityRecoveryStatus {
    public string Phase { get; set; } = "None";

    public int Packages { get; set; }

    public long StartedUtc { get; set; }

    /// <summary>
    /// Stays null until assigned, while StartedUtc defaults to zero.
    /// </summary>
    public long? CompletedUtc { get; set; }
}
