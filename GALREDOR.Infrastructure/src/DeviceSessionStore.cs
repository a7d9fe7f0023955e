/*
 * Sends HTTP requests with per-attempt diagnostics and bounded retries, and declares a plain
 * device-session record. SendAsync loops over attempts and builds a new request for each retry. It
 * hands every wire attempt to SendAttemptAsync, which stamps a fresh client request id, sends, and
 * turns timeouts, transport errors and cancellations into exceptions that carry a FailureContext.
 * SendAttemptAsync reports one observation per attempt from its finally block, and SendAsync's
 * catch filters then decide whether to wait and loop or let the exception escape.
 */
namespace GALREDOR.Infrastructure;

using System.Diagnostics;
using GALREDOR.Protocol;

/// <summary>
/// A new instance starts locked with LockReason SignInRequired, no lease, an empty device id and
/// LastSeenUtc zero.
/// </summary>
public sealed class DeviceSession
{
    public SignedDocument? Lease { get; set; }
    public long LastSeenUtc { get; set; }
    public string DeviceId { get; set; } = "";
    public bool Locked { get; set; } = true;
    public string LockReason { get; set; } = "SignInRequired";
}

/// <summary>Shared, lock-free bounded-retry policy for connection-class GET requests.</summary>
public static class DiagnosticHttp
{
    /// <summary>Bounded retry for DNS/connection failures of read-only requests.</summary>
    public static async Task<HttpResponseMessage> SendAsync(HttpClient http,
        HttpRequestMessage request, CancellationToken ct, bool report = false,
        bool retryShortReadTimeout = false)
    {
        // One group id spans all attempts of this call, while each attempt gets its own client
        // request id, so the records of retries can be tied together.
        var groupId = Guid.NewGuid().ToString("N");
        // The loop ends only by returning or by an exception no filter accepts. Dns or Connection
        // failures allow attempts 0, 1 and 2, so at most three sends, and a timeout is retried
        // only after attempt 0.
        for (var attempt = 0;; attempt++)
        {
            // Only this clone is disposed after each attempt; the caller's request is left to the
            // caller.
            HttpRequestMessage? retry = null;
            try
            {
                var wire = request;
                // HttpClient refuses to send one HttpRequestMessage twice, so retries use a new
                // message. It copies method, URI, version and headers but not content, which is
                // enough because both retry filters require Content to be null.
                if (attempt > 0)
                {
                    retry = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version };
                    foreach (var header in request.Headers) retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    wire = retry;
                }
                return await SendAttemptAsync(http, wire, ct, report, groupId, attempt, retryShortReadTimeout).ConfigureAwait(false);
            }
            catch (ContextHttpException ex) when (attempt < 2 && request.Method == HttpMethod.Get && request.Content == null && !ct.IsCancellationRequested
                && ex.Context.Cause is FailureCause.Dns or FailureCause.Connection)
            {
                // The wait is 1 s before the second attempt and 3 s before the third. Cancelling
                // ct during the delay ends the loop with an OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(attempt == 0 ? 1 : 3), ct).ConfigureAwait(false);
            }
            catch (RemoteTimeoutException) when (CanRetryTimeout(http, request, ct, attempt, retryShortReadTimeout))
            {
                // One short fresh read only. POST mutations are intentionally excluded (replay defense).
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }
            finally { retry?.Dispose(); }
        }
    }

    /// <summary>
    /// Only the first attempt of a non-mutating request is retried after a timeout, and only when the client
    /// timeout is at most 30 seconds. A caller cancellation prevents the retry.
    /// </summary>
    private static bool CanRetryTimeout(HttpClient http, HttpRequestMessage request, CancellationToken ct,
        int attempt, bool enabled) => enabled && attempt == 0 && request.Method == HttpMethod.Get
        && request.Content == null && !ct.IsCancellationRequested
        && http.Timeout > TimeSpan.Zero && http.Timeout <= TimeSpan.FromSeconds(30);

    /// <summary>
    /// Performs exactly one send. A status other than success or 304 is not thrown: a
    /// ServerApiException built from buffered evidence is only reported in the diagnostic record,
    /// and the response is still returned.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAttemptAsync(HttpClient http,
        HttpRequestMessage request, CancellationToken ct, bool report, string groupId, int attempt, bool retryShortReadTimeout)
    {
        var clock = Stopwatch.StartNew();
        Exception? failure = null;
        HttpResponseMessage? response = null;
        RequestObservation observation = new() { GroupId = groupId, ClientRequestId = Guid.NewGuid().ToString("N"), OperationId = DiagnosticTrace.CurrentOperationId, Attempt = attempt + 1,
            StartedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        // Reusing an HttpRequestMessage requires a fresh unique identifier for every actual wire attempt.
        request.Headers.Remove("X-OPS-Client-Request-Id");
        request.Headers.TryAddWithoutValidation("X-OPS-Client-Request-Id", observation.ClientRequestId);
        // The network observation is stopped in the inner finally, before the report, and disposed
        // in the outer one.
        var network = new NetworkObservation(observation);
        try
        {
            try
            {
                response = await http.SendAsync(request, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NotModified)
                {
                    var status = (int)response.StatusCode;
                    var evidence = await RemoteDiagnostics.CaptureBufferedAsync(response).ConfigureAwait(false);
                    failure = new ServerApiException(status, evidence, TimeSpan.Zero);
                }
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // An OperationCanceledException while the caller's token is not cancelled is
                // classified as the HttpClient.Timeout deadline firing.
                var deadline = FailureContext.Capture(ex);
                deadline.Step = FailureStep.HttpSendAndBuffer; deadline.Cause = FailureCause.Timeout;
                deadline.ElapsedMilliseconds = clock.Elapsed.TotalMilliseconds; deadline.TimeoutMilliseconds = http.Timeout.TotalMilliseconds;
                deadline.CallerCancelled = false; deadline.CancellationSource = "HttpDeadline";
                // Recomputes the test SendAsync applies, so the observation states whether a retry
                // follows; 1000 ms matches its one-second delay.
                observation.RetryScheduled = CanRetryTimeout(http, request, ct, attempt, retryShortReadTimeout);
                if (observation.RetryScheduled) observation.RetryDelayMilliseconds = 1000;
                // Assigning failure inside the throw lets the finally report this exception.
                throw failure = new RemoteTimeoutException(new RemoteFailureEvidence(), ex, deadline);
            }
            catch (HttpRequestException ex)
            {
                var context = FailureContext.Capture(ex);
                context.Step = FailureStep.HttpSendAndBuffer;
                context.ElapsedMilliseconds = clock.Elapsed.TotalMilliseconds; context.TimeoutMilliseconds = http.Timeout.TotalMilliseconds;
                // Mirrors the filter in SendAsync. A retry follows only on attempt 0 or 1 of a
                // bodiless GET with an uncancelled token and a Dns or Connection cause, after 1000
                // ms and 3000 ms respectively.
                observation.RetryScheduled = attempt < 2 && request.Method == HttpMethod.Get && request.Content == null
                    && !ct.IsCancellationRequested && context.Cause is FailureCause.Dns or FailureCause.Connection;
                if (observation.RetryScheduled) observation.RetryDelayMilliseconds = attempt == 0 ? 1000 : 3000;
                throw failure = new ContextHttpException(context, ex);
            }
            catch (OperationCanceledException ex)
            {
                var context = FailureContext.Capture(ex);
                context.Step = FailureStep.HttpSendAndBuffer; context.Cause = FailureCause.Cancelled;
                // The first handler takes cancellations with an uncancelled caller token, so this
                // one normally sees the caller's own cancellation.
                context.CallerCancelled = ct.IsCancellationRequested; context.CancellationSource = ct.IsCancellationRequested ? "CallerToken" : "Unknown";
                context.ElapsedMilliseconds = clock.Elapsed.TotalMilliseconds; context.TimeoutMilliseconds = http.Timeout.TotalMilliseconds;
                throw failure = new ContextCancellationException(context, ex, ct);
            }
            catch (Exception ex) { failure = ex; throw; }
            finally
            {
                network.Stop();
                observation.CompletedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Runs for every attempt, whether it succeeds or fails. Unknown content lengths
                // are reported as 0. Evidence is attached only when a response exists, and
                // evidence already found on the failure is preferred over capturing it anew.
                DiagnosticRequests.Complete(request.Method.Method, request.RequestUri!.AbsolutePath, clock.Elapsed.TotalMilliseconds,
                    request.Content?.Headers.ContentLength ?? 0, response?.Content?.Headers.ContentLength ?? 0,
                    response?.IsSuccessStatusCode == true || response?.StatusCode == System.Net.HttpStatusCode.NotModified, failure, false, observation,
                    response == null ? null : ((failure == null ? null : RemoteDiagnostics.Find(failure)) ?? RemoteDiagnostics.Capture(response, "Response")), !report);
            }
        }
        finally { network?.Dispose(); }
        // Reached only when no exception escaped.
        return response!;
    }
}
