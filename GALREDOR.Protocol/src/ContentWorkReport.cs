/*
 * Carries the progress of a content operation. Validate accepts null; otherwise it requires a
 * known phase and a finite Percent from 0 up to, but not including, 100. Byte counts and file
 * counts must each be set as a pair, be non-negative, and keep completed no greater than total.
 */
using System;
using System.IO;
using System.Linq;

namespace GALREDOR.Protocol;

public sealed class ContentWorkReport
{
    public string Phase { get; set; } = "Inspect";
    public double Percent { get; set; }
    public long? CompletedBytes { get; set; }
    public long? TotalBytes { get; set; }
    public int? CompletedFiles { get; set; }
    public int? TotalFiles { get; set; }
    public static void Validate(ContentWorkReport work)
    {
        if (work == null)
            return;
        if (!new[] { "Inspect", "Repair", "Prepare", "Apply", "Verify" }.Contains(work.Phase) || double.IsNaN(work.Percent) || double.IsInfinity(work.Percent) || work.Percent < 0 || work.Percent >= 100 ||
            work.CompletedBytes.HasValue != work.TotalBytes.HasValue || work.CompletedBytes < 0 || work.TotalBytes < 0 || work.CompletedBytes > work.TotalBytes ||
            work.CompletedFiles.HasValue != work.TotalFiles.HasValue || work.CompletedFiles < 0 || work.TotalFiles < 0 || work.CompletedFiles > work.TotalFiles)
            throw new InvalidDataException("Invalid content work progress");
    }
}
