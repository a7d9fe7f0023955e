/*
 * Records timings for one process-wide session at a time, which is held in a static field and
 * swapped atomically. Measurements nest through an async-local "current" pointer, so a parent's
 * own time excludes time spent in its children. Accumulators total repeated timed calls. State
 * tracks how long each channel stays in each state and keeps the latest 256 transitions. Snapshots
 * and stops build a report under the session's Gate, folding in-flight measurements, live
 * accumulators and open states in as Running entries. Suppress turns recording off for the current
 * async flow only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREDOR.Infrastructure;
public static class PerformanceTrace {
    /// <summary>
    /// Points to the innermost open measurement in this async flow and becomes the parent of the
    /// next one begun.
    /// </summary>
    static readonly System.Threading.AsyncLocal<Measurement> current = new();
    static readonly System.Threading.AsyncLocal<bool> suppressed = new();
    /// <summary>
    /// Read with Volatile and replaced with Interlocked, so callers see either the old or the new
    /// session.
    /// </summary>
    static Session? session;
    public static bool Enabled => System.Threading.Volatile.Read(ref session) is not null && !suppressed.Value;
    public static System.IDisposable Suppress() {
        bool previous = suppressed.Value;
        suppressed.Value = true;
        // Restores the value seen before this call, so nested Suppress scopes unwind in order.
        return new Restore(() => suppressed.Value = previous);
    }
    sealed class Restore(System.Action action) : System.IDisposable {
        /// <summary>
        /// Swapping the action to null makes the restore run at most once, even if Dispose is
        /// called again.
        /// </summary>
        public void Dispose()=>System.Threading.Interlocked.Exchange(ref action, null)?.Invoke();
    }
    public static void Start(string version) {
        // The recording handle is discarded, so the session stays active until a static Stop call
        // or a later Start replaces it.
        StartOwned(version);
    }
    public static Recording StartOwned(string version) {
        if(!System.Version.TryParse(version,out _))throw new System.ArgumentException("Invalid performance version");
        Session replacement=new(version);
        // The replaced session gets no final snapshot; measurements still open in it keep writing
        // into that old session when disposed.
        System.Threading.Interlocked.Exchange(ref session,replacement);
        return new(replacement);
    }
    public sealed class Recording:System.IDisposable {
        readonly Session owner;
        PerformanceReport? finished;
        internal Recording(Session owner)=>this.owner=owner;
        public bool Active=>System.Threading.Volatile.Read(ref session)==owner;
        /// <summary>
        /// Once stopped, this returns a copy of the frozen report instead of re-reading live data.
        /// </summary>
        public PerformanceReport Snapshot(){lock(owner.Gate)return finished is null?owner.Snapshot(false):Protocol.Wire.Decode<PerformanceReport>(Protocol.Wire.Encode(finished));}
        /// <summary>
        /// CompareExchange clears the static field only if this recording's session is still
        /// current, so stopping an old handle never ends a newer session. The final report is built
        /// once, and each call returns a fresh copy of it.
        /// </summary>
        public PerformanceReport Stop(){lock(owner.Gate){System.Threading.Interlocked.CompareExchange(ref session,null,owner);finished??=owner.Snapshot(true);return Protocol.Wire.Decode<PerformanceReport>(Protocol.Wire.Encode(finished));}}
        public void Dispose()=>Stop();
    }
    public static PerformanceReport? Snapshot()=>System.Threading.Volatile.Read(ref session)?.Snapshot(false);
    /// <summary>
    /// Unlike Recording.Stop, this ends whatever session is current, whichever owner started it.
    /// </summary>
    public static PerformanceReport? Stop()=>System.Threading.Interlocked.Exchange(ref session,null)?.Snapshot(true);
    public static Measurement Measure(PerformanceStep step,long bytes=0) {
        // Arguments are validated before the Enabled check, so bad input throws even when tracing
        // is off.
        if(!System.Enum.IsDefined(step)||bytes<0)throw new System.ArgumentOutOfRangeException();
        // Empty has no owner, so its Dispose and AddBytes do nothing.
        if(!Enabled)return Measurement.Empty;
        return Begin(step.ToString(),bytes);
    }
    public static void ServerDownloads(Protocol.ServerTransferMetrics? value){
        if(value is null||!value.Valid()||!Enabled)return;
        Session? traced=System.Threading.Volatile.Read(ref session);
        // A copy is stored, and the latest call replaces earlier values.
        if(traced is not null)lock(traced.Gate)traced.ServerDownloads=Protocol.Wire.Decode<Protocol.ServerTransferMetrics>(Protocol.Wire.Encode(value));
    }
    public sealed class Accumulator:System.IDisposable {
        readonly Session? owner;
        internal readonly string Key;
        /// <summary>
        /// A started value of 0 means no interval is open. All durations are kept in Stopwatch
        /// ticks.
        /// </summary>
        long started, ticks, bytes, calls, maximum;
        bool disposed;
        internal Accumulator(Session? owner,string key){
            this.owner=owner;Key=key;
            if(owner is not null)lock(owner.Gate)owner.Counters.Add(this);
        }
        /// <summary>
        /// A second Begin before End restarts the open interval instead of nesting it.
        /// </summary>
        public void Begin()=>_=(owner is null?0:System.Threading.Interlocked.Exchange(ref started,System.Diagnostics.Stopwatch.GetTimestamp()));
        public void End(long count=0){
            if(owner is null)return;
            // Swapping to 0 means each Begin is counted by one End at most; an End with no Begin
            // is ignored.
            long origin=System.Threading.Interlocked.Exchange(ref started,0);if(origin==0)return;
            long elapsed=System.Diagnostics.Stopwatch.GetTimestamp()-origin;
            // A negative count adds zero bytes.
            _=System.Threading.Interlocked.Add(ref ticks,elapsed);Max(elapsed);_=System.Threading.Interlocked.Add(ref bytes,System.Math.Max(0,count));_=System.Threading.Interlocked.Increment(ref calls);
        }
        public void RecordMilliseconds(double value,long count=0){
            // Durations that are NaN, infinite, negative or above 1,800,000 ms are ignored, as are
            // negative counts.
            if(owner is null||double.IsNaN(value)||double.IsInfinity(value)||value<0||value>1_800_000||count<0)return;
            // Converts milliseconds to ticks; for example, 1.5 ms at a frequency of 10,000,000
            // gives 15,000 ticks.
            long elapsed=(long)(value*System.Diagnostics.Stopwatch.Frequency/1000);
            _=System.Threading.Interlocked.Add(ref ticks,elapsed);_=System.Threading.Interlocked.Add(ref bytes,count);Max(elapsed);_=System.Threading.Interlocked.Increment(ref calls);
        }
        /// <summary>
        /// Lock-free maximum: it retries until the stored value is at least as large or the swap
        /// succeeds.
        /// </summary>
        void Max(long value){long original;do original=System.Threading.Interlocked.Read(ref maximum);while(value>original&&System.Threading.Interlocked.CompareExchange(ref maximum,value,original)!=original);}
        internal PerformanceMetric Read(long now){
            // An open interval is added to both the total and the maximum. For example, 20 ms
            // accumulated plus 5 ms still running reports 25 ms with Running set to 1. Own time
            // equals total because accumulators do not nest.
            long origin=System.Threading.Interlocked.Read(ref started),delta=origin==0?0:System.Math.Max(0,now-origin),accumulated=System.Threading.Interlocked.Read(ref ticks),count=System.Threading.Interlocked.Read(ref calls);
            double value=1000.0*(accumulated+delta)/System.Diagnostics.Stopwatch.Frequency;
            return new PerformanceMetric{Step=Key,Calls=count,Running=origin==0?0:1,Bytes=System.Threading.Interlocked.Read(ref bytes),TotalMilliseconds=value,OwnMilliseconds=value,MaximumMilliseconds=1000.0*System.Math.Max(delta,System.Threading.Interlocked.Read(ref maximum))/System.Diagnostics.Stopwatch.Frequency};
        }
        public void Dispose(){
            // Closes any open interval, then moves the result from the live Counters set into the
            // session's permanent steps.
            if(owner is null||disposed)return;disposed=true;End();
            lock(owner.Gate){owner.Counters.Remove(this);owner.AddCounter(Read(System.Diagnostics.Stopwatch.GetTimestamp()));}
        }
    }
    /// <summary>
    /// Tracks a single timed step, where total time runs from construction to disposal and own time
    /// excludes spans during which child measurements were open.
    /// </summary>
    public sealed class Measurement : System.IDisposable {
        internal readonly Session? Owner;
        internal readonly string Key=string.Empty;
        readonly Measurement? parent;
        internal readonly long Started;
        readonly object gate=new();
        long ownStart,ownTicks,bytes;
        int children;
        bool disposed;
        internal static readonly Measurement Empty=new();
        Measurement(){}
        internal Measurement(Session? owner,string key,Measurement? parent,long bytes) {
            Owner=owner;Key=key;this.parent=parent;this.bytes=bytes;Started=ownStart=System.Diagnostics.Stopwatch.GetTimestamp();
            parent?.Child(true,Started);
            // The owner is dereferenced without a check, so only the private constructor, which is
            // used for Empty, creates ownerless instances.
            lock(owner!.Gate)owner.Active.Add(this);
        }
        void Child(bool begin,long at){
            lock(gate){
                if(disposed)return;
                // The first child to begin banks the own time since ownStart, and the last child
                // to end restarts ownStart. For example, a parent open from 0 to 50 with a child
                // open from 10 to 30 gets 10 + 20 = 30 own ticks out of 50 total.
                if(begin){if(children++==0)ownTicks+=at-ownStart;}else if(--children==0)ownStart=at;
            }
        }
        public void AddBytes(long count){
            if(Owner is not null&&count>0)_=System.Threading.Interlocked.Add(ref bytes,count);
        }
        internal void Read(long at,out long total,out long own,out long count){
            lock(gate){
                total=System.Math.Max(0,at-Started);
                // The current open stretch counts only while the measurement is undisposed and has
                // no running children.
                own=System.Math.Max(0,ownTicks+(disposed||children>0?0:at-ownStart));
                count=System.Threading.Interlocked.Read(ref bytes);
            }
        }
        public void Dispose(){
            if(Owner is null)return;
            long ended=System.Diagnostics.Stopwatch.GetTimestamp();
            lock(gate){
                // A repeated Dispose returns here, so each measurement is added to the step totals
                // once.
                if(disposed)return;
                if(children==0)ownTicks+=ended-ownStart;
                disposed=true;
            }
            parent?.Child(false,ended);
            // The current pointer is restored only if this measurement is current, so out-of-order
            // disposal leaves it unchanged.
            if(current.Value==this)current.Value=parent;
            Read(ended,out long total,out long own,out long count);
            lock(Owner.Gate){Owner.Active.Remove(this);Owner.Add(Key,total,own,count);}
        }
    }
    static Measurement Begin(string key,long bytes){
        Session? active=System.Threading.Volatile.Read(ref session);
        if(active is null||suppressed.Value)return Measurement.Empty;
        Measurement? local=current.Value;
        // A current measurement left over from an earlier session is not used as parent, so
        // nesting never spans sessions.
        if(local?.Owner!=active)local=null;
        Measurement measurement=new(active,key,local,bytes);
        current.Value=measurement;return measurement;
    }
    public static void State(PerformanceChannel channel,PerformanceState state) {
        if(!System.Enum.IsDefined(channel)||!System.Enum.IsDefined(state))throw new System.ArgumentOutOfRangeException();
        if(!suppressed.Value)System.Threading.Volatile.Read(ref session)?.State(channel,state);
    }
    internal static Measurement Measure(Protocol.DiagnosticWorkflow workflow) {
        return Enabled?Begin("Workflow."+workflow,0):Measurement.Empty;
    }
    public static Accumulator Accumulate(PerformanceStep step){
        if(!System.Enum.IsDefined(step))throw new System.ArgumentOutOfRangeException();
        // When tracing is disabled, the owner is null and every accumulator method becomes a
        // no-op.
        return new(Enabled?System.Threading.Volatile.Read(ref session):null,step.ToString());
    }
    /// <summary>
    /// Every mutable member is touched only while Gate is held.
    /// </summary>
    internal sealed class Session {
        internal readonly object Gate=new();
        internal readonly System.Collections.Generic.HashSet<Measurement> Active=[];
        internal readonly System.Collections.Generic.HashSet<Accumulator> Counters=[];
        readonly System.Collections.Generic.Dictionary<string,PerformanceMetric> steps=[],states=[];
        readonly System.Collections.Generic.Dictionary<PerformanceChannel,System.Tuple<PerformanceState,long>> activeStates=[];
        readonly System.Collections.Generic.Queue<PerformanceTransition> transitions=new();
        internal Protocol.ServerTransferMetrics? ServerDownloads;
        readonly string version;
        long omitted;
        readonly long started=System.Diagnostics.Stopwatch.GetTimestamp(),utc=System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        readonly string id=Guid.NewGuid().ToString("N");
        internal Session(string version)=>this.version=version;
        static double Ms(long ticks)=>1000.0*ticks/System.Diagnostics.Stopwatch.Frequency;
        static PerformanceMetric Copy(PerformanceMetric m)=>new(){Step=m.Step,Calls=m.Calls,Bytes=m.Bytes,TotalMilliseconds=m.TotalMilliseconds,OwnMilliseconds=m.OwnMilliseconds,MaximumMilliseconds=m.MaximumMilliseconds};
        internal void Add(string key,long total,long own,long bytes){
            if(!steps.TryGetValue(key,out PerformanceMetric? row))steps.Add(key,row=new PerformanceMetric{Step=key});
            // The maximum is based on total time rather than own time.
            row.Calls++;row.Bytes+=bytes;row.TotalMilliseconds+=Ms(total);row.OwnMilliseconds+=Ms(own);row.MaximumMilliseconds=System.Math.Max(row.MaximumMilliseconds,Ms(total));
        }
        internal void AddCounter(PerformanceMetric counter)=>Merge(steps,counter);
        static void Merge(System.Collections.Generic.Dictionary<string,PerformanceMetric> rows,PerformanceMetric counter){
            if(!rows.TryGetValue(counter.Step,out PerformanceMetric? row))rows.Add(counter.Step,row=new PerformanceMetric{Step=counter.Step});
            row.Calls+=counter.Calls;row.Running+=counter.Running;row.Bytes+=counter.Bytes;row.TotalMilliseconds+=counter.TotalMilliseconds;row.OwnMilliseconds+=counter.OwnMilliseconds;row.MaximumMilliseconds=System.Math.Max(row.MaximumMilliseconds,counter.MaximumMilliseconds);
        }
        static void AddState(System.Collections.Generic.Dictionary<string,PerformanceMetric> rows,string key,long ticks,bool ended){
            if(!rows.TryGetValue(key,out PerformanceMetric? row))rows.Add(key,row=new PerformanceMetric{Step=key});
            // A closed state period counts as a call, while an open one counts as running.
            if(ended)row.Calls++;else row.Running++;
            double value=Ms(ticks);row.TotalMilliseconds+=value;row.OwnMilliseconds+=value;row.MaximumMilliseconds=System.Math.Max(row.MaximumMilliseconds,value);
        }
        internal void State(PerformanceChannel channel,PerformanceState value){
            lock(Gate){
                long now=System.Diagnostics.Stopwatch.GetTimestamp();
                bool hadState=activeStates.TryGetValue(channel,out System.Tuple<PerformanceState,long>? previous);
                if(hadState){
                    // Repeating the current state records neither a duration nor a transition.
                    if(previous!.Item1==value)return;
                    // Completed periods are keyed as "Channel.State".
                    AddState(states,channel.ToString()+"."+previous.Item1,now-previous.Item2,true);
                }
                activeStates[channel]=System.Tuple.Create(value,now);
                // The transition history is capped at 256 entries, and each dropped oldest entry
                // increments omitted.
                if(transitions.Count==256){transitions.Dequeue();omitted++;}
                transitions.Enqueue(new PerformanceTransition{Channel=channel.ToString(),State=value.ToString(),AtMilliseconds=Ms(now-started)});
            }
        }
        internal PerformanceReport Snapshot(bool stop){
            lock(Gate){
                long now=System.Diagnostics.Stopwatch.GetTimestamp();
                // Rows are copied so that live, in-flight data can be merged in without altering
                // the session's completed totals.
                var snapshot=steps.ToDictionary(p=>p.Key,p=>Copy(p.Value));
                foreach(Accumulator accumulator in Counters)Merge(snapshot,accumulator.Read(now));
                foreach(Measurement measurement in Active){
                    measurement.Read(now,out long total,out long own,out long count);
                    if(!snapshot.TryGetValue(measurement.Key,out PerformanceMetric? row))snapshot.Add(measurement.Key,row=new PerformanceMetric{Step=measurement.Key});
                    row.Running++;row.Bytes+=count;row.TotalMilliseconds+=Ms(total);row.OwnMilliseconds+=Ms(own);row.MaximumMilliseconds=System.Math.Max(row.MaximumMilliseconds,Ms(total));
                }
                var snapshotStates=states.ToDictionary(p=>p.Key,p=>Copy(p.Value));
                // Open states are reported as running, with their duration measured up to now.
                foreach(var state in activeStates)AddState(snapshotStates,state.Key.ToString()+"."+state.Value.Item1,now-state.Value.Item2,false);
                // Steps are ordered by own time, descending, and states by total time, descending.
                return new PerformanceReport{Session=id,OPSVersion=version,StartedUtc=utc,Recording=!stop,ElapsedMilliseconds=Ms(now-started),OmittedTransitions=omitted,Steps=snapshot.Values.OrderByDescending(m=>m.OwnMilliseconds).ToList(),States=snapshotStates.Values.OrderByDescending(m=>m.TotalMilliseconds).ToList(),Transitions=transitions.ToList(),ServerDownloads=ServerDownloads is null?null:Protocol.Wire.Decode<Protocol.ServerTransferMetrics>(Protocol.Wire.Encode(ServerDownloads))};
            }
        }
    }
}
