/*
 * Records per-request network phase timings from .NET networking event sources into a
 * RequestObservation. Creating a NetworkObservation makes it current for the async flow. One
 * static EventListener enables verbose events from the HTTP, name resolution, sockets and security
 * sources and forwards each event to the observation current in the flow that raised it. Start
 * events open phases and Stop events close them until Stop or Dispose ends recording; Dispose also
 * restores the previous observation.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;

namespace GALREDOR.Infrastructure;

public enum ObservedNetworkPhase
{
    Unknown,Dns,Connect,Tls,RequestHeaders,ResponseHeaders,ResponseBody
}

public sealed class NetworkPhaseObservation
{
    public ObservedNetworkPhase Phase { get; set; }
    /// <summary>
    /// Milliseconds since the owning NetworkObservation was created, read from its stopwatch;
    /// CompletedMilliseconds stays null until a matching Stop event arrives.
    /// </summary>
    public double StartedMilliseconds { get; set; }
    public double? CompletedMilliseconds { get; set; }
}

/// <summary>
/// Of these members, the code here fills only LastObservedPhase, OmittedPhases and Phases.
/// </summary>
public sealed class RequestObservation
{
    public int Attempt { get; set; }
    public long StartedUtc { get; set; }
    public long CompletedUtc { get; set; }
    public bool RetryScheduled { get; set; }
    public double RetryDelayMilliseconds { get; set; }
    public ObservedNetworkPhase LastObservedPhase { get; set; }
    public int OmittedPhases { get; set; }
    public string GroupId { get; set; }="";
    public string ClientRequestId { get; set; }="";
    public string OperationId { get; set; }="";
    public List<NetworkPhaseObservation> Phases { get; set; }=new();
}

internal sealed class NetworkObservation:IDisposable
{
    /// <summary>
    /// AsyncLocal values flow into awaited continuations, so events raised later in the same
    /// request still find this observation.
    /// </summary>
    private static readonly AsyncLocal<NetworkObservation> current=new();
    private static readonly Listener listener=new();
    private readonly NetworkObservation parent;
    private readonly RequestObservation observation;
    private readonly Stopwatch clock=Stopwatch.StartNew();
    private bool stopped;

    internal NetworkObservation(RequestObservation observation)
    {
        this.observation=observation;
        // Saves the previous observation for Dispose to restore, so nested observations must be
        // disposed in reverse order of creation.
        parent=current.Value;
        current.Value=this;
        GC.KeepAlive(listener);
    }

    internal void Stop()
    {
        // Uses the same lock as Observe, so once Stop returns no phase is added or completed.
        lock(observation)stopped=true;
    }

    public void Dispose()
    {
        Stop();
        current.Value=parent;
    }

    private void Observe(string source,string name)
    {
        // The source decides DNS, connect and TLS; for HTTP events the name prefix decides, so an
        // event named RequestStart maps to Unknown and is dropped.
        ObservedNetworkPhase target=source=="System.Net.NameResolution"?ObservedNetworkPhase.Dns
            :source=="System.Net.Sockets"?ObservedNetworkPhase.Connect
            :source=="System.Net.Security"?ObservedNetworkPhase.Tls
            :name.StartsWith("RequestHeaders",StringComparison.Ordinal)?ObservedNetworkPhase.RequestHeaders
            :name.StartsWith("ResponseHeaders",StringComparison.Ordinal)?ObservedNetworkPhase.ResponseHeaders
            :name.StartsWith("ResponseContent",StringComparison.Ordinal)?ObservedNetworkPhase.ResponseBody
            :ObservedNetworkPhase.Unknown;
        if(target==ObservedNetworkPhase.Unknown ||
           (!name.EndsWith("Start",StringComparison.Ordinal) && !name.EndsWith("Stop",StringComparison.Ordinal)))return;
        lock(observation)
        {
            if(stopped)return;
            observation.LastObservedPhase=target;
            if(name.EndsWith("Start",StringComparison.Ordinal))
            {
                // At most 24 phases are kept: a 25th Start leaves the list at 24 and OmittedPhases
                // at 1.
                if(observation.Phases.Count<24)
                    observation.Phases.Add(new NetworkPhaseObservation{Phase=target,StartedMilliseconds=clock.Elapsed.TotalMilliseconds});
                else observation.OmittedPhases++;
            }
            else for(int index=observation.Phases.Count-1;index>=0;index--)
            {
                // A Stop closes the latest still-open phase of the same kind, searching backwards;
                // with no open match only LastObservedPhase changes.
                var existing=observation.Phases[index];
                if(existing.Phase==target && existing.CompletedMilliseconds==null)
                {
                    existing.CompletedMilliseconds=clock.Elapsed.TotalMilliseconds;
                    return;
                }
            }
        }
    }

    private sealed class Listener:EventListener
    {
        protected override void OnEventSourceCreated(EventSource source)
        {
            if(source.Name=="System.Net.Http" || source.Name=="System.Net.NameResolution" ||
               source.Name=="System.Net.Sockets" || source.Name=="System.Net.Security")
                EnableEvents(source,EventLevel.Verbose);
        }

        protected override void OnEventWritten(EventWrittenEventArgs args)
        {
            // Exceptions other than OutOfMemoryException are swallowed so they do not surface in
            // the networking code raising the event.
            try{current.Value?.Observe(args.EventSource.Name,args.EventName??"");}
            catch(Exception failure) when(failure is not OutOfMemoryException){}
        }
    }
}
