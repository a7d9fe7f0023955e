/*
 * Carries the phase and file counts of update preparation. Report builds one and passes it to an
 * optional callback, discarding any exception the callback throws, so a failing progress listener
 * cannot abort preparation.
 */
using GALREDOR.Protocol;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;

namespace GALREDOR.Infrastructure;

public sealed class UpdatePreparationProgress
{
	public UpdatePreparationProgress(UpdatePreparationPhase phase, int completed, int total)
	{
		Phase = phase;
		CompletedFiles = completed;
		TotalFiles = total;
	}

	public UpdatePreparationPhase Phase { get; }
	public int CompletedFiles { get; }
	public int TotalFiles { get; }
	internal static void Report(Action<UpdatePreparationProgress>? progress,
		UpdatePreparationPhase phase, int completed, int total)
	{
		try
		{
			progress?.Invoke(new(phase, completed, total));
		}
		catch (Exception)
		{
		}
	}
}
