/*
 * Downloads signed content into a caller-owned staging stream and resumes from the bytes already
 * staged with an HTTP Range request. The content is accepted only when its length and SHA-256
 * match the expected values. DownloadAsync applies an overall deadline and retries attempts that
 * stalled with no received bytes. Each attempt restarts from the current staging length.
 * DownloadAttemptAsync validates its inputs and the response headers. It then streams the body
 * with a fresh idle timer for every read and ends by verifying the hash. Caller cancellation, the
 * overall deadline and idle stalls are told apart by comparing the linked tokens.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using GALREDOR.Protocol;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GALREDOR.Infrastructure;

public sealed class ResumeTransfer : IDisposable {
    public const int ReadBufferBytes = 256 * 1024;
    public async Task DownloadAsync(Uri uri, string accessToken, long expectedSize, string expectedSha256, Stream staging, CancellationToken cancellation, Action<long>? progress = null, Action<long>? networkBytes = null, Action<bool>? networkActive = null) {
        var callerCancellation = cancellation;
        // The deadline token covers all attempts and backoff delays; the original token is kept so
        // that caller cancellation can be told apart from the deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        cancellation = deadline.Token;
        for (var retry = 0; ; retry++) {
            try {
                await DownloadAttemptAsync(uri, accessToken, expectedSize, expectedSha256, staging, cancellation, callerCancellation, progress, networkBytes, networkActive).ConfigureAwait(false);
                if (retry > 0) DiagnosticTrace.Write(DiagnosticWorkflow.Transport, DiagnosticAction.Retry, null, DiagnosticLevel.Information);
                break;
            } catch (IdleTransferException exception) {
                var failure = new RemoteTimeoutException(exception.Evidence, exception);
                // Caller cancellation wins and surfaces as OperationCanceledException instead of a
                // timeout.
                callerCancellation.ThrowIfCancellationRequested();
                // With MaximumIdleRetries of 2, a third stall or an expired deadline throws the
                // timeout.
                if (cancellation.IsCancellationRequested || retry >= MaximumIdleRetries) throw failure;
                DiagnosticTrace.Write(DiagnosticWorkflow.Transport, DiagnosticAction.Timeout, failure, DiagnosticLevel.Warning);
                // Backoff grows linearly, 250 ms and then 500 ms; if the deadline cancels the
                // delay, the result is reported as a remote timeout.
                try { await Task.Delay(250 * (retry + 1), cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException error) when (!callerCancellation.IsCancellationRequested) { throw new RemoteTimeoutException(exception.Evidence, error); }
            }
        }
    }

    /// <summary>
    /// Staging already at full size is checked first: a matching hash returns without any request,
    /// and a mismatch truncates it to download again from zero; staging longer than the expected
    /// size is an error.
    /// </summary>
    private async Task DownloadAttemptAsync(Uri uri, string accessToken, long expectedSize, string expectedSha256, Stream staging, CancellationToken cancellation, CancellationToken callerCancellation, Action<long>? progress, Action<long>? networkBytes, Action<bool>? networkActive) { if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) throw new ArgumentException("HTTPS content URL required."); if (string.IsNullOrWhiteSpace(accessToken)) throw new ArgumentException("Authorization required."); if (expectedSize < 0 || expectedSha256 == null || !Regex.IsMatch(expectedSha256, "\\A[0-9a-fA-F]{64}\\z")) throw new ArgumentException("Invalid signed content metadata."); if (!staging.CanRead || !staging.CanWrite || !staging.CanSeek) throw new ArgumentException("Seekable owned staging stream required."); if (staging.Length > expectedSize) throw new InvalidDataException("Staging exceeds expected content size."); if (staging.Length == expectedSize) { if (Matches(staging, expectedSha256)) return; staging.SetLength(0); }
        // The staged length is the resume offset, so bytes written by an interrupted attempt are
        // kept.
        var offset = staging.Length; using var headers = PerformanceTrace.Accumulate(PerformanceStep.RequestHeaders); using var receive = PerformanceTrace.Accumulate(PerformanceStep.ResponseReceive); using var write = PerformanceTrace.Accumulate(PerformanceStep.LocalWrite);
        using var callback = PerformanceTrace.Accumulate(PerformanceStep.ProcessingCallback);
        using var flush = PerformanceTrace.Accumulate(PerformanceStep.Durable);
        using var preparation = PerformanceTrace.Accumulate(PerformanceStep.Preparation);
        using var firstByte = PerformanceTrace.Accumulate(PerformanceStep.FirstByte);
        using var smallReads = PerformanceTrace.Accumulate(PerformanceStep.SmallRead);
        using var largeReads = PerformanceTrace.Accumulate(PerformanceStep.LargeRead);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Sends an open-ended range such as "bytes=400-" only when some bytes are already staged.
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        headers.Begin();
        using var response = await SendHeaders(request, cancellation, callerCancellation).ConfigureAwait(false); headers.End(0);
        using (var version = PerformanceTrace.Accumulate(response.Version.Major >= 2 ? PerformanceStep.Version2 : PerformanceStep.Version11)) { version.RecordMilliseconds(0d, 0); }
        // Records a server-reported preparation time only when the header parses as an
        // invariant-culture number.
        if (response.Headers.TryGetValues("X-OPS-Preparation-Ms", out var preparationValues) && double.TryParse(preparationValues.FirstOrDefault(), NumberStyles.Float, CultureInfo.InvariantCulture, out var preparedMilliseconds))
            preparation.RecordMilliseconds(preparedMilliseconds, 0);
        RemoteRequestException.EnsureSuccess(response);
        // Any other success code, such as 204, is rejected, because only a full or partial body is
        // usable.
        if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent) throw new HttpRequestException("Content request failed: " + (int)response.StatusCode);
        // Encoded bodies are rejected so that the received bytes are the exact bytes counted
        // against the range, the size and the hash.
        if (response.Content.Headers.ContentEncoding.Count != 0) throw new InvalidDataException("Encoded range content not supported.");
        // The partial response must run exactly from the offset to the last byte, e.g. offset 400
        // and size 1000 require "bytes 400-999/1000".
        if (response.StatusCode == HttpStatusCode.PartialContent) { var range = response.Content.Headers.ContentRange; if (range == null || range.Unit != "bytes" || range.From != offset || range.Length != expectedSize || range.To != expectedSize - 1) throw new InvalidDataException("Unexpected content range."); if (offset > 0) DiagnosticJourney.Transfer(JourneyTransfer.ResumeAccepted, offset); }
        else { if (offset > 0) DiagnosticJourney.Transfer(JourneyTransfer.RangeRestart, offset); offset = 0; staging.SetLength(0); }
        var remaining = expectedSize - offset;
        // Content-Length is optional, but when present it must equal the bytes still needed.
        if (response.Content.Headers.ContentLength is { } length && length != remaining) throw new InvalidDataException("Unexpected content size.");
        staging.Position = offset;
        try {
            networkActive?.Invoke(true);
            receive.Begin();
            using var incoming = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            receive.End(0);
            var buffer = new byte[ReadBufferBytes];
            var first = true;
            while (true) {
                var at = Stopwatch.GetTimestamp(); receive.Begin(); int read;
                using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                    // A new linked source per read restarts the idle timer for every read. An idle
                    // expiry alone becomes the retryable IdleTransferException, and the overall
                    // deadline becomes RemoteTimeoutException. Caller cancellation passes through
                    // as OperationCanceledException, and I/O errors become transport failures.
                    idle.CancelAfter(idleTimeout); try { read = await incoming.ReadAsync(buffer.AsMemory(0, buffer.Length), idle.Token).ConfigureAwait(false); } catch (OperationCanceledException error) when (!cancellation.IsCancellationRequested && idle.IsCancellationRequested) { throw new IdleTransferException(RemoteDiagnostics.Capture(response, "Timeout"), error); } catch (OperationCanceledException error) when (!callerCancellation.IsCancellationRequested) { throw new RemoteTimeoutException(RemoteDiagnostics.Capture(response, "Timeout"), error); } catch (IOException error) { throw new RemoteTransportException(RemoteDiagnostics.Capture(response, "Body"), error); }
                }
                // Reads of up to 16 KiB count as small, and the first non-empty read also records
                // time to first byte.
                receive.End(read); var receiveMilliseconds = 1000d * (Stopwatch.GetTimestamp() - at) / Stopwatch.Frequency; if (read > 0) { (read <= 16 * 1024 ? smallReads : largeReads).RecordMilliseconds(receiveMilliseconds, read); if (first) { firstByte.RecordMilliseconds(receiveMilliseconds, 0); first = false; } }
                if (read == 0) break;
                // Guards against a body longer than the range or Content-Length promised.
                if (read > remaining) throw new InvalidDataException("Content exceeds signed size.");
                write.Begin(); await staging.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false); write.End(read);
                remaining -= read;
                callback.Begin();
                DiagnosticJourney.Transfer(JourneyTransfer.NetworkReceived, read);
                networkBytes?.Invoke(read);
                // Progress reports the total staged length, including resumed bytes, e.g. a resume
                // at 400 followed by a 100-byte read reports 500.
                progress?.Invoke(staging.Length);
                callback.End(0);
            }
        } finally { networkActive?.Invoke(false); }
        flush.Begin(); await staging.FlushAsync(cancellation).ConfigureAwait(false); flush.End(0);
        // A body that ends early is a transport failure, which DownloadAsync does not retry; the
        // staged bytes remain for a later resume.
        if (remaining != 0) throw new RemoteTransportException(RemoteDiagnostics.Capture(response, "Body"), new EndOfStreamException("Interrupted content transfer."));
        cancellation.ThrowIfCancellationRequested();
        // The hash covers the whole staging stream from position 0, including bytes from earlier
        // attempts.
        if (!Matches(staging, expectedSha256)) throw new InvalidDataException("Content hash mismatch.");
    }

    public void Dispose() => client.Dispose();

    // A silent stalled stream (a connection that reported no failure but
    // stopped delivering bytes) must not stall the update past recovery.
    // Progress means received bytes, not socket timestamps; any stall is bounded.
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// ResponseHeadersRead returns once headers arrive, so the idle interval here bounds only the
    /// wait for headers; the body is read later under its own timers.
    /// </summary>
    private async Task<HttpResponseMessage> SendHeaders(HttpRequestMessage request, CancellationToken cancellation, CancellationToken callerCancellation) {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        idle.CancelAfter(idleTimeout);
        try { return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false); }
        catch (OperationCanceledException error) when (!cancellation.IsCancellationRequested && idle.IsCancellationRequested) { throw new IdleTransferException(new RemoteFailureEvidence { Phase = "Timeout" }, error); }
        catch (OperationCanceledException error) when (!callerCancellation.IsCancellationRequested) { throw new RemoteTimeoutException(new RemoteFailureEvidence { Phase = "Timeout" }, error); }
    }

    /// <summary>
    /// Private marker type, so only stalls detected by this class are retried.
    /// </summary>
    private sealed class IdleTransferException : TimeoutException {
        internal RemoteFailureEvidence Evidence { get; }
        internal IdleTransferException(RemoteFailureEvidence evidence, Exception inner) : base("No download response bytes within the idle interval.", inner) => Evidence = evidence;
    }

    /// <summary>
    /// Redirects are disabled, so a response pointing elsewhere does not reach another host with
    /// the bearer token.
    /// </summary>
    public ResumeTransfer() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }

    /// <summary>
    /// Defaults to a 30-minute total and a 30-second idle interval; the total also becomes the
    /// HttpClient timeout, and a zero or negative value throws.
    /// </summary>
    public ResumeTransfer(HttpMessageHandler handler, TimeSpan? timeout = null, TimeSpan? idleTimeout = null) {
        this.timeout = timeout ?? TimeSpan.FromMinutes(30);
        this.idleTimeout = idleTimeout ?? DefaultIdleTimeout;
        if (this.timeout <= TimeSpan.Zero || this.idleTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        client = new HttpClient(handler) { Timeout = this.timeout };
    }

    public const int MaximumIdleRetries = 2;
    private readonly HttpClient client;
    private readonly TimeSpan timeout;
    private readonly TimeSpan idleTimeout;

    /// <summary>
    /// Hashes from position 0 and then leaves the position at the end, so later writes append; hex
    /// case is ignored when comparing.
    /// </summary>
    private static bool Matches(Stream data, string expected) { using var measured = PerformanceTrace.Measure(PerformanceStep.Locked, data.Length); data.Position = 0; using var sha = SHA256.Create(); var actual = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); data.Position = data.Length; return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase); }
}
