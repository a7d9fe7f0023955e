/*
 * Defines a request exception that carries the HTTP status, a non-negative Retry-After delay and
 * remote failure evidence. Two helpers return for success statuses and otherwise throw it; one
 * captures evidence synchronously, the other awaits buffered capture.
 */
using System.Net.Http.Headers;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public interface IRemoteDiagnosticFailure
{
    RemoteFailureEvidence Evidence { get; }
}

public sealed class RemoteRequestException : HttpRequestException, IRemoteDiagnosticFailure
{
    public int Status { get; }
    public TimeSpan RetryAfter { get; }
    public RemoteFailureEvidence Evidence { get; }

    public RemoteRequestException(int status, TimeSpan retryAfter, RemoteFailureEvidence evidence = null)
        : base("Remote request failed: " + status.ToString())
    {
        Status=status;
        RetryAfter=retryAfter > TimeSpan.Zero ? retryAfter : TimeSpan.Zero;
        Evidence=evidence ?? new RemoteFailureEvidence(){Status=status,Phase="Response"};
    }

    public static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        RetryConditionHeaderValue retry=response.Headers.RetryAfter;
        // Delta is preferred; a Retry-After date in the past gives a negative delay that the
        // constructor clamps to zero.
        TimeSpan delay=retry?.Delta ?? (retry?.Date.HasValue==true ? retry.Date.Value - DateTimeOffset.UtcNow : TimeSpan.Zero);
        throw new RemoteRequestException((int)response.StatusCode,delay,RemoteDiagnostics.Capture(response,"Response"));
    }

    /// <summary>
    /// Matches EnsureSuccess except that the evidence comes from awaited buffered capture.
    /// </summary>
    public static async Task EnsureBufferedSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        RetryConditionHeaderValue retry=response.Headers.RetryAfter;
        TimeSpan delay=retry?.Delta ?? (retry?.Date.HasValue==true ? retry.Date.Value - DateTimeOffset.UtcNow : TimeSpan.Zero);
        RemoteFailureEvidence evidence=await RemoteDiagnostics.CaptureBufferedAsync(response).ConfigureAwait(false);
        throw new RemoteRequestException((int)response.StatusCode,delay,evidence);
    }
}
