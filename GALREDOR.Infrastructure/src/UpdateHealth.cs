/*
 * Tracks whether an automatic update is still making progress. Each call to
 * UpdateHealthWatchdog.Observe rewrites Alarm and SecondsWithoutProgress on the snapshot. It
 * returns true only when a new alarm should be reported. The watchdog keeps the stall start, the
 * last progress signature and report flags between calls, so one instance must be fed successive
 * snapshots with a steadily advancing clock.
 */
using System.Globalization;

namespace GALREDOR.Infrastructure;

public sealed class UpdateHealthSnapshot
{
	public bool Eligible { get; set; }
	public string Phase { get; set; } = "Unchecked";
	public string Blocker { get; set; } = "None";
	public bool OnlineAuthorized { get; set; }
	public string Authorization { get; set; } = "Unknown";
	public bool InstalledUpdateSupported { get; set; }
	public long ObservedUtc { get; set; }
	public AuthorizationEvidence? AuthorizationEvidence { get; set; }
	public MaintenanceJobEvidence? AuthorizationJob { get; set; }
	public MaintenanceJobEvidence? UpdateJob { get; set; }
	public MaintenanceJobEvidence? OfferJob { get; set; }
	public bool AutomaticDiscovery { get; set; }
	public bool ModmanagementEnabled { get; set; }
	public bool OfficialContentEnabled { get; set; }
	public long Attempts { get; set; }
	public long? LastCompletedCheckUtc { get; set; }
	public double? SecondsSinceCompletedCheck { get; set; }
	public string OfferedVersion { get; set; } = "";
	public long ProgressBytes { get; set; }
	public long ProgressFiles { get; set; }
	public string PreparationPhase { get; set; } = "";
	public long PreparationFiles { get; set; }
	public double? ContentProgressPercent { get; set; }
	public double SecondsWithoutProgress { get; set; }
	public string[] HandoffBlockers { get; set; } = [];
	public double HandoffRetrySeconds { get; set; }
	public int ActiveOperations { get; set; }
	public string Alarm { get; set; } = "";
}

public sealed class UpdateHealthWatchdog
{
	TimeSpan progressAt;
	string signature = "";
	TimeSpan? lastReport;
	bool reported;
	public bool Observe(UpdateHealthSnapshot state, TimeSpan now)
	{
		state.Alarm = "";
		state.SecondsWithoutProgress = 0;
		// Ineligible or deliberately blocked updates clear the signature. The next eligible
		// observation then differs from it and restarts the stall timer from that moment.
		if (!state.Eligible || state.Blocker is "UserWork" or "Dcs" or "Closing")
		{
			signature = "";
			reported = false;
			return false;
		}
		// Any change in these fields counts as progress and resets the timer. For example,
		// ProgressBytes going from 500 to 800 restarts the 120-second count.
		var next = state.Phase + "|" + state.LastCompletedCheckUtc + "|" + state.ProgressBytes +
			"|" + state.ProgressFiles + "|" + state.PreparationPhase + "|" + state.PreparationFiles;
		// Content percent is added only in range and only while current content is blocking. The
		// "R" format makes even a tiny change, say 41.5 to 41.50001, count as progress.
		if (state.Phase == "Current" && state.Blocker == "AutomaticContent" &&
			state.ContentProgressPercent is >= 0 and <= 100)
			next += "|content:" + state.ContentProgressPercent.Value.ToString("R",
				CultureInfo.InvariantCulture);
		if (signature != next)
		{
			signature = next;
			progressAt = now;
			reported = false;
		}
		// Clamped so that a clock reading earlier than progressAt gives zero rather than a
		// negative stall.
		state.SecondsWithoutProgress = Math.Max(0, (now - progressAt).TotalSeconds);
		var checking = state.Phase is "Checking" or "Preparing" or "Prepared";
		if (checking && state.SecondsWithoutProgress >= 120)
			state.Alarm = "NoProgress";
		else if (state.Phase == "Unchecked" && state.SecondsWithoutProgress >= 120)
			state.Alarm = "InitialCheckMissing";
		else if (!checking && state.SecondsWithoutProgress >= 120 &&
			state.SecondsSinceCompletedCheck is >= 600)
			state.Alarm = "PeriodicCheckOverdue";
		// A stall is reported once per signature, and never within five minutes of the previous
		// report. A suppressed alarm leaves reported false. Trace: a report at 0 s and new
		// progress at 60 s give an alarm at 180 s that returns false, then true at 300 s if the
		// stall persists.
		if (state.Alarm == "" || reported || lastReport is { } at &&
			now - at < TimeSpan.FromMinutes(5))
			return false;
		reported = true;
		lastReport = now;
		return true;
	}
}
