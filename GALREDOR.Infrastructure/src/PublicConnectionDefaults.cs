/*
 * Parses OPSConfiguration connection defaults from bytes, a file or a module's embedded resource,
 * capping each at 256 KiB. RequireEmbedded loads an application module and checks that its
 * embedded defaults hash the same as an expected configuration. Ensure writes connection.json into
 * a data root once. It stages the bytes in a flushed temporary file, renames it into place and
 * reports progress through an optional checkpoint callback. It returns false without overwriting
 * when there is no source or the file already exists, and it deletes any leftover temporary file.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>Rejects implicit public-folder settings and defects before install state changes.</summary>
public static class PublicConnectionDefaults
{
    public const string ResourceName = "GALREDOR.ConnectionDefaults.json";

    public static OPSConfiguration Parse(byte[] bytes)
    {
        // 262,144 bytes is 256 KiB, the same cap used by every entry point here.
        if (bytes.Length > 262_144) throw new InvalidDataException("Oversized public connection defaults");
        return AuthenticationMigrationInspection.ReadConfiguration(bytes);
    }

    public static OPSConfiguration Read(string path)
    {
        using var file = ReadOnlyFilePin.Open(Path.GetFullPath(path));
        using var copy = new MemoryStream();
        if (file.Length > 262_144) throw new InvalidDataException("Oversized public connection defaults");
        file.CopyTo(copy);
        return Parse(copy.ToArray());
    }

    public static void RequireEmbedded(string managedApplication, OPSConfiguration expected)
    {
        byte[] module;
        using (var file = ReadOnlyFilePin.Open(Path.GetFullPath(managedApplication)))
        using (var copy = new MemoryStream())
        {
            // Caps the module at 256 MiB before copying it into memory.
            if (file.Length > 256L * 1_048_576L) throw new InvalidDataException("Oversized application module");
            file.CopyTo(copy);
            module = copy.ToArray();
        }
        // Loaded from the size-checked bytes rather than from the path.
        var assembly = System.Reflection.Assembly.Load(module);
        using var stream = assembly.GetManifestResourceStream(ResourceName);
        using var copy2 = new MemoryStream();
        // A missing resource is rejected the same way as an oversized one.
        if (stream is null || stream.Length > 262_144) throw new InvalidDataException("Missing or oversized public defaults resource");
        stream.CopyTo(copy2);
        var embedded = Parse(copy2.ToArray());
        // Both sides are parsed and re-encoded before hashing, so the check compares parsed
        // content rather than raw resource bytes.
        if (Wire.Hash(Wire.Encode(embedded)) != Wire.Hash(Wire.Encode(expected)))
            throw new InvalidDataException("Embedded public defaults do not match the selected configuration");
    }

    public static bool Ensure(string dataRoot, Stream? source, Action<string>? checkpoint = null)
    {
        // Without a source nothing is written and the disk is not touched.
        if (source is null) return false;
        dataRoot = ModOverlayTransactions.NormalizeRoot(dataRoot);
        using var guard = NativeFiles.PinOrCreateAncestors(dataRoot);
        var path = Path.Combine(dataRoot, "connection.json");
        SafePaths.EnsureNoReparsePoints(path);
        // An existing connection file is kept as it is; only a directory in its place is an error.
        if (File.Exists(path)) return false;
        if (Directory.Exists(path)) throw new IOException("Public connection destination is occupied");
        byte[] bytes;
        using (var buffer = new MemoryStream())
        {
            var probe = new byte[8192]; int probeRead;
            while ((probeRead = source.Read(probe, 0, probe.Length)) != 0)
            {
                // Checks the running total before appending, so streams without a length stay
                // bounded: 260,000 buffered plus 8,192 read gives 268,192, which throws.
                if (buffer.Length + probeRead > 262_144) throw new InvalidDataException("Oversized public connection defaults");
                buffer.Write(probe, 0, probeRead);
            }
            // Stores the re-encoded configuration rather than the raw input, so invalid input
            // fails before any file is created.
            bytes = Wire.Encode(Parse(buffer.ToArray()));
        }
        var temporary = Path.Combine(dataRoot, ".connection-" + Wire.RandomId() + ".tmp");
        FileEvidence? evidence = null;
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(flushToDisk: true);
                evidence = LocalFileLedger.Evidence(output);
            }
            checkpoint?.Invoke("DefaultsStaged");
            using (var pinned = new OwnedFilePin(temporary, evidence))
            {
                // A rename that fails because the target appeared in the meantime means another
                // writer won, so it returns false; other failures propagate.
                try { pinned.Rename(path); }
                catch (System.ComponentModel.Win32Exception) when (File.Exists(path))
                {
                    return false;
                }
            }
            checkpoint?.Invoke("DefaultsCommitted");
            return true;
        }
        finally
        {
            // Deletes the temporary file only if it was created and the rename did not move it;
            // cleanup errors are swallowed so they do not hide the outcome.
            if (evidence is not null && File.Exists(temporary))
            {
                try { using var cleanup = new OwnedFilePin(temporary, evidence); cleanup.Delete(); }
                catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception) { }
            }
        }
    }
}
