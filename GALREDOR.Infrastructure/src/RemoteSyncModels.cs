/*
 * Turns each HTTP request outcome into a DiagnosticRequest for a sink, limiting the method to a
 * fixed set and mapping the path to an endpoint label. Retries can be grouped: CaptureAttempts
 * opens an async-flow scope and nested attempts collect in it. The next non-nested record without
 * an observation is sent with that list attached. A failed request carries an origin id and a
 * FailureContext taken from its exception.
 */
using GALREDOR.Protocol;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GALREDOR.Infrastructure;

public sealed class DiagnosticRequest {
	public long Utc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
	public string Method { get; set; } = "Other";
	public string Endpoint { get; set; } = "Other";
	public double Milliseconds { get; set; }
	public bool Completed { get; set; }
	public int? HttpStatus { get; set; }
	public long RequestBytes { get; set; }
	public long ResponsePayloadBytes { get; set; }
	public string OriginId { get; set; } = "";
	public bool ExpectedDenial { get; set; }
	public FailureContext? Failure { get; set; }
	public RemoteFailureEvidence? Remote { get; set; }
	public RequestObservation? Observation { get; set; }
	public string SuccessfulClientRequestId { get; set; } = "";
	public long? LaterAttemptSuccessUtc { get; set; }
	public long? LaterEndpointSuccessUtc { get; set; }
	public List<DiagnosticRequest>? Attempts { get; set; }
}

public static class DiagnosticRequests {
	public static Action<DiagnosticRequest>? Sink { get; set; }
	private static readonly AsyncLocal<AttemptScope?> current = new();
	/// <summary>
	/// Dispose only restores the parent; it does not send the collected attempts.
	/// </summary>
	public sealed class AttemptScope : IDisposable {
		private readonly AttemptScope? parent;
		internal readonly List<DiagnosticRequest> Attempts = [];
		internal AttemptScope() { parent = current.Value; current.Value = this; }
		public void Dispose() => current.Value = parent;
	}
	public static AttemptScope CaptureAttempts() => new();
	public static void Complete(string method, string path, double milliseconds,
		long sent, long received, bool completed, Exception? error, bool expectedDenial = false,
		RequestObservation? observation = null, RemoteFailureEvidence? response = null,
		bool nestedAttempt = false) {
		// Sink is read once so the check and the call use the same delegate; with no sink nothing
		// is built, not even nested attempts. Any failure while building or sending, except
		// OutOfMemoryException, is swallowed below.
		var sink = Sink; if (sink is null) return;
		try {
			var endpoint = DiagnosticEvidence.Endpoint(path);
			var request = new DiagnosticRequest {
				Method = method is "GET" or "POST" or "PUT" or "DELETE" ? method : "Other",
				Endpoint = endpoint, Milliseconds = Math.Max(0, milliseconds),
				Completed = completed, ExpectedDenial = expectedDenial,
				RequestBytes = Math.Max(0, sent), ResponsePayloadBytes = Math.Max(0, received),
				Observation = observation,
				OriginId = error is null ? "" : FailureOrigin.Id(error),
				Failure = error is null ? null : FailureContext.Capture(error)
			};
			// Status precedence: the response evidence first, then ServerApiException, then
			// RemoteRequestException.
			request.HttpStatus = response?.Status ?? (error as ServerApiException)?.Status
				?? (error as RemoteRequestException)?.Status;
			request.Remote = response ?? (error is null ? null : RemoteDiagnostics.Find(error));
			var record = request;
			// Nested attempts only join the open scope's list, which keeps the first 8, and are
			// not sent alone; with no open scope they are sent like any other record.
			if (nestedAttempt && current.Value is not null) {
				if (current.Value.Attempts.Count < 8) current.Value.Attempts.Add(record);
				return;
			}
			// The scope's list is attached by reference, so attempts added to that scope later
			// also appear on this record.
			if (observation is null && current.Value is not null) record.Attempts = current.Value.Attempts;
			sink(record);
		} catch (Exception exception) when (exception is not OutOfMemoryException) { }
	}
}
