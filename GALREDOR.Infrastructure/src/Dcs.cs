/*
 * Finds the single DCS.exe running in the caller's Windows session and matches it to exactly one
 * Saved Games profile. Inspect reads the process image path, its UTC start time and its command
 * line (through WMI), then gathers candidate profiles from the caller's list, the Saved Games
 * folders found on disk and any `-w` argument. Resolve checks the installation layout and keeps
 * only profiles whose `Logs/dcs.log` header opened near the process start and logged the same
 * executable. Resolve returns a result only when exactly one profile survives; otherwise it
 * reports a state string instead. DcsSetupPlan merges managed and discovered candidates and
 * suggests one installation and one profile.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Text;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32.SafeHandles;
using GALREDOR.Infrastructure;
using Safe = GALREDOR.Infrastructure.SafePaths;
using static GALREDOR.Protocol.Wire;

namespace GALREDOR.Infrastructure;

/// <summary>Inspects the current DCS process and selects one confirmed session by exact executable+start+path+session-log observation; aborts on every ambiguity.</summary>
public static class DcsSessionDiscovery
{
    /// <summary>Observes the one local DCS.exe and resolves its session only from confirmed metadata; ambiguities yield debug-only observation states.</summary>
    public static DcsSessionResult Inspect(IEnumerable<DcsCandidate> known)
    {
        // Every Process returned here is disposed in the finally block, including on the early
        // returns below.
        var all = Process.GetProcessesByName("DCS");
        try
        {
            if (all.Length == 0) return new();
            // Several DCS processes are reported as a state rather than one being picked.
            if (all.Length != 1) return new() { Running = true, State = "MultipleProcesses" };
            var process = all[0];
            using (var current = Process.GetCurrentProcess()) if (process.SessionId != current.SessionId) return new() { Running = true, State = "OtherWindowsSession" };
            // QueryFullProcessImageName takes the buffer size in characters through `capacity` and
            // writes back the length it copied, so the buffer must be sized before the call.
            var path = new StringBuilder(32768);
            var capacity = path.Capacity;
            // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, the access right the image-name query
            // needs; the handle is closed as soon as the path is read.
            using (var handle = OpenProcess(0x1000, false, process.Id))
            {
                if (handle.IsInvalid || !QueryFullProcessImageName(handle, 0, path, ref capacity)) return new() { Running = true, State = "ProcessUnavailable" };
            }
            // The UTC start ticks are kept so that the check after Resolve can tell whether the
            // process exited or its ID was reused during inspection.
            var snapshot = new DcsProcessSnapshot { ProcessId = process.Id, Executable = path.ToString(), StartedUtcTicks = process.StartTime.ToUniversalTime().Ticks };
            // An empty command line from a failed WMI query makes Arguments return an empty array,
            // so the `-w` loop below does nothing.
            snapshot.CommandLine = ReadCommandLine(process.Id);
            var profiles = known.Where(t => t.Kind == DcsPathKind.SavedGames).ToList();
            var saved = new List<string>();
            try { saved.Add(DcsDiscovery.GetSavedGamesFolder()); }
            catch (Exception catchValue) when (catchValue is IOException or UnauthorizedAccessException or ExternalException) { }
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // GetFolderPath returns an empty string when the folder is unavailable, so no relative
            // "Saved Games" path is added.
            if (profile != "") saved.Add(Path.Combine(profile, "Saved Games"));
            profiles.AddRange(DcsDiscovery.SearchSavedGameProfiles(saved).Candidates);
            var arguments = Arguments(snapshot.CommandLine);
            // Starting at 1 skips argv[0], the executable, and stopping one before the end
            // guarantees that `++index` has a value: for ["DCS.exe", "-w", "DCS.openbeta"], index
            // 1 matches and the value is "DCS.openbeta".
            for (var index = 1; index < arguments.Length - 1; index++)
            {
                if (!arguments[index].Equals("-w", StringComparison.OrdinalIgnoreCase)) continue;
                var value = arguments[++index];
                // A rooted value is used as given; a bare folder name is combined with each Saved
                // Games root, so two roots yield two candidates; anything else, such as "..\x", is
                // ignored.
                if (Path.IsPathRooted(value)) profiles.Add(new(value, DcsPathKind.SavedGames, "DCS-Startparameter", false));
                else if (value.Length > 0 && value.IndexOfAny(['\\', '/', ':']) < 0 && value != "." && value != "..") foreach (var folder in saved) profiles.Add(new(Path.Combine(folder, value), DcsPathKind.SavedGames, "DCS-Startparameter", false));
            }
            var result = Resolve([snapshot], profiles);
            // Returns ProcessChanged if the process has exited or its start time differs from the
            // snapshot, so the resolved session is never tied to a different process.
            return process.HasExited || process.StartTime.ToUniversalTime().Ticks != snapshot.StartedUtcTicks ? new() { Running = true, State = "ProcessChanged" } : result;
        }
        catch (Exception catchValue) when (catchValue is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException or ArgumentException or SecurityException) { return new() { Running = all.Length != 0, State = "ProcessUnavailable" }; }
        finally
        {
            foreach (var process in all) process.Dispose();
        }
    }

    /// <summary>Chooses one profile whose session log is evidently written by the one observed process.</summary>
    public static DcsSessionResult Resolve(IReadOnlyCollection<DcsProcessSnapshot> runs, IEnumerable<DcsCandidate> profiles)
    {
        if (runs.Count == 0) return new();
        // `waiting` is also the object finally returned on success; only its State and Selection
        // change.
        var waiting = new DcsSessionResult { Running = true, State = runs.Count == 1 ? "WaitingForSessionLog" : "MultipleProcesses" };
        if (runs.Count != 1) return waiting;
        var run = runs.Single();
        if (run.StartedUtcTicks <= 0 || !Path.GetFileName(run.Executable).Equals("DCS.exe", StringComparison.OrdinalIgnoreCase)) return waiting;
        // The executable must sit in a `bin` or `bin-mt` folder, whose parent is taken as the
        // installation: `C:\Games\DCS World\bin\DCS.exe` gives `C:\Games\DCS World`.
        var bin = Path.GetDirectoryName(run.Executable); if (bin == null || (!Path.GetFileName(bin).Equals("bin", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(bin).Equals("bin-mt", StringComparison.OrdinalIgnoreCase))) return waiting;
        var installation = Path.GetDirectoryName(bin); if (installation == null || !DcsDiscovery.IsPlausible(installation, DcsPathKind.Installation)) return waiting;
        // Runs outside the per-candidate try, so anything it throws leaves Resolve, where
        // Inspect's filter maps the listed exception types to ProcessUnavailable.
        SafePaths.EnsureNoReparsePoints(installation);
        var selected = new List<string>();
        // If more than one confirmed profile owns such a log for an identical executable, DCS
        // processes remain equivalent and resolution stays ambiguous rather than guessing.
        foreach (var candidate in DcsDiscovery.Search(profiles.Where(t => t.Kind == DcsPathKind.SavedGames)).Candidates)
        {
            // An IO, access, argument or security failure on one candidate only skips that
            // candidate.
            try
            {
                Safe.EnsureNoReparsePoints(candidate.Path);
                // Sharing ReadWrite and Delete lets the log be opened while DCS is still writing
                // to it.
                using var stream = new FileStream(Safe.Resolve(candidate.Path, @"Logs/dcs.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                // Only the first 65536 characters are examined, so the command-line entry must
                // appear within that prefix.
                var buffer = new char[65536];
                var read = reader.ReadBlock(buffer, 0, buffer.Length);
                var prefix = new string(buffer, 0, read);
                var lines = prefix.Split('\n'); const string opening = "=== Log opened UTC ";
                // The first line must start with the opening marker and hold an exact `yyyy-MM-dd
                // HH:mm:ss` timestamp, parsed as UTC; Trim removes the carriage return before
                // parsing.
                if (!lines[0].TrimEnd('\r').StartsWith(opening, StringComparison.Ordinal) || !DateTime.TryParseExact(lines[0].Trim()[opening.Length..], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var opened)) continue;
                // The log must open between 1 second before and 120 seconds after the process
                // start: opened 30 s after start gives delta 30 and is kept, 150 s after is
                // skipped.
                var delta = (opened.Ticks - run.StartedUtcTicks) / (double)TimeSpan.TicksPerSecond; if (delta is < -1 or > 120) continue;
                var command = lines.Where(l => l.Contains("APP (Main): Command line: ", StringComparison.Ordinal)).ToArray();
                // Zero or several command-line entries make the log unusable as evidence.
                if (command.Length != 1) continue;
                // 14 is the length of "Command line: ", so the slice starts right after the
                // marker.
                var value = command[0][(command[0].IndexOf("Command line: ", StringComparison.Ordinal) + 14)..].Trim();
                // The logged argv[0] must resolve to the same full path as the running image,
                // ignoring case.
                if (Arguments(value) is not { Length: > 0 } arguments || !Path.GetFullPath(arguments[0]).Equals(Path.GetFullPath(run.Executable), StringComparison.OrdinalIgnoreCase)) continue;
                selected.Add(candidate.Path);
            }
            catch (Exception catchValue) when (catchValue is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
            {
                continue;
            }
        }
        // No matching log leaves WaitingForSessionLog, and more than one gives
        // AmbiguousSessionLogs.
        if (selected.Count != 1) { waiting.State = selected.Count > 1 ? "AmbiguousSessionLogs" : "WaitingForSessionLog"; return waiting; }
        // `result` and `waiting` are the same object, so setting `waiting.State` marks the
        // returned result Observed. The Id hashes the PID, start ticks and upper-cased
        // installation and profile paths joined by newlines, so path casing does not change it.
        var result = waiting; result.Selection = new() { Installation = installation, SavedGames = selected[0], StartedUtcTicks = run.StartedUtcTicks, Id = Hash(Encoding.UTF8.GetBytes(run.ProcessId + "\n" + run.StartedUtcTicks + "\n" + installation.ToUpperInvariant() + "\n" + selected[0].ToUpperInvariant())) }; waiting.State = "Observed"; return result;
    }

    /// <summary>
    /// Returns an empty string when WMI is unavailable, the query fails with one of the filtered
    /// exceptions, or no row matches.
    /// </summary>
    internal static string ReadCommandLine(int pid)
    {
        // Declared outside the try so the finally block can release whichever COM objects were
        // created.
        object? locator = null, services = null, rows = null;
        try
        {
            // The ProgID lookup returns null when the scripting locator is not registered.
            var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator"); if (locatorType == null) return "";
            locator = Activator.CreateInstance(locatorType)!;
            // WMI is the only version-stable representation of the process instance's actual command line;
            // explicit releasing below scopes the binder's COM proxies to this bounded query.
            services = ((dynamic)locator).ConnectServer(".", "root\\cimv2");
            // Only CommandLine is selected and the PID is formatted invariantly, so the query text
            // does not depend on culture.
            rows = ((dynamic)services!).ExecQuery("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid.ToString(CultureInfo.InvariantCulture), "WQL", 16);
            // Only the first row is used; its inner finally releases the row objects before the
            // value is returned.
            foreach (var row in (System.Collections.IEnumerable)rows!)
            {
                object? properties = null, item = null;
                try
                {
                    properties = ((dynamic)row!).Properties_;
                    item = ((dynamic)properties!).Item("CommandLine", 0);
                    return (string?)((dynamic)item!).Value ?? "";
                }
                finally { Release(item); Release(properties); Release(row); }
            }
            // No rows means the process is no longer listed.
            return "";
        }
        catch (Exception catchValue) when (catchValue is COMException or UnauthorizedAccessException or RuntimeBinderException or SecurityException) { return ""; }
        finally { Release(rows); Release(services); Release(locator); }
    }
    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the COM object at once; non-COM
    /// values are skipped.
    /// </summary>
    private static void Release(object? value) { if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }

    /// <summary>
    /// Uses the Windows shell's argument-splitting rules, so quoted paths with spaces come back as
    /// one element.
    /// </summary>
    internal static string[] Arguments(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return [];
        var pointer = CommandLineToArgvW(command, out var count);
        if (pointer == IntPtr.Zero) return [];
        // The native result is an array of `count` string pointers read one pointer-size step at a
        // time; LocalFree in the finally releases it even if copying fails.
        try { var values = new string[count]; for (var index = 0; index < count; index++) values[index] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(pointer, index * IntPtr.Size)) ?? ""; return values; }
        finally { LocalFree(pointer); }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder path, ref int length);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string command, out int count);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr pointer);
}

/// <summary>A cancelable setup summary: discovered evidence is selected separately from escaped profile paths being persisted.</summary>
public sealed class DcsSetupPlan
{
    public IReadOnlyList<DcsCandidate> Installations { get; }
    public IReadOnlyList<DcsCandidate> Profiles { get; }
    public DcsCandidate? Installation { get; }
    public DcsCandidate? Profile { get; }
    public bool AlreadyConfigured { get; }
    /// <summary>
    /// Passes empty selections, so Suggest relies only on how many confirmed or discovered choices
    /// exist.
    /// </summary>
    public DcsSetupPlan(IEnumerable<DcsCandidate> discovered, IEnumerable<DcsCandidate> managed) : this(discovered, managed, "", "") { }
    public DcsSetupPlan(IEnumerable<DcsCandidate> discovered, IEnumerable<DcsCandidate> managed, string installation, string profile)
    {
        var confirmed = DcsDiscovery.Search(managed).Candidates;
        // Confirmed candidates come first in the combined sequence that Search receives.
        var combined = DcsDiscovery.Search(confirmed.Concat(discovered)).Candidates;
        Installations = combined.Where(c => c.Kind == DcsPathKind.Installation).ToArray(); Profiles = combined.Where(c => c.Kind == DcsPathKind.SavedGames).ToArray();
        Installation = Suggest(Installations, confirmed, installation); Profile = Suggest(Profiles, confirmed, profile);
        // True only when both suggestions exist and each matches a confirmed candidate of the same
        // kind by path ignoring case; unlike Suggest, trailing backslashes are not trimmed here.
        AlreadyConfigured = Installation != null && Profile != null && confirmed.Any(c => c.Kind == Installation.Kind && string.Equals(c.Path, Installation.Path, StringComparison.OrdinalIgnoreCase)) && confirmed.Any(c => c.Kind == Profile.Kind && string.Equals(c.Path, Profile.Path, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Prefers the offered choice matching `selected`, then the single offered choice, then the
    /// only choice when none is confirmed, and otherwise returns null: one discovered profile and
    /// nothing confirmed returns that profile, while two confirmed installations and no selection
    /// return null.
    /// </summary>
    private static DcsCandidate? Suggest(IReadOnlyList<DcsCandidate> choices, IReadOnlyList<DcsCandidate> confirmed, string selected)
    {
        var offered = choices.Where(c => confirmed.Any(k => k.Kind == c.Kind && string.Equals(k.Path.TrimEnd('\\'), c.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))).ToArray();
        var selectedChoice = offered.SingleOrDefault(c => string.Equals(c.Path.TrimEnd('\\'), selected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        return selectedChoice != null ? selectedChoice : offered.Length == 1 ? offered[0] : offered.Length == 0 && choices.Count == 1 ? choices[0] : null;
    }
}
