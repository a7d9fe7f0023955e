namespace GALREDOR.Admin;

/// <summary>
/// Setup state of one member device, as returned by
/// GET /api/v1/admin/members/{subject}/devices/{device}/setup.
/// </summary>
internal sealed class DeviceSetupView
{
    /// <summary>"Update", "AccessRequired", "Blocker" or "Install".</summary>
    public string Mode { get; set; } = "";
    public DeviceSetupProblem? Problem { get; set; }
}
internal sealed class DeviceSetupProblem
{
    /// <summary>"OldInstallation" or "AdministratorInstall".</summary>
    public string Kind { get; set; } = "";
    public string Detail { get; set; } = "";
}
/// <summary>
/// Segoe MDL2 Assets glyphs for rollout setup hints.
/// </summary>
internal static class Symbols
{
    internal const string UpdateDownload = "\uE896", Warning = "\uE7BA", RingHazard = "\uE783", Admin = "\uE7EF", Activating = "\uE895";
}
