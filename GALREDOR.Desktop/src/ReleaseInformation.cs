/*
 * Checks at startup that a deployed release matches its own build. When the marker file exists, it
 * must equal the contract bytes. The inventory JSON must be small and must name this assembly's
 * version and source commit. Each document the contract lists must match byte for byte between the
 * deployed copy and the embedded resource, and the inventory must record its size and hash. Any
 * mismatch throws InvalidDataException, and without the marker nothing is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File ownership: verifies the physically preserved and embedded release texts against the generated inventory.
public static class ReleaseInformation
{
    private sealed class Entry
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }

    private sealed class Inventory
    {
        public int Schema { get; set; }
        public string Version { get; set; } = "";
        public string SourceCommit { get; set; } = "";
        public string Executable { get; set; } = "";
        public List<Entry> Files { get; set; } = [];
    }

    public static void Verify(string directory)
    {
        // Development and test launches have no release marker. Deployed binaries must match
        // their preserved generated evidence.
        if (!File.Exists(Path.Combine(directory, "GALREDOR.information"))) return;
        var marker = File.ReadAllBytes(Path.Combine(directory, "GALREDOR.information"));
        // The whole marker file must equal the contract bytes, not merely start with them.
        if (!marker.SequenceEqual(ReleaseInformationContract.MarkerBytes))
            throw new InvalidDataException("Invalid release information marker");
        const long MaximumEvidenceBytes = 8 * 1024 * 1024;
        var evidence = Path.Combine(directory, "information", "component-files.json");
        // The length is checked before reading, so at most 8 MiB reaches the decoder. A missing
        // evidence file throws here.
        if (new FileInfo(evidence).Length > MaximumEvidenceBytes) throw new InvalidDataException("Oversized component evidence");
        var inventory = Wire.Decode<Inventory>(File.ReadAllBytes(evidence));
        var assembly = typeof(ReleaseInformation).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        if (inventory.Schema != 1 || inventory.Version != assembly.GetName().Version!.ToString(3) || inventory.Files is null
            || inventory.Executable != "GALREDOR" || inventory.SourceCommit.Length != 40 || !version.EndsWith("+" + inventory.SourceCommit, StringComparison.Ordinal))
            throw new InvalidDataException("Component evidence belongs to another build");
        foreach (var name in ReleaseInformationContract.Documents)
        {
            using var stream = typeof(ReleaseInformation).Assembly.GetManifestResourceStream("GALREDOR.Information." + name)
                ?? throw new InvalidDataException("Missing embedded release text");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var expected = memory.ToArray();
            // A missing deployed copy makes ReadAllBytes throw.
            var deployed = File.ReadAllBytes(Path.Combine(directory, "information", name));
            // SingleOrDefault throws InvalidOperationException if the path appears twice, so
            // duplicate entries also fail verification.
            var evidenceEntry = inventory.Files.SingleOrDefault(f => f.Path == "information/" + name);
            if (!deployed.SequenceEqual(expected) || evidenceEntry is null || evidenceEntry.Size != expected.Length || evidenceEntry.Sha256 != Wire.Hash(expected))
                throw new InvalidDataException("Offline and embedded release information differ");
        }
    }
}
