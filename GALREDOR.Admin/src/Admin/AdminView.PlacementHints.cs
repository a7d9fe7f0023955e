/*
 * Keeps setup hints for rollout devices that are still unknown and were seen in the last 900
 * seconds. Each such device gets a SetupCache in rolloutSetup, keyed by subject and device. The
 * cache holds the next allowed fetch time, the hash of the last diagnostic package read and the
 * hint built from it. After the pass, entries for devices no longer on the page are dropped.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    // Einrichtungshinweise aus dem jüngsten Diagnosepaket kürzlich gesehener, unbekannter Geräte ableiten.
    // Je Gerät höchstens ein Abruf pro Minute, je Durchlauf höchstens vier Abrufe.
    async Task RefreshPlacementHints(RolloutPage page)
    {
        // Without an API nothing is fetched, and the cache is not pruned either.
        if (api == null) return;
        var now = DateTimeOffset.UtcNow;
        var fetched = 0;
        foreach (var pilot in page.Items)
        foreach (var device in pilot.Devices.Where(d => d.State == "Unknown" && d.LastSeenUtc.HasValue && now.ToUnixTimeSeconds() - d.LastSeenUtc.Value <= 900))
        {
            var key = SetupKey(pilot.Subject, device.DeviceId);
            if (!rolloutSetup.TryGetValue(key, out var cache)) { cache = new SetupCache(); rolloutSetup[key] = cache; }
            // Short-circuit evaluation counts only devices past their cooldown. For example, when
            // a fifth such device is reached, fetched is 4, so 4 >= 4 skips it; its Next stays
            // unset and it is tried in the next pass.
            if (now < cache.Next || fetched++ >= 4) continue;
            // Next is set before the request, so a failed fetch also waits a minute.
            cache.Next = now.AddMinutes(1);
            try
            {
                var packages = await ReadAdmin<DiagnosticPackagePage>("/api/v1/admin/diagnostic-packages?limit=50&offset=0&subject=" + Uri.EscapeDataString(pilot.Subject));
                // InvalidDataException matches neither catch filter below, so it leaves this
                // method.
                if (packages.Items == null || packages.Items.Count > 50) throw new InvalidDataException("Diagnostic package page limit");
                // Only packages for the same subject, device and OPS version count, and the newest
                // by ReceivedUtc wins.
                var latest = packages.Items.Where(p => p.Subject == pilot.Subject && p.DeviceId == device.DeviceId && p.OPSVersion == device.OPSVersion)
                    .OrderByDescending(p => p.ReceivedUtc).FirstOrDefault();
                if (latest == null) { cache.Hint = null; continue; }
                AdministrationRules.Hash(latest.Id);
                AdministrationRules.Hash(latest.Sha256);
                if (latest.Bytes < 0 || latest.Bytes > DiagnosticPackageLimits.ZipBytes) throw new InvalidDataException("Diagnostic package size");
                // An unchanged package hash keeps the current hint and skips the download.
                if (cache.Hash == latest.Sha256) continue;
                var content = await ReadAdminBytes("/api/v1/admin/diagnostic-packages/" + latest.Id);
                cache.Hint = RolloutSetupHint.Read(latest, content, now.ToUnixTimeSeconds());
                // The hash is stored only after Read succeeds, so a package that failed to read is
                // read again after the cooldown.
                cache.Hash = latest.Sha256;
            }
            catch (ServerApiException error) when (error.Status == 401 || error.Status == 403)
            {
                // Missing authorization clears the hint and ends the whole pass, including the
                // pruning below.
                cache.Hint = null;
                throw;
            }
            catch (Exception error) when (error is IOException or JsonException or ServerApiException or HttpRequestException or OperationCanceledException)
            {
                // Other read and network errors are swallowed per device, unless the view is
                // closing.
                closing.Token.ThrowIfCancellationRequested();
            }
        }
        // The keys use ordinal comparison, the same way they are built by SetupKey.
        var keep = new HashSet<string>(page.Items.SelectMany(p => p.Devices.Select(d => SetupKey(p.Subject, d.DeviceId))), StringComparer.Ordinal);
        foreach (var stale in rolloutSetup.Keys.Where(k => !keep.Contains(k)).ToArray())
            rolloutSetup.Remove(stale);
    }
}
