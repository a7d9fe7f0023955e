/*
 * Plain serializable shapes for a performance report: aggregate metrics per step and per state,
 * timed channel state transitions with a count of omitted ones, and optional server download
 * metrics.
 */
using System.Text.Json.Serialization;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class PerformanceMetric {
	public string Step { get; set; } = "";
	public long Calls { get; set; }
	public long Running { get; set; }
	public long Bytes { get; set; }
	public double TotalMilliseconds { get; set; }
	public double OwnMilliseconds { get; set; }
	public double MaximumMilliseconds { get; set; }
}

public sealed class PerformanceTransition {
	public double AtMilliseconds { get; set; }
	public string Channel { get; set; } = "";
	public string State { get; set; } = "";
}

public sealed class PerformanceReport {
	public int Schema { get; set; } = 1;
	/// <summary>
	/// Schema 1 and Available true are the defaults, so a freshly built report needs neither set.
	/// </summary>
	public bool Available { get; set; } = true;
	public bool Archived { get; set; }
	public string Session { get; set; } = "";
	public string OPSVersion { get; set; } = "";
	public long StartedUtc { get; set; }
	public bool Recording { get; set; }
	public double ElapsedMilliseconds { get; set; }
	public List<PerformanceMetric> Steps { get; set; } = [];
	public List<PerformanceMetric> States { get; set; } = [];
	public List<PerformanceTransition> Transitions { get; set; } = [];
	public long OmittedTransitions { get; set; }
	public ServerTransferMetrics? ServerDownloads { get; set; }
}
