/*
 * DiagnosticJourney hashes each correlation with SHA-256 into lowercase hex before handing events
 * to the installed Sink, and forwards non-negative byte counts to TransferSink, swallowing every
 * exception except OutOfMemoryException. SupportJourneys.Summarize reads at most the first eight
 * reports in three passes. It first accumulates sampled time and bytes into three DCS phase
 * windows, transfer totals and request-to-admission timing. It then groups the non-user,
 * non-diagnostic events by work and key into repair counts, at most 64 job records, and automatic
 * completion counts. Finally it derives the ratios and the sample age.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace GALREDOR.Infrastructure {
 /// <summary>Records correlated support-journey events and transfer totals.</summary>
 public static class DiagnosticJourney {
   /// <summary>Runtime event sink installed by the worker and client diagnostic runtimes.  Raw job identifiers are hashed before they reach it.</summary>
   public static Action<JourneyWork,JourneyKind,string> Sink {get;set;}
   /// <summary>Runtime byte-count sink installed by the worker and client diagnostic runtimes.</summary>
   public static Action<JourneyTransfer,long> TransferSink {get;set;}
   /// <summary>Records an application-owned event without exposing exception text.  Invalid input is ignored.</summary>
   public static void Write(JourneyWork work,JourneyKind kind,string correlation){try{if(!Enum.IsDefined(typeof(JourneyWork),work)||!Enum.IsDefined(typeof(JourneyKind),kind)||string.IsNullOrEmpty(correlation))return;using(var hash=SHA256.Create())Sink?.Invoke(work,kind,BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(correlation))).Replace("-","").ToLowerInvariant());}catch(Exception e)when(!(e is OutOfMemoryException)){}}
   /// <summary>Records closed-kind byte totals.  Identifiers and message queue names are unreachable here.</summary>
   public static void Transfer(JourneyTransfer kind,long bytes){try{if(bytes>=0&&Enum.IsDefined(typeof(JourneyTransfer),kind))TransferSink?.Invoke(kind,bytes);}catch(Exception e)when(!(e is OutOfMemoryException)){}}
 }
 /// <summary>Applies the bounded-history contract for correlated support journeys.</summary>
 public static class SupportJourneys {
  public const int MaximumEvents=256;public const int MaximumJobs=64;
  public static JourneySummary Summarize(IEnumerable<SupportReport> reports) {
   var retained=reports.Take(8).ToArray();
   // Only reports after the first are counted when they did not close normally.
   var summary=new JourneySummary{Sessions=retained.Length,OmittedEvents=retained.Sum(s=>s.OmittedJourneyEvents),OmittedSamples=retained.Sum(s=>s.OmittedSamples),UnconfirmedSessionEnds=retained.Skip(1).Count(s=>!s.ClosedNormally)};
   // Index 0, 1 and 2 of this list are chosen by the window selection in the sample loop below.
   summary.Windows=new[]{"BeforeDcs","DuringDcs","AfterDcs"}.Select(p=>new JourneyWindow{Phase=p}).ToList();
   foreach(var report in retained){
    var dcsSeen=false;SupportSample previous=null;
    foreach(var sample in report.Samples){
     // GetValueOrDefault supplies zero for the first comparison.
     summary.LastSampleUtc=Math.Max(summary.LastSampleUtc.GetValueOrDefault(),sample.Utc);
     if(previous!=null){
      var seconds=(sample.ElapsedMilliseconds-previous.ElapsedMilliseconds)/1000d;
      // A pair is unobserved when the clock runs backwards, the gap exceeds 30 seconds, or either
      // snapshot is missing. For example, 45000 ms apart gives 45 seconds, which is a gap. A
      // negative span adds nothing. A change in DcsRunning between the two samples is also counted
      // as a gap by the else branch.
      if(seconds<0||seconds>30||!sample.Operation.SnapshotAvailable||!previous.Operation.SnapshotAvailable){summary.SamplingGaps++;summary.UnobservedSeconds+=Math.Max(0d,seconds);}
      else if(sample.Operation.DcsRunning==previous.Operation.DcsRunning){
       // DCS running selects index 1. Not running after DCS already ran in this report selects 2,
       // otherwise 0.
       var window=summary.Windows[sample.Operation.DcsRunning?1:dcsSeen?2:0];
       window.ObservedSeconds+=seconds;
       var received=sample.Operation.SessionNetworkReceivedBytes-previous.Operation.SessionNetworkReceivedBytes;
       // A negative difference, such as a counter reset, is dropped rather than subtracted.
       if(received>=0)window.NetworkBytes+=received;
       var before=previous.Operation.Journey;var after=sample.Operation.Journey;
       // A null Journey compares as not visible, so the pair is skipped.
       if(before?.WindowVisible==true&&after?.WindowVisible==true){
        if(before.WaitingVisible&&after.WaitingVisible)window.VisibleWaitSeconds+=seconds;
        if(before.ContentActionDisabled&&after.ContentActionDisabled)window.DisabledActionSeconds+=seconds;
       }
      }
      else{summary.SamplingGaps++;summary.UnobservedSeconds+=seconds;}
     }
     // dcsSeen stays true for the rest of the report once any sample ran DCS.
     dcsSeen|=sample.Operation.DcsRunning;previous=sample;
    }
    foreach(var total in report.JourneyTransfers){
     var merged=summary.Transfers.FirstOrDefault(t=>t.Kind==total.Kind);
     if(merged==null){merged=new JourneyTransferTotal{Kind=total.Kind};summary.Transfers.Add(merged);}
     merged.Count+=total.Count;merged.Bytes+=total.Bytes;
    }
    // lastRequest tracks the previous request of any key, while each key keeps its own FIFO of
    // pending requests.
    JourneyEvent lastRequest=null;var requests=new Dictionary<string,Queue<JourneyEvent>>();
    foreach(var item in report.JourneyEvents){
     if(item.Kind==JourneyKind.UploadConfirmed)summary.LastConfirmedUploadUtc=Math.Max(summary.LastConfirmedUploadUtc.GetValueOrDefault(),item.Utc);
     if(item.Kind==JourneyKind.ActionRequested){
      // Requests at 1200 ms and 4800 ms for the same key are 3600 ms apart, so the second counts
      // as repeated.
      if(lastRequest!=null&&lastRequest.Key==item.Key&&item.ElapsedMilliseconds-lastRequest.ElapsedMilliseconds<=5000)summary.RepeatedActionRequests++;
      lastRequest=item;
      if(!requests.TryGetValue(item.Key,out var queue)){queue=new Queue<JourneyEvent>();requests.Add(item.Key,queue);}
      queue.Enqueue(item);
     }
     if(item.Kind==JourneyKind.ActionAdmitted&&requests.TryGetValue(item.Key,out var waiting)&&waiting.Count>0){
      // An admission is paired with the oldest pending request for its key. A negative delay still
      // consumes that request.
      var delay=item.ElapsedMilliseconds-waiting.Dequeue().ElapsedMilliseconds;
      if(delay>=0){summary.MeasuredAdmissions++;summary.AdmissionMilliseconds+=delay;}
     }
    }
   }
   // Reversing first gives the last retained report Order 0, so the ordering below runs from the
   // last report toward the first. Groups are sorted by their latest Utc, descending.
   var groups=Enumerable.Reverse(retained).SelectMany((s,index)=>s.JourneyEvents.Select(e=>new{s.Session,Order=index,Event=e}))
    .Where(x=>x.Event.Work!=JourneyWork.UserAction&&x.Event.Work!=JourneyWork.Diagnostics)
    .GroupBy(x=>new{x.Event.Work,x.Event.Key})
    .OrderByDescending(g=>g.Max(x=>x.Event.Utc)).ToArray();
   // Groups beyond the first 64 are only counted as omitted here, yet the repair and automatic
   // passes still read every group.
   summary.OmittedJobs=Math.Max(0,groups.Length-MaximumJobs);
   foreach(var group in groups.Where(g=>g.Key.Work==JourneyWork.Repair)){
    var started=false;
    foreach(var item in group.OrderBy(x=>x.Order).ThenBy(x=>x.Event.ElapsedMilliseconds).Select(x=>x.Event)){
     if(item.Kind==JourneyKind.RepairStarted){summary.RepairAttempts++;started=true;}
     // A verification counts only after an unmatched start. Started, Verified, Verified gives one
     // attempt and one verified attempt.
     if(item.Kind==JourneyKind.VerifiedRepair&&started){summary.VerifiedRepairAttempts++;started=false;}
    }
   }
   foreach(var group in groups.Take(MaximumJobs)){
    var events=group.OrderBy(x=>x.Order).ThenBy(x=>x.Event.ElapsedMilliseconds).Select(x=>x.Event).ToArray();
    var verified=false;var recurrences=0;
    // Started, Verified, Started, Verified, Started yields two recurrences.
    foreach(var item in events){if(item.Kind==JourneyKind.VerifiedRepair)verified=true;else if(item.Kind==JourneyKind.RepairStarted&&verified){recurrences++;verified=false;}}
    // Each group holds at least one event, so events[0] exists.
    var first=events[0].Kind;var last=events.Last();
    // BeginningMissing is false when the first kind is the enum's zero value or one of the three
    // opening kinds.
    summary.Jobs.Add(new JourneyJob{Work=group.Key.Work,Key=group.Key.Key,FirstUtc=events[0].Utc,LastUtc=last.Utc,LastEvent=last.Kind,ObservedSessions=group.Select(x=>x.Session).Distinct().Count(),Failures=events.Count(e=>e.Kind==JourneyKind.Failed),VerifiedRepairs=events.Count(e=>e.Kind==JourneyKind.VerifiedRepair),Recurrences=recurrences,BeginningMissing=first!=default(JourneyKind)&&first!=JourneyKind.AutomaticRecognized&&first!=JourneyKind.Started&&first!=JourneyKind.RepairStarted});
   }
   foreach(var group in groups.Where(g=>g.Key.Work==JourneyWork.ApplicationUpdate||g.Key.Work==JourneyWork.Content||g.Key.Work==JourneyWork.Backup)){
    var recognized=group.Where(x=>x.Event.Kind==JourneyKind.AutomaticRecognized).OrderBy(x=>x.Event.Utc).FirstOrDefault();
    if(recognized==null)continue;
    summary.RecognizedAutomaticJobs++;
    // The completion must not be earlier than the first recognition. Both are the earliest by Utc.
    var completed=group.Where(x=>x.Event.Kind==JourneyKind.Completed&&x.Event.Utc>=recognized.Event.Utc).OrderBy(x=>x.Event.Utc).FirstOrDefault();
    if(completed==null)continue;
    summary.CompletedAutomaticJobs++;
    // Delays are Utc differences, and the list is capped at 64 entries.
    if(group.Key.Work==JourneyWork.ApplicationUpdate&&summary.UpdateObservedHealthyDelaySeconds.Count<MaximumJobs)summary.UpdateObservedHealthyDelaySeconds.Add(completed.Event.Utc-recognized.Event.Utc);
   }
   // Ratios stay null when their denominator is zero.
   summary.ObservedCompletionRatio=summary.RecognizedAutomaticJobs!=0?(double?)((double)summary.CompletedAutomaticJobs/summary.RecognizedAutomaticJobs):null;
   summary.VerifiedRepairRatio=summary.RepairAttempts!=0?(double?)((double)summary.VerifiedRepairAttempts/summary.RepairAttempts):null;
   // The age is set only when the first report's SnapshotUtc is not earlier than the latest
   // sample.
   if(summary.LastSampleUtc.HasValue&&retained.Length!=0&&retained[0].SnapshotUtc>=summary.LastSampleUtc.Value)summary.LatestSampleAgeSeconds=retained[0].SnapshotUtc-summary.LastSampleUtc.Value;
   return summary;
  }
 }
}
