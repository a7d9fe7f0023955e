/*
 * Writes uninstall phases, diagnostics and file counts as prefixed lines to a text writer, and
 * drops the writer for good after any write failure. Checkpoint maps fixed names to phases and
 * parses colon-separated counters. It keeps the announced file count between calls so that later
 * moved and deleted indices can be scaled.
 */
using System;
using System.Globalization;
using System.IO;

sealed class UninstallProgress
{
    TextWriter? output;
    /// <summary>
    /// Holds the file count from the last Files checkpoint; it stays zero until one arrives, which
    /// blocks Moved and Deleted reports.
    /// </summary>
    int files;

    public UninstallProgress(TextWriter output)
    {
        this.output = output;
    }

    public void Phase(string phase)
    {
        Write("OPS-REMOVE/1:" + phase);
    }

    public void Diagnostic(string path)
    {
        Write("OPS-REMOVE-DIAGNOSTIC/1:" + path);
    }

    public void Files(int done, int total)
    {
        Write("OPS-REMOVE-FILES/1:" +
            done.ToString(CultureInfo.InvariantCulture) + ":" +
            total.ToString(CultureInfo.InvariantCulture));
    }

    void Write(string text)
    {
        try
        {
            output?.WriteLine(text);
            output?.Flush();
        }
        catch (Exception)
        {
            output = null;
        }
    }

    public void Checkpoint(string point)
    {
        switch (point)
        {
            case "UninstallConfirmed":
                Phase("Content");
                break;
            case "UninstallContentCompleted":
                Phase("Settings");
                break;
            case "UninstallSettingsCompleted":
                Phase("App");
                break;
            case "UninstallApplicationCompleted":
                Phase("Helper");
                break;
            case "UninstallCompleted":
                Phase("Windows");
                break;
        }

        if (!point.StartsWith("UninstallApp:", StringComparison.Ordinal) &&
            !point.StartsWith("UninstallHelper:", StringComparison.Ordinal))
            return;

        // Only exactly three fields with a plain digit value from 0 to 10000 pass; signs, spaces
        // or extra colons end the call.
        var parts = point.Split(':');
        if (parts.Length != 3 ||
            !int.TryParse(
                parts[2],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var value) ||
            value < 0 || value > 10000)
            return;

        if (parts[1] == "Files")
        {
            files = value;
            Files(0, files * 2);
        }
        else if (files > 0 && value < files)
        {
            // Progress spans twice the file count: with 5 files, Moved:2 reports 3 of 10 and
            // Deleted:4 reports 10 of 10.
            if (parts[1] == "Moved") Files(value + 1, files * 2);
            else if (parts[1] == "Deleted")
                Files(files + value + 1, files * 2);
        }
    }
}
