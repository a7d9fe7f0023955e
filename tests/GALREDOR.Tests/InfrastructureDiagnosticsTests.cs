/*
 * Tests diagnostics end to end: DiagnosticTrace writes through its static Sink into a
 * DiagnosticJournal, and DiagnosticReporter drains that journal into a send delegate under a retry
 * delay. Further tests check that SupportDiagnostics keeps earlier storage snapshots, and check
 * the update-health receipts, the watchdog, the time estimate and the German progress texts
 * against fixed inputs. Sink is static for the whole process, so the first test resets it in a
 * finally block, and the class shares the "Infrastructure statics" collection so that no other
 * test touching it runs in parallel. The clocks are injected or passed as explicit instants, so no
 * test waits in real time.
 */
using System.Text.Json;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Xunit;

namespace GALREDOR.Tests;

[Collection("Infrastructure statics")]
public class InfrastructureDiagnosticsTests
{
    /// <summary>
    /// These are the workflows traced at the default level, which keeps them apart from the Update
    /// records traced at Error.
    /// </summary>
    static readonly DiagnosticWorkflow[] Mine = [DiagnosticWorkflow.Catalog, DiagnosticWorkflow.Download, DiagnosticWorkflow.Mod];

    [Fact]
    public async Task TracedFailuresReachTheServerWithOwnFramesOnly()
    {
        var journal = new DiagnosticJournal(new MemoryState());
        var owner = Wire.Hash("owner"u8.ToArray());
        DiagnosticTrace.Sink = r => journal.Append(r, owner);
        try
        {
            // Catalog completes, Update runs at Error, Download fails with a JsonException and Mod
            // is cancelled; both exceptions reach the caller unchanged.
            DiagnosticTrace.Run(DiagnosticWorkflow.Catalog, () => 1);
            // Traced at Error as content preparation is: queued to the server like warnings.
            DiagnosticTrace.Run(DiagnosticWorkflow.Update, () => 1, DiagnosticLevel.Error);
            Assert.Throws<JsonException>(() => DiagnosticTrace.Run(DiagnosticWorkflow.Download, () => JsonSerializer.Deserialize<int>("x")));
            Assert.Throws<OperationCanceledException>(() => DiagnosticTrace.Run<int>(DiagnosticWorkflow.Mod, () => throw new OperationCanceledException()));
        }
        finally { DiagnosticTrace.Sink = null; }
        // Begin and Complete, Begin and Fail, Begin and Cancel all stay in the local ring.
        Assert.Equal(6, journal.Snapshot().Count(r => Mine.Contains(r.Workflow)));

        var sent = new List<DiagnosticRecord>();
        // The fake server keeps each record it is sent and answers with a receipt that carries the
        // same Id.
        var reporter = new DiagnosticReporter(journal, owner, (r, _) => { sent.Add(r); return Task.FromResult(new DiagnosticReceipt { Id = r.Id }); });
        var now = DateTimeOffset.UtcNow;
        while (await reporter.TrySend(now, default)) now = now.AddSeconds(10);
        // Both Update records are sent at Error, the level they were traced with.
        Assert.Equal(2, sent.Count(r => r.Workflow == DiagnosticWorkflow.Update && r.Level == DiagnosticLevel.Error));
        // Of the default-level workflows, only the Download failure is sent; the completed Catalog
        // run and the cancelled Mod run stay local.
        var failure = Assert.Single(sent, r => Mine.Contains(r.Workflow));
        // A JsonException is classed as a Data failure.
        Assert.Equal((DiagnosticWorkflow.Download, DiagnosticAction.Failed, DiagnosticFailure.Data), (failure.Workflow, failure.Action, failure.Failure));
        Assert.Contains("GALREDOR.Infrastructure.DiagnosticTrace.Run", failure.Frames);
        // Only frames from the program's own namespaces are kept, so test-runner and framework
        // frames are dropped.
        Assert.All(failure.Frames, f => Assert.StartsWith("GALREDOR.", f));
    }

    [Fact]
    public async Task JournalRefusesTamperedRingsPrunesOldEntriesAndReporterBacksOff()
    {
        // The lambda captures clock, so advancing clock later moves the journal's notion of now.
        var state = new MemoryState(); long clock = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var journal = new DiagnosticJournal(state, () => clock);
        var owner = Wire.Hash("owner"u8.ToArray());
        var record = new DiagnosticRecord { OperationId = Guid.NewGuid().ToString("N"), Level = DiagnosticLevel.Warning };
        // Appending the same record twice leaves a single entry.
        journal.Append(record, owner); journal.Append(record, owner);
        Assert.Single(journal.Snapshot());
        // An owner that is not in hash form is refused.
        Assert.Throws<InvalidDataException>(() => journal.Append(new DiagnosticRecord { OperationId = record.OperationId }, "ABC"));

        var calls = 0;
        var reporter = new DiagnosticReporter(journal, owner, (r, _) => ++calls == 1 ? throw new HttpRequestException("down") : Task.FromResult(new DiagnosticReceipt { Id = r.Id }));
        var now = DateTimeOffset.UtcNow;
        // The first send throws and returns false; at 5 s the reporter is still waiting and does
        // not call the delegate; at 11 s it retries and succeeds, so the delegate runs only twice
        // and the retry delay lies between 5 and 11 seconds.
        Assert.False(await reporter.TrySend(now, default));
        Assert.False(await reporter.TrySend(now.AddSeconds(5), default));
        Assert.True(await reporter.TrySend(now.AddSeconds(11), default));
        Assert.Equal(2, calls);

        // Fifteen days later the entry has been pruned.
        clock += 15 * 86400;
        Assert.Empty(journal.Snapshot());
        // An entry stamped 301 seconds ahead of the clock is treated as tampering when the journal
        // is read.
        state.Write(DiagnosticJournal.FileName, new DiagnosticJournalState { Entries = { new DiagnosticJournalEntry { RecordedUtc = clock + 301, Event = record } } });
        Assert.Throws<InvalidDataException>(() => journal.Snapshot());
    }

