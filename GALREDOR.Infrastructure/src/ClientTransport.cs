/*
 * Defines two exceptions that carry a remote failure evidence record, plus helpers that build that
 * record from an HTTP response and later recover it from an exception chain. Capture reads the
 * request id, error code, maintenance window timestamps and Retry-After from response headers, and
 * keeps only values that pass the protocol's checks. CaptureBufferedAsync adds an error code read
 * from a small 503 body. Find walks inner exceptions to the first evidence carrier and hands back
 * a copy made by a wire round trip.
 */
using System.Collections.Generic;
using System.Linq;

namespace GALREDOR.Infrastructure;
public sealed class RemoteTransportException : System.Net.Http.HttpRequestException,IRemoteDiagnosticFailure {
    public Protocol.RemoteFailureEvidence Evidence{get;}
    /// <summary>
    /// The evidence is validated before the property is assigned.
    /// </summary>
    public RemoteTransportException(Protocol.RemoteFailureEvidence evidence,System.Exception inner):base("Remote response transfer failed.",inner){Protocol.DiagnosticEvidence.Validate(evidence);Evidence=evidence;}
}
public sealed class RemoteTimeoutException : System.TimeoutException,IRemoteDiagnosticFailure,IFailureContext {
    public Protocol.RemoteFailureEvidence Evidence{get;}
    public FailureContext Context{get;}
    public RemoteTimeoutException(Protocol.RemoteFailureEvidence evidence,System.Exception inner,FailureContext? context=null):base("Remote request timed out.",inner){
        // Phase is overwritten to "Timeout" on the caller's evidence object before validation, so
        // the passed instance itself changes.
        evidence.Phase="Timeout";Protocol.DiagnosticEvidence.Validate(evidence);Evidence=evidence;
        // With no context supplied, the failure is attributed to the Timeout cause.
        Context=context??new(){Cause=FailureCause.Timeout};
    }
}
public static class RemoteDiagnostics {
    public static Protocol.RemoteFailureEvidence? Capture(System.Net.Http.HttpResponseMessage response,string phase="Response"){
        // A missing header yields an empty string, while a header present with no values yields
        // null; both go through the checks below, and anything rejected is stored as an empty
        // string.
        string? requestId=response.Headers.TryGetValues("X-OPS-Request-Id",out IEnumerable<string>? ids)?ids.FirstOrDefault():"";
        string? errorCode=response.Headers.TryGetValues("X-OPS-Error-Code",out IEnumerable<string>? codes)?codes.FirstOrDefault():"";
        var evidence=new Protocol.RemoteFailureEvidence{
            RequestId=Protocol.DiagnosticEvidence.RequestId(requestId)?requestId:"",
            ServerCode=Protocol.DiagnosticEvidence.Code(errorCode)?errorCode:"",
            Phase=phase,Status=(int)response.StatusCode
        };
        evidence.MaintenanceObservedStartUtc=Timestamp(response,"X-OPS-Maintenance-Observed-Start");
        long? end=Timestamp(response,"X-OPS-Maintenance-Observed-End");
        // The end time is kept only when a start time parsed and the end is not before it; for
        // example, start 100 and end 90 drop the end. A null end compares false.
        if(evidence.MaintenanceObservedStartUtc is not null&&end>=evidence.MaintenanceObservedStartUtc)evidence.MaintenanceObservedEndUtc=end;
        double? seconds=response.Headers.RetryAfter?.Delta?.TotalSeconds;
        // Only the delta form of Retry-After is used, so the date form leaves this null. The
        // seconds must be between 0 and 86,400, and any fraction is truncated, so 2.9 becomes 2.
        if(seconds>=0&&seconds<=86_400)evidence.RetryAfterSeconds=(int)seconds.Value;
        return evidence;
    }
    static long? Timestamp(System.Net.Http.HttpResponseMessage response,string header){
        // Returns null when the header is absent, its first value is not an integer, or the value
        // lies outside 0 to 253_402_300_799.
        return response.Headers.TryGetValues(header,out IEnumerable<string>? values)&&long.TryParse(values.FirstOrDefault(),out long value)&&value>=0&&value<=253_402_300_799L?value:null;
    }
    public static async System.Threading.Tasks.Task<Protocol.RemoteFailureEvidence?> CaptureBufferedAsync(System.Net.Http.HttpResponseMessage response){
        // Capture as shown always returns a record, which is why the null-forgiving operator is
        // safe here.
        var evidence=Capture(response)!;
        try{
            // The body is read only for a 503 response whose declared length is between 1 and 4096
            // bytes. A response with unknown length, such as a chunked one, keeps the header-only
            // evidence.
            if(response.StatusCode!=System.Net.HttpStatusCode.ServiceUnavailable||response.Content is null||response.Content.Headers.ContentLength is not (>0 and <=4096))return evidence;
            byte[] bytes=await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // The actual byte count is checked again because the declared length need not match
            // what is read.
            if(bytes.Length>4_096)return evidence;
            using System.Text.Json.JsonDocument document=System.Text.Json.JsonDocument.Parse(bytes,new(){MaxDepth=4});
            // The document is parsed with a depth limit of 4. ResponseCode is set only when the
            // root is an object whose "error" property is a string that passes the protocol check.
            if(document.RootElement.ValueKind==System.Text.Json.JsonValueKind.Object&&document.RootElement.TryGetProperty("error",out System.Text.Json.JsonElement value)&&value.ValueKind==System.Text.Json.JsonValueKind.String&&value.GetString() is {} code&&Protocol.DiagnosticEvidence.ResponseCode(code))evidence.ResponseCode=code;
        }catch(System.Exception error)when(error is System.Text.Json.JsonException or System.IO.IOException or System.InvalidOperationException or System.Net.Http.HttpRequestException){}
        // JSON, IO, invalid-operation and HTTP failures during the read are swallowed, leaving the
        // header-derived evidence as the result.
        return evidence;
    }
    public static Protocol.RemoteFailureEvidence? Find(System.Exception? error){
        // At most eight exceptions are inspected, starting with the outer one. The encode and
        // decode round trip means edits to the returned record never reach the exception's own
        // evidence.
        for(int depth=0;depth<8&&error is not null;depth++,error=error.InnerException)if(error is IRemoteDiagnosticFailure failure)return Protocol.Wire.Decode<Protocol.RemoteFailureEvidence>(Protocol.Wire.Encode(failure.Evidence));
        return null;
    }
}
