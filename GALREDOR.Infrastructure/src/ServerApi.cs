/*
 * Sends authenticated JSON requests to the configured backend and reports client status through
 * it. ServerApi validates each API path, attaches a bearer token, sends through a metadata cache
 * and retries once after refreshing authorization on a first 401. Other failures become a
 * ServerApiException carrying captured evidence and a Retry-After delay. Diagnostic tracing and
 * request recording wrap requests when active. StatusReporter opens a status session, sends
 * deduplicated, sequenced snapshots at a bounded rate and backs off after failures; successful
 * status writes feed the TelemetryClock, which vets the sync time in later snapshots.
 */
using System.Diagnostics;
using GALREDOR.Protocol;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.IO;

namespace GALREDOR.Infrastructure;

public sealed class ServerApiException:IOException, IRemoteDiagnosticFailure
{
    public int Status { get; }
    public TimeSpan RetryAfter { get; }
    public RemoteFailureEvidence Evidence { get; }
    /// <summary>
    /// A negative Retry-After, such as a date already past, is clamped to zero; without captured
    /// evidence a minimal Response-phase record with the status is made.
    /// </summary>
    public ServerApiException(int status,RemoteFailureEvidence evidence=null,TimeSpan retryAfter=default):base("Server request failed: "+status)
    {
        Status=status;RetryAfter=retryAfter>TimeSpan.Zero?retryAfter:TimeSpan.Zero;
        Evidence=evidence??new RemoteFailureEvidence{Status=status,Phase="Response"};
    }
}
public sealed class ServerApi:IDisposable
{
    private readonly MetadataCache metadataCache=new();
    internal readonly TelemetryClock TelemetryTime=new();
    private readonly HttpClient http; private readonly OPSConfiguration config; private readonly Func<CancellationToken,Task<string>> authorization;
    private readonly Func<CancellationToken,Task> refreshAuthorization;
    /// <summary>
    /// Binds the bearer source and the refresh callback to the identity's online authorization
    /// methods.
    /// </summary>
    public ServerApi(OPSConfiguration config,DeviceClient identity,HttpMessageHandler handler=null):this(config,identity.OnlineBearerAsync,handler,identity.RefreshOnlineAuthorizationAsync){}
    public ServerApi(OPSConfiguration config,Func<CancellationToken,Task<string>> authorization,HttpMessageHandler handler=null,Func<CancellationToken,Task> refreshAuthorization=null)
    {
        config.Validate();this.config=config;this.authorization=authorization;this.refreshAuthorization=refreshAuthorization;
        HttpMessageHandler httpHandler=handler;
        if(handler==null)
        {
            // Only when no handler is supplied: redirects are not followed, so a 3xx response
            // reaches the failure path as a ServerApiException.
            var networkHandler=new HttpClientHandler{AllowAutoRedirect=false};
            httpHandler=networkHandler;
        }
        // Requests time out after 240 seconds, and buffered response content is capped at
        // ContentCapacity.MetadataBytes.
        http=new(httpHandler){Timeout=TimeSpan.FromSeconds(240),MaxResponseContentBufferSize=ContentCapacity.MetadataBytes};
    }
    /// <summary>
    /// A null value sends no body; the response bytes are decoded as metadata of type T.
    /// </summary>
    public async Task<T> Send<T>(string method,string path,object value,CancellationToken ct)
        => Wire.DecodeMetadata<T>(await Bytes(method,path,value==null?null:Wire.Encode(value),ct).ConfigureAwait(false));
    public Task<RepositoryView> ProbeAdministrationAsync(CancellationToken ct)
        => DiagnosticTrace.RunAsync(DiagnosticWorkflow.Refresh,async()=>{
            // A 403 yields null, meaning no administration access; accessProbe lets the recorder
            // mark that 403 as a probe result, and other failures propagate.
            try{return Wire.DecodeMetadata<RepositoryView>(await BytesCore("GET","/api/v1/admin/bootstrap",null,ct,true).ConfigureAwait(false));}
            catch(ServerApiException failure) when(failure.Status==403)
            { return null; }
        });
    /// <summary>
    /// Status and diagnostics paths are sent directly; every other path runs inside the Refresh
    /// diagnostic workflow.
    /// </summary>
    public async Task<byte[]> Bytes(string method,string path,byte[] body,CancellationToken ct)
        => path.StartsWith("/api/v1/client/status",StringComparison.Ordinal)||path.Contains("/diagnostics")||path.Contains("/diagnostic-packages")
            ? await BytesCore(method,path,body,ct).ConfigureAwait(false)
            : await DiagnosticTrace.RunAsync(DiagnosticWorkflow.Refresh,()=>BytesCore(method,path,body,ct)).ConfigureAwait(false);
    private async Task<byte[]> BytesCore(string method,string path,byte[] body,CancellationToken ct,bool accessProbe=false)
    {
        // Without a diagnostic sink the request is neither timed nor recorded.
        if(DiagnosticRequests.Sink==null)return await SendCore(method,path,body,ct).ConfigureAwait(false);
        var elapsedTime=Stopwatch.StartNew();byte[] result=null;Exception failure=null;
        using var attempts=DiagnosticRequests.CaptureAttempts();
        try{return result=await SendCore(method,path,body,ct).ConfigureAwait(false);}
        catch(Exception error){failure=error;throw;}
        finally{DiagnosticRequests.Complete(method,path,elapsedTime.Elapsed.TotalMilliseconds,body?.Length??0,result?.Length??0,result!=null,failure,accessProbe && failure is ServerApiException access && access.Status==403);}
    }
    private async Task<byte[]> SendCore(string method,string path,byte[] body,CancellationToken ct)
    { try{return await SendCoreRaw(method,path,body,ct).ConfigureAwait(false);}catch(OperationCanceledException timeout) when(!ct.IsCancellationRequested){throw new RemoteTimeoutException(new RemoteFailureEvidence(),timeout);}}
    private async Task<byte[]> SendCoreRaw(string method,string path,byte[] body,CancellationToken ct)
    {
        // Rejects any path not under /api/ or containing "..", a backslash or '#'; for example
        // "/api/../x" throws.
        if(!path.StartsWith("/api/",StringComparison.Ordinal)||path.Contains("..")||path.Contains("\\")||path.Contains("#"))throw new ArgumentException("Invalid API path");
        // Runs at most twice: only a 401 on the first attempt, with a refresh callback present,
        // loops again.
        for(int attempt=0;;attempt++)
        {
            // The token is fetched on every attempt, so the retry carries the refreshed one.
            string onlineToken=await authorization(ct).ConfigureAwait(false);
            // TrimEnd avoids a double slash when the origin ends with '/'; request and response
            // are disposed at the end of each iteration, including on continue.
            using var request=new HttpRequestMessage(new(method),config.BackendOrigin.TrimEnd('/')+path);
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",onlineToken);
            if(body!=null){request.Content=new ByteArrayContent(body);request.Content.Headers.ContentType=new("application/json");}
            using var response=await metadataCache.SendAsync(http,request,ct).ConfigureAwait(false);
            if(response.StatusCode==HttpStatusCode.Unauthorized && attempt==0 && refreshAuthorization!=null)
            {
                await refreshAuthorization(ct).ConfigureAwait(false);
                continue;
            }
            if(!response.IsSuccessStatusCode)
            {
                int status=(int)response.StatusCode;
                RemoteFailureEvidence evidence=await RemoteDiagnostics.CaptureBufferedAsync(response).ConfigureAwait(false);
                // The Retry-After delta wins; otherwise its date minus now, e.g. a date 30 seconds
                // ahead gives 30 seconds, and no header gives zero.
                TimeSpan retry=response.Headers.RetryAfter?.Delta??(response.Headers.RetryAfter?.Date==null?TimeSpan.Zero:response.Headers.RetryAfter.Date.Value-DateTimeOffset.UtcNow);
                throw new ServerApiException(status,evidence,retry);
            }
            // Only successful POST or PUT status calls sample the server's Date and Age headers.
            if((method=="POST"||method=="PUT") && path.StartsWith("/api/v1/client/status",StringComparison.Ordinal))
                TelemetryTime.Observe(response.Headers.Date,response.Headers.Age);
            // Missing content yields an empty array.
            return response.Content==null?Array.Empty<byte>():await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
    }
    public void Dispose()=>http.Dispose();
}
public sealed class StatusReporter
{
    /// <summary>
    /// WaitAsync with a zero timeout makes a concurrent TrySend return false at once instead of
    /// queueing.
    /// </summary>
    private readonly ServerApi api;private readonly SemaphoreSlim sendGate=new(1,1);
    private string session="";private long sequence;private string lastHash="";private DateTimeOffset next,lastSent;private int failures;private readonly TimeSpan heartbeat;
    /// <summary>
    /// Jitter is clamped to 0..1, so 0.4 gives a 42-second heartbeat.
    /// </summary>
    public StatusReporter(ServerApi api,Func<double> jitter=null){this.api=api;heartbeat=TimeSpan.FromSeconds(40+5*Math.Max(0,Math.Min(1,(jitter??new Random(Guid.NewGuid().GetHashCode()).NextDouble)())));} // Spec: 40-45s active heartbeat, 5s minimum transmit interval.
    public async Task<bool> TrySend(ClientStatus snapshot,DateTimeOffset now,CancellationToken ct)
    {
        if(!await sendGate.WaitAsync(0,ct).ConfigureAwait(false))return false;
        try{return await SendCore(snapshot,now,ct).ConfigureAwait(false);}finally{sendGate.Release();}
    }
    private async Task<bool> SendCore(ClientStatus snapshot,DateTimeOffset now,CancellationToken ct)
    {
        // The snapshot is replaced by its encoded-then-decoded form, and session and sequence are
        // cleared so the hash covers content only.
        snapshot=Wire.Decode<ClientStatus>(Wire.Encode(snapshot));
        snapshot.SessionId="";snapshot.Sequence=0;
        string snapshotHash=Wire.Hash(Wire.Encode(snapshot));
        // Returns false before the next allowed time, or for unchanged content within the
        // heartbeat: with 42 seconds, an identical snapshot after 30 seconds is skipped and after
        // 42 is sent.
        if(now<next || (snapshotHash==lastHash && now-lastSent<heartbeat))return false;
        try
        {
            if(session=="")
            {
                var created=await api.Send<StatusSession>("POST","/api/v1/client/status/session",null,ct).ConfigureAwait(false);
                // A new session restarts the sequence, so its first PUT carries 1.
                session=created.SessionId;sequence=0;
            }
            snapshot.SessionId=session;snapshot.Sequence=++sequence;
            // Completion nulls the sync time when it cannot be checked against the server clock.
            snapshot.LastSuccessfulSyncUtc=api.TelemetryTime.Completion(snapshot.LastSuccessfulSyncUtc);
            byte[] response=await api.Bytes("PUT","/api/v1/client/status",Wire.Encode(snapshot),ct).ConfigureAwait(false);
            // A 1 to 4096 byte response is read as server transfer metrics; parse errors are
            // ignored, so the send still counts as successful.
            if(response.Length!=0 && response.Length<=4096)
                try{PerformanceTrace.ServerDownloads(Wire.Decode<ServerTransferMetrics>(response));}
                catch(JsonException){}catch(InvalidDataException){}
            // Success allows the next send after 5 seconds and resets the failure count.
            lastHash=snapshotHash;lastSent=now;next=now.AddSeconds(5);failures=0;return true;
        }
        catch(Exception result) when(result is IOException or HttpRequestException or UnauthorizedAccessException or OperationCanceledException or RemoteTimeoutException)
        {
            // A 409 drops the session so the next send opens a new one.
            if(result is ServerApiException api && api.Status==409)session="";
            // Backoff is 5·2^min(failures,6) seconds capped at 300: 10, 20, 40, 80, 160, then 300.
            next=now.AddSeconds(Math.Min(300,5*Math.Pow(2,Math.Min(++failures,6))));
            return false;
        }
    }
}
