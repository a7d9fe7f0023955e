/*
 * Collects per-source problems and running work under one lock and reduces them to the single
 * ReadinessView shown to the user. Read returns the first problem in a fixed source order. If
 * there is none, it returns running work in a second fixed order, and after that a green or empty
 * view depending on whether Verified was called. When the device is already verified, work is
 * hidden until it has run for 600 ms.
 */
using System.Diagnostics;

namespace GALREDOR.Infrastructure;

public sealed class ReadinessStatus {
    public ReadinessStatus(Func<TimeSpan>? clock = null) {
        var watch = Stopwatch.StartNew();
        // The default clock measures time since construction; only differences between clock
        // readings are used.
        this.clock = clock ?? (() => watch.Elapsed);
    }
    public void Problem(string source, string title, string detail, string action) {
        // One entry per source: a later Problem or Waiting call for the same source replaces the
        // earlier entry.
        lock (gate) problems[source] = new ReadinessView {
            Color = "Red", Title = title, Detail = detail, Action = action, Source = source
        };
    }
    // Recoverable but not user-actionable progress, for example waiting for the
    // elevated installer service. Takes precedence over current-moment work so
    // the user sees the actual blocker instead of a work indicator.
    public void Waiting(string source, string title, string detail) {
        lock (gate) problems[source] = new ReadinessView {
            Color = "Yellow", Title = title, Detail = detail, Source = source
        };
    }
    public void Clear(string source) { lock (gate) problems.Remove(source); }
    public void Begin(string source, string title, string detail, double? progress = null) {
        lock (gate) {
            // Re-calling Begin for a running source keeps its original start time, so progress
            // updates do not restart the 600 ms delay.
            var began = work.TryGetValue(source, out var current) ? current.began : clock();
            work[source] = (began, new ReadinessView {
                Color = "Yellow", IsWorking = true, Source = source, Title = title, Detail = detail,
                Progress = progress is null || double.IsNaN(progress.Value) || double.IsInfinity(progress.Value)
                    ? null : Math.Max(0d, Math.Min(100d, progress.Value))
            });
        }
    }
    public void End(string source) { lock (gate) work.Remove(source); }
    public bool HasWork { get { lock (gate) return work.Count > 0; } }
    // Exposes a running task's structured progress.
    public ReadinessView? ReadWork(string source) { lock (gate) return work.TryGetValue(source, out var entry) ? entry.view : null; }
    public void Verified() { lock (gate) verified = true; }
    public void Invalidate() { lock (gate) verified = false; }
    public void Reset() { lock (gate) { verified = false; work.Clear(); problems.Clear(); } }
    public ReadinessView Read(bool onlineAuthorizationValid = false) {
        lock (gate) {
            // True only when the caller says online authorization is still valid, content work is
            // running and an authorization problem is recorded.
            var authorizationWaiting = onlineAuthorizationValid && work.ContainsKey("content") && problems.ContainsKey("authorization");
            foreach (var source in new[] { "account", "paths", "authorization", "management", "content", "update" })
                if (!(source == "authorization" && authorizationWaiting) && problems.TryGetValue(source, out var currentProblem)) return currentProblem;
            foreach (var source in new[] { "update", "publisher", "management", "content" })
                if (work.TryGetValue(source, out var entry) && (!verified || authorizationWaiting || clock() - entry.began >= TimeSpan.FromMilliseconds(600))) return authorizationWaiting
                    ? new ReadinessView {
                        Color = entry.view.Color, Title = entry.view.Title, Detail = entry.view.Detail, Progress = entry.view.Progress,
                        IsWorking = true, Source = "authorization", Action = problems["authorization"].Action,
                        Notice = "Die erneute Anmeldeprüfung ist fehlgeschlagen. Die letzte bestätigte Freigabe ist noch gültig; der laufende Vorgang wird fortgesetzt."
                    } : entry.view;
            return verified ? new ReadinessView { Color = "Green", Title = "Einsatzbereit", Detail = "Alle Inhalte sind aktuell." } : new ReadinessView();
        }
    }
    private readonly Func<TimeSpan> clock;
    private bool verified;
    private readonly object gate = new();
    private readonly Dictionary<string, ReadinessView> problems = new();
    private readonly Dictionary<string, (TimeSpan began, ReadinessView view)> work = new();
}
