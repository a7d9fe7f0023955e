/*
 * Recognises two known relative source paths of the KC-135 elements texture and maps each to an
 * aircraft folder name. Aircraft returns null for any other path, and Root turns a returned name
 * into the target livery folder. Prepare checks that the file is a complete block-compressed DDS
 * texture and copies it into a fresh, randomly named staging directory. It then writes a fixed
 * description.lua next to it and returns that directory's path.
 */
using System.IO;
using System.Text;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
internal static class TankerLiveryImport
{
    /// <summary>
    /// Lua text written verbatim into description.lua. Prepare encodes it as UTF-8 without a
    /// byte-order mark.
    /// </summary>
    internal const string Description = "livery = {\n    {\"kc_135_elements\", 0, \"kc_135_elements\", false};\n    {\"kc_135_elements_illum\", 0, \"kc_135_elements\", false};\n}\nname = \"Jalreria Tanker\"\ncountries = {}\n";
    internal static string? Aircraft(string sourcePath)
    {
        // The match is made on the path relative to the import source and ignores case, so only
        // these two relative paths are accepted.
        var source = LiveryImportBoundary.RelativeSource(sourcePath);
        if (source.Equals("Bazar/Textures/kc-135/kc_135_elements.dds", StringComparison.OrdinalIgnoreCase)) return "kc-135";
        return source.Equals("CoreMods/aircraft/kc135mprs/kc_135_elements.dds", StringComparison.OrdinalIgnoreCase) ? "KC135MPRS" : null;
    }
    internal static string Root(string aircraft) => $"Liveries/{aircraft}/Jalreria Tanker";
    internal static string Prepare(string source, string fileName, string staging, CancellationToken ct)
    {
        var path = SafePaths.Resolve(source, fileName);
        using var file = ReadOnlyFilePin.Open(path);
        // One Read may return fewer bytes than asked, so the loop keeps reading until the full
        // 128-byte header (4-byte magic plus 124-byte header) is in memory. On a shorter file,
        // read stays below 128 and the check below rejects it.
        Span<byte> header = stackalloc byte[128]; int read = 0;
        while (read < header.Length) {
            ct.ThrowIfCancellationRequested();
            int count = file.Read(header[read..]);
            if (count == 0) break;
            read += count;
        }
        uint height = BitConverter.ToUInt32(header[16..]), width = BitConverter.ToUInt32(header[12..]);
        string format = Encoding.ASCII.GetString(header.Slice(84, 4));
        // DXT1 stores 8 bytes per 4x4 block and DXT3 and DXT5 store 16. Any other four-character
        // code gives 0 and is rejected.
        int block = format == "DXT1" ? 8 : format is "DXT3" or "DXT5" ? 16 : 0;
        // The minimum length is the header plus blocks times block size, with each dimension
        // rounded up to whole blocks: a 1024x1024 DXT1 texture needs 128 + 256*256*8 = 524416
        // bytes. Longer files pass, and each dimension must be between 1 and 16384.
        if (read != 128 || Encoding.ASCII.GetString(header[..4]) != "DDS " ||
            BitConverter.ToUInt32(header[4..]) != 124 || BitConverter.ToUInt32(header[76..]) != 32 ||
            height is 0 or > 16384 || width is 0 or > 16384 || block == 0 ||
            file.Length < 128 + (long)((height + 3) / 4) * ((width + 3) / 4) * block)
            throw new ContentImportProblem($"Die KC-135-Datei ist keine vollständige DDS-Textur: {fileName}. Es wurde keine Livery übernommen.");
        // Rewinds so the copy starts at byte 0 and includes the header that was just read.
        file.Position = 0;
        var stagingRoot = Path.GetFullPath(staging);
        string result = SafePaths.Resolve(stagingRoot, Wire.RandomId());
        if (File.Exists(result) || Directory.Exists(result)) throw new IOException("Import stage collision");
        using var _ = NativeFiles.PinOrCreateAncestors(result);
        // Requires the file length plus a 64 MiB reserve to be free on the staging drive before
        // anything is written.
        if (new DriveInfo(Path.GetPathRoot(result)!).AvailableFreeSpace - 64L*1024*1024 < file.Length)
            throw new ContentImportProblem("Zu wenig Speicher für die Livery-Vorbereitung.");
        // CreateNew makes the copy fail rather than overwrite an existing file. Flush(true) pushes
        // the data to disk before the directory path is returned.
        using (var output = new FileStream(SafePaths.Resolve(result, "kc_135_elements.dds"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            byte[] buffer = new byte[65536];
            int count;
            while ((count = file.Read(buffer, 0, buffer.Length)) != 0) { ct.ThrowIfCancellationRequested(); output.Write(buffer, 0, count); }
            output.Flush(true);
        }
        ct.ThrowIfCancellationRequested();
        using (var description = new FileStream(SafePaths.Resolve(result, "description.lua"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(Description);
            description.Write(bytes, 0, bytes.Length);
            description.Flush(true);
        }
        return result;
    }
}
