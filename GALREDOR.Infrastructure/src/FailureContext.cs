/*
 * Holds authorization attempt evidence for failure reports and gives each innermost exception a
 * stable id, so wrappers of one fault report a single origin.
 */
using System.Runtime.CompilerServices;

namespace GALREDOR.Infrastructure;

public sealed class AuthorizationEvidence {
	public string Outcome { get; set; } = "NotAttempted";
	public long ObservedUtc { get; set; }
	public long? AttemptUtc { get; set; }
	public long? CompletedUtc { get; set; }
	public long? RetryUtc { get; set; }
	public string Phase { get; set; } = "None";
	public long Revision { get; set; }
	public bool OnlineValid { get; set; }
	public bool OfflineValid { get; set; }
	public bool LastRenewalSucceeded { get; set; }
	public GALREDOR.Protocol.RemoteFailureEvidence? Remote { get; set; }
	public Infrastructure.FailureContext? Failure { get; set; }
}

public static class FailureOrigin {
	private static readonly ConditionalWeakTable<Exception, Identity> identities = new();
	private sealed class Identity { internal readonly string Id = Guid.NewGuid().ToString("N"); }
	/// <summary>
	/// Unwraps at most 32 inner levels and stops at an AggregateException, whose several inner
	/// exceptions have no single source.
	/// </summary>
	public static string Id(Exception error) {
		//剥离通用包装器，保持同一故障的单一来源。
		for (int index = 0; index < 32 && error.InnerException is not null &&
			error is not AggregateException; index++) error = error.InnerException;
		// The id is attached weakly to that exception instance, so repeat calls for the same
		// instance return the same id until it is collected.
		return identities.GetValue(error, _ => new()).Id;
	}
}
