// Repeat of LifecycleWindowsReport/LifecycleWindowsEvent, moved out of Lifecycle.cs; the LifecyclePersistence.cs
// copies match their only reader and writer (LifecycleWindowsEvents), so this one is kept out of the build
// (see GALREDOR.Infrastructure.csproj). LifecycleWindowsAction belongs to this copy and is used nowhere else.
namespace GALREDOR.Infrastructure;

public sealed class LifecycleWindowsReport
{
    public string Coverage { get; set; } = "";
    public string StartupEntry { get; set; } = "";
    public string ScheduledTask { get; set; } = "";
    public string ManifestHash { get; set; } = "";
    public long ManifestFileLength { get; set; }
    public long ManifestLastWriteUtcMilliseconds { get; set; }
    public bool? ManifestReadOnly { get; set; }
    public List<LifecycleWindowsEvent> Events { get; set; } = new();
}
public sealed class LifecycleWindowsEvent
{
    public long UtcMilliseconds { get; set; }
    public string ProviderId { get; set; } = "";
    public string ChannelName { get; set; } = "";
    public string EventCode { get; set; } = "";
    public string ActivityCode { get; set; } = "";
    public int? ProcessId { get; set; }
    public string Outcome { get; set; } = "Observed";
    public int? StatusCode { get; set; }
    public List<LifecycleWindowsAction> Actions { get; set; } = new();
}
public sealed class LifecycleWindowsAction
{
    public int Row { get; set; }
    public string ActionType { get; set; } = "";
    public string Hash { get; set; } = "";
    public bool ReferencesManifest { get; set; }
}
