/*
 * Timeout exception for an update that stopped progressing. It holds the snapshot as decoded from
 * its Wire encoding, not the caller's object, and classifies the failure as an externally stalled
 * update step.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class UpdateStalledException : TimeoutException, IFailureContext
{
	public UpdateStalledException(UpdateHealthSnapshot snapshot) : base(
		"Automatic update made no observable progress.") => Snapshot = Wire.Decode<UpdateHealthSnapshot>(
			Wire.Encode(snapshot));
	public UpdateHealthSnapshot Snapshot { get; }
	public FailureContext Context => new()
	{
		Step = FailureStep.Update,
		Cause = FailureCause.StalledExternal
	};
}
