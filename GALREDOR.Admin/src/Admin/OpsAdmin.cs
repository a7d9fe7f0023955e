/*
 * Two checks on incoming packages. RolloutSetupHint.Read first checks a diagnostic ZIP against its
 * declared size and hash, then its timestamp. It reads a size-limited operation-state.json and
 * turns unassigned DCS paths into a German hint, and Matches later ties that hint to a device
 * still in "Unknown" state with the same id and OPS version. AutomaticImport.Layout collects the
 * first anchored path segment of every file in a folder or ZIP, and Classify maps that set of
 * roots to a layout name or throws ImportProblem.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using GALREDOR.Protocol;
using GALREDOR.Infrastructure;
namespace GALREDOR.Admin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Nodes;
using GALREDOR.Core;
using SysPath = System.IO.Path;
using SysFile = System.IO.File;
using SysBinaryWriter = System.IO.BinaryWriter;
internal sealed class RolloutSetupHint {
    internal string Text = "";
    internal string Symbol = "";
    internal string? Detail;
    internal RolloutSetupHint() { }
    /// <summary>A hint taken from the device's setup state, with its glyph and optional detail.</summary>
    internal RolloutSetupHint(string symbol, string text, string? detail = null) { Symbol = symbol; Text = text; Detail = detail; }
    internal long ObservedUtc;
    internal string OPSVersion = "";
    internal string DeviceId = "";
    /// <summary>
    /// Allows an observation up to 60 s ahead of now and up to 900 s old: with now=1000,
    /// ObservedUtc 1060 and 100 match, but 1061 and 99 do not.
    /// </summary>
    internal bool Matches(RolloutDevice device,long now)=>device.State=="Unknown"&&device.DeviceId==DeviceId&&device.OPSVersion==OPSVersion&&ObservedUtc<=now+60&&now-ObservedUtc<=900;
    internal static RolloutSetupHint Read(DiagnosticPackageInfo package,byte[] bytes,long now){
        // A size or hash mismatch throws, while a stale or incomplete archive only yields null
        // further down.
        if(package.Bytes<0||package.Bytes>DiagnosticPackageLimits.ZipBytes||bytes.Length!=package.Bytes||Wire.Hash(bytes)!=package.Sha256)throw new InvalidDataException("Diagnostic archive differs");
        // Milliseconds are truncated to whole seconds, so 90999 becomes 90.
        long observed=package.CreatedMilliseconds/1000;
        // Rejects a missing or future timestamp, one older than 900 s, a receipt time ahead of
        // now, or creation more than 60 s after receipt.
        if(observed<=0||observed>now+60||now-observed>900||package.ReceivedUtc>now+60||observed>package.ReceivedUtc+60)return null;
        using var input=new MemoryStream(bytes,false);
        using var archive=new ZipArchive(input,ZipArchiveMode.Read);
        // These checks run before any entry is opened: at most 64 entries, and each declared
        // length and their sum must not exceed 20971520 bytes (20 × 1024 × 1024).
        if(archive.Entries.Count>64||archive.Entries.Any(e=>e.Length<0||e.Length>20971520L)||archive.Entries.Sum(e=>e.Length)>20971520L)throw new InvalidDataException("Diagnostic archive limit");
        var entries=archive.Entries.Where(e=>e.FullName=="operation-state.json").ToArray();
        // A missing or duplicated operation-state.json gives no hint rather than an error.
        if(entries.Length!=1||entries[0].Length>65536)return null;
        using var source=entries[0].Open();using var buffer=new MemoryStream();byte[]temp=new byte[4096];int read;
        // Counts the bytes actually read rather than trusting the entry's declared length, and
        // throws once they would pass 64 KiB.
        while((read=source.Read(temp,0,temp.Length))>0){if(buffer.Length+read>65536)throw new InvalidDataException("Operation evidence limit");buffer.Write(temp,0,read);}
        using var document=JsonDocument.Parse(buffer.ToArray());var root=document.RootElement;
        // Both target counts must be integers in 0..32, and ModmanagementEnabled must be the
        // literal true; anything else yields no hint.
        if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("ActiveInstallationTargets",out var installationValue)||installationValue.ValueKind!=JsonValueKind.Number||!installationValue.TryGetInt32(out int installationTargets)||!root.TryGetProperty("ActiveSavedGamesTargets",out var savedGamesValue)||savedGamesValue.ValueKind!=JsonValueKind.Number||!savedGamesValue.TryGetInt32(out int savedGamesTargets)||installationTargets<0||installationTargets>32||savedGamesTargets<0||savedGamesTargets>32||!root.TryGetProperty("ModmanagementEnabled",out var moddingValue)||moddingValue.ValueKind!=JsonValueKind.True)return null;
        // For example, installation 2 and saved games 0 gives the Saved-Games message; when both
        // are nonzero the message is null and no hint is made.
        string message=installationTargets==0&&savedGamesTargets==0?"DCS-Pfade noch nicht zugeordnet":installationTargets==0?"DCS-Installation noch nicht zugeordnet":savedGamesTargets==0
            ?"Saved-Games-Profil noch nicht zugeordnet":null;if(message==null)return null;
        // The suffix is added only when detection reports "Idle" and DcsRunning is explicitly
        // false.
        if(root.TryGetProperty("DcsPathDetection",out var detection)&&detection.ValueKind==JsonValueKind.String&&detection.GetString()=="Idle"
            &&root.TryGetProperty("DcsRunning",out var running)&&running.ValueKind==JsonValueKind.False)message+=" · DCS einmal starten zur automatischen Zuordnung";
        // Symbol and Detail keep their defaults here.
        return new RolloutSetupHint{Text=message,ObservedUtc=observed,OPSVersion=package.OPSVersion,DeviceId=package.DeviceId};
    }
}
internal static class AutomaticImport {
    /// <summary>
    /// Returns "SingleLivery", "Mixed", "SavedGames", "DcsInstallation" or "ChooseTarget". Any
    /// unsupported or oversized input throws ImportProblem.
    /// </summary>
    internal static string Layout(string source, CancellationToken ct) {
        PrivateState.Check(source);ct.ThrowIfCancellationRequested();
        if (Directory.Exists(source)) {
            var root=new DirectoryInfo(source);
            // A folder whose grandparent is named Liveries and which holds description.lua counts
            // as one livery, without walking its contents.
            if((root.Parent?.Parent?.Name.Equals("Liveries",StringComparison.OrdinalIgnoreCase)??false)&&SysFile.Exists(SysPath.Combine(source,"description.lua")))return "SingleLivery";
            // Walks depth-first with an explicit stack; entries counts both files and folders
            // against the capacity limit.
            var roots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var all=new Stack<string>();all.Push(source);int entries=0;
            while(all.Count>0){
                ct.ThrowIfCancellationRequested();string folder=all.Pop();PrivateState.Check(folder);
                foreach(string path in Directory.EnumerateFileSystemEntries(folder)){
                    // Trimming a trailing separator from source keeps the slice correct for inputs
                    // like "C:\pkg\".
                    ct.ThrowIfCancellationRequested();PrivateState.Check(path);string relative=path[(source.TrimEnd(SysPath.DirectorySeparatorChar).Length+1)..].Replace('\\','/');
                    if(++entries>ContentCapacity.MaximumEntries||relative.Split('/').Length>32)throw new ImportProblem("Die Paketstruktur ist zu groß oder zu tief.");
                    // When the source folder's own name passes IsContentAnchor, that name is
                    // prefixed, so the folder itself becomes a root.
                    if(Directory.Exists(path))all.Push(path);
                    else roots.Add(ContentSourceLayout.AnchoredPath((ContentSourceLayout.IsContentAnchor(root.Name)?root.Name+"/":"")+relative).Split('/')[0]);
                }
            }
            return Classify(roots);
        }
        // Anything that is not a folder must have a .zip extension.
        if (!SysPath.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))throw new ImportProblem("Bitte einen Paketordner oder ein ZIP ablegen.");
        // The containing directory is pinned for as long as the archive is being read.
        using(NativeFiles.PinAncestors(SysPath.GetDirectoryName(SysPath.GetFullPath(source)),true)){
            using FileStream stream=new(source,FileMode.Open,FileAccess.Read,FileShare.Read);
            using ZipArchive archive=new(stream,ZipArchiveMode.Read);
            if(archive.Entries.Count>ContentCapacity.MaximumEntries)throw new ImportProblem("Das ZIP enthält zu viele Einträge.");
            var roots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An entry is rejected if it is empty after trimming, contains a backslash, or changes
            // under Normalize. Directory entries are still checked but add no root.
            foreach(var entry in archive.Entries){ct.ThrowIfCancellationRequested();string normalized=entry.FullName.TrimEnd('/');if(normalized.Length==0||normalized.Contains("\\")||ContentPath.Normalize(normalized)!=normalized)throw new ImportProblem("Das ZIP enthält einen ungültigen Pfad.");if(!entry.FullName.EndsWith("/",StringComparison.Ordinal))roots.Add(ContentSourceLayout.AnchoredPath(normalized).Split('/')[0]);}
            return Classify(roots);
        }
    }
    private static string Classify(IEnumerable<string> names){var roots=names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();if(roots.Length==0||roots.Length>ContentCapacity.MaximumEntries)throw new ImportProblem("Der Paketordner ist leer oder zu groß.");
        // The order of checks matters. {SavedGames} alone gives Mixed, {Liveries, Mods} gives
        // SavedGames, {Mods, Bazar} gives DcsInstallation, and {Mods} alone falls through to
        // ChooseTarget.
        if(Only(new[]{"SavedGames","DcsInstallation"}))return "Mixed";
        if(Only(new[]{"Liveries","Mods"})&&Has("Liveries"))return "SavedGames";
        if(Only(new[]{"Bazar","CoreMods","Mods"})&&(Has("Bazar")||Has("CoreMods")))return "DcsInstallation";
        if(Only(new[]{"Mods"}))return "ChooseTarget";
        throw new ImportProblem("Die Paketstruktur ist nicht eindeutig. Unterstützt sind Liveries/Mods, Bazar/CoreMods oder die Zielordner SavedGames und DcsInstallation.");
        // This is true for any subset of the allowed names, so Has is needed to require a specific
        // root.
        bool Only(string[] allowed) => roots.All(r=>allowed.Contains(r,StringComparer.OrdinalIgnoreCase));
        bool Has(string name)=>roots.Contains(name,StringComparer.OrdinalIgnoreCase);
    }
}
