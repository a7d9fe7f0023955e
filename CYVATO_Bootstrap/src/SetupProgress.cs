/*
 * Turns setup checkpoint names into prefixed progress lines and reports prepared-file counts with
 * invariant-culture numbers, writing each line to a text writer and flushing it at once.
 */
using System;
using System.Globalization;
using System.IO;

sealed class SetupProgress
{
    TextWriter? output;
    public SetupProgress(TextWriter output) { this.output = output; }
    public void Report(string phase) => Write("OPS-PROGRESS/1:" + phase);
    public void FilePrepared(int completed, int total) => Write("OPS-FILES/1:" + completed.ToString(CultureInfo.InvariantCulture) + ":" + total.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// After any write or flush failure the writer is dropped, so every later report is silently
    /// skipped.
    /// </summary>
    void Write(string message) { try { output?.WriteLine(message); output?.Flush(); } catch (Exception) { output = null; } }
    public void Checkpoint(string checkpoint)
    {
        switch (checkpoint) { case "SetupPreparing": Report("Prepare"); break; case "SetupInstallingHelper": Report("HelperFiles"); break; case "SetupInstallingApp": Report("AppFiles"); break; case "SetupVerifyingFiles": Report("VerifyFiles"); break; }
    }
}