    [Fact]
    public void PreviousStorageHoldsTheEarlierInventoryNotTheEarlierStep()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "a"); File.WriteAllText(Path.Combine(root, "b.txt"), "b");
            // Support output goes under logs/support in the scanned root, tagged with version
            // "1.0".
            var support = new SupportDiagnostics(Path.Combine(root, "logs", "support"), "1.0");
            string Scan()
            {
                // Stepped as the client's storage scan steps it, then the finished snapshot.
                using var storage = new SupportStorage(root, root);
                while (!storage.Finished) support.Storage(storage.Advance(1, 100));
                support.Storage(storage.Snapshot());
                return storage.Snapshot().InventoryId;
            }
            // After two scans, the previous storage must be the finished inventory of the first
            // scan, not a partial step of the second.
            var first = Scan(); Scan();
            var previous = support.Snapshot().Sessions[0].PreviousStorage!;
            Assert.Equal((first, true), (previous.InventoryId, previous.Finished));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void TheStartupProbeReceiptIsReadBackAsPassed()
    {
        var nonce = Wire.Hash("probe"u8.ToArray());
        // Stored as the client's --update-health probe writes it, decoded as the launcher's state read does.
        var health = Wire.DecodeMetadata<UpdateHealth>(Wire.Encode(new UpdateHealth { Nonce = nonce, ProcessId = 4242, ProbeProtocol = ApplicationContract.ProbeProtocol }));
        Assert.Equal(UpdateDiagnosticResult.Passed, UpdateDiagnostics.Receipt(health, ApplicationStartupProbe.Protocol, nonce, 4242, 0));
        Assert.True(ApplicationStartupProbe.Accepts(health, nonce, 4242, true, 0));
    }

    [Fact]
    public void ReceiptChecksRunInOrderAndRefuseForeignReceipts()
    {
        var nonce = Wire.Hash("probe"u8.ToArray());
        var health = new UpdateHealth { Nonce = nonce, ProcessId = 7, ProbeProtocol = ApplicationStartupProbe.Protocol };
        // A nonzero last argument gives ExitFailed before anything else is checked, even with no
        // receipt, a foreign protocol and an empty nonce.
        Assert.Equal(UpdateDiagnosticResult.ExitFailed, UpdateDiagnostics.Receipt(null, "other", "", 1, 3));
        // After the exit check, the checks run in order: a missing receipt, then the protocol, the
        // nonce and the process id.
        Assert.Equal(UpdateDiagnosticResult.ReceiptMissing, UpdateDiagnostics.Receipt(null, ApplicationStartupProbe.Protocol, nonce, 7, 0));
        Assert.Equal(UpdateDiagnosticResult.ProtocolMismatch, UpdateDiagnostics.Receipt(health, "IsolatedUpdateHelperV1", nonce, 7, 0));
        Assert.Equal(UpdateDiagnosticResult.NonceMismatch, UpdateDiagnostics.Receipt(health, ApplicationStartupProbe.Protocol, Wire.Hash([1]), 7, 0));
        Assert.Equal(UpdateDiagnosticResult.ProcessMismatch, UpdateDiagnostics.Receipt(health, ApplicationStartupProbe.Protocol, nonce, 8, 0));
        // With the fourth argument false, Accepts refuses a receipt that otherwise matches.
        Assert.False(ApplicationStartupProbe.Accepts(health, nonce, 7, false, 0));
        // An uppercase nonce is refused even when the expected nonce is the same uppercase text.
        health.Nonce = nonce.ToUpperInvariant();
        Assert.False(ApplicationStartupProbe.Accepts(health, health.Nonce, 7, true, 0));
    }

    [Fact]
    public void UpdateWatchdogReportsAStallOnceAndNotAgainWithinFiveMinutes()
    {
        var watchdog = new UpdateHealthWatchdog();
        var state = new UpdateHealthSnapshot { Eligible = true, Phase = "Checking" };
        bool At(double seconds) => watchdog.Observe(state, TimeSpan.FromSeconds(seconds));
        Assert.False(At(0));
        // After 121 seconds in Checking without progress, the watchdog reports NoProgress once and
        // does not repeat the report at 130 s.
        Assert.True(At(121));
        Assert.Equal("NoProgress", state.Alarm);
        Assert.False(At(130));
        // Progress clears the alarm and restarts the stall timer at 200 s.
        state.ProgressBytes = 10;
        Assert.False(At(200));
        Assert.Equal("", state.Alarm);
        // At 330 s the new stall is 130 s old, but only 209 s have passed since the report at 121
        // s; at 430 s, 309 s have passed, so it reports again.
        Assert.False(At(330));
        Assert.True(At(430));
        // A UserWork blocker resets the stall seconds and clears the alarm, however long the stall
        // has run.
        state.Blocker = "UserWork";
        Assert.False(At(1000));
        Assert.Equal((0d, ""), (state.SecondsWithoutProgress, state.Alarm));

        // Current with 700 s since the last completed check raises PeriodicCheckOverdue after 121
        // seconds of observation.
        var idle = new UpdateHealthSnapshot { Eligible = true, Phase = "Current", SecondsSinceCompletedCheck = 700 };
        var periodic = new UpdateHealthWatchdog();
        Assert.False(periodic.Observe(idle, TimeSpan.Zero));
        Assert.True(periodic.Observe(idle, TimeSpan.FromSeconds(121)));
        Assert.Equal("PeriodicCheckOverdue", idle.Alarm);
    }

    [Fact]
    public void WorkTimeEstimateShowsARoundedFigureAndDropsItOnStallRestartAndCompletion()
    {
        double now = 0;
        var estimate = new WorkTimeEstimate(() => now);
        estimate.Report(0, 10_000);
        now = 2; estimate.Report(200, 10_000);
        // After 2 s and 200 of 10,000 there is still no estimate.
        Assert.Null(estimate.RemainingSeconds);
        // 1400 of 10000 in 10 s leaves 61.4 s, shown rounded up to tens.
        now = 10; estimate.Report(1_400, 10_000);
        Assert.Equal(70, estimate.RemainingSeconds);
        // The rounded 70 s are shown in minutes and seconds as 01:10.
        Assert.Equal(" · Übertragung fertig in ca. 01:10", estimate.Detail());
        // Thirty-five seconds without a report drop the estimate and show the pending text.
        now = 45;
        Assert.Null(estimate.RemainingSeconds);
        Assert.Equal(" · Rest wird ermittelt …", estimate.Detail());
        // A drop in the count is treated as a restart, so no estimate is given.
        now = 46; estimate.Report(100, 10_000);
        Assert.Null(estimate.RemainingSeconds);
        now = 50; estimate.Report(10_000, 10_000);
        // Once the work is complete, the detail text is empty.
        Assert.Equal("", estimate.Detail());
    }

    [Fact]
    public void ProgressTextsFormatSizesTimesAndCompactThem()
    {
        // The text uses a German decimal comma and binary KiB, and the remainder is 10,240 − 1,536
        // = 8,704 bytes, which is 8,50 KiB.
        Assert.Equal("1,50 KiB von 10,00 KiB · noch 8,50 KiB", TransferProgressText.Format(1536, 10240));
        // When more is done than the total, the remainder is held at 0 B, and the true flag
        // appends the pending-rate text.
        Assert.Equal("2,00 KiB von 1,00 KiB · noch 0 B · Übertragungsrate wird ermittelt …", TransferProgressText.Format(2048, 1024, null, true));
        // When nothing is done yet, only the runtime of 3,725 s is shown, as 01:02:05.
        Assert.Equal(" · Laufzeit 01:02:05", TransferProgressText.Timing(TimeSpan.FromSeconds(3725), 0, 1000, 10, TimeSpan.FromSeconds(2)));
        // Negative durations are held at 00:00.
        Assert.Equal("00:00", TransferProgressText.Duration(TimeSpan.FromSeconds(-5)));

        // 1,572,864 bytes left at 15,728.64 bytes per second takes 100 s, which is shown as 01:40.
        var detail = TransferProgressText.Format(1_572_864, 3_145_728)
            + TransferProgressText.Timing(TimeSpan.FromSeconds(3725), 1_572_864, 3_145_728, 15_728.64, TimeSpan.FromSeconds(5)) + " · Lade Paket";
        Assert.Equal("1,50 MiB von 3,00 MiB · noch 1,50 MiB · Laufzeit 01:02:05 · Übertragung fertig in ca. 01:40 · Lade Paket", detail);
        // The compact form uses decimal MB with two digits, so 1,572,864 becomes 1,57, spells out
        // the runtime and the remaining time, and drops the activity text.
        Assert.Equal("1,57/3,15 MB · Dauer 1 Stunde 2 Minuten · Rest ca. 1 Minute 40 Sekunden", CompactProgressText.Format(detail));
        // A file count is shortened to 3/10 Dateien, and keepActivity moves the activity after it.
        Assert.Equal("3/10 Dateien · Lade Paket", CompactProgressText.Format("Lade Paket · 3 von 10 Dateien geprüft", keepActivity: true));
        // Text with nothing to shorten comes back unchanged.
        Assert.Equal("Lade Paket", CompactProgressText.Format("Lade Paket"));
    }
}
