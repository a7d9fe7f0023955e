/*
 * Estimates remaining time for ongoing work from progress samples and the rate measured since a
 * baseline. Report, under one lock, rejects invalid samples, restarts the baseline when the total
 * changes or anything goes backwards, and publishes a smoothed estimate at most every 15 seconds;
 * readers drop it after 30 seconds without progress. An OperationTimeRecord gathers samples and
 * the outcome for the static Evidence handler.
 */
using System.Diagnostics;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class WorkTimeEstimate
{
	readonly Func<double> seconds; readonly object gate = new(); readonly string work;
	/// <summary>
	/// Static, so one handler receives records from every instance; while it is null, no evidence
	/// is published.
	/// </summary>
	public static Action<OperationTimeRecord>? Evidence;
	long current, total, measured, firstMeasured, firstCompleted; double started, lastObserved, lastAdvance, publishedAt; double? shown;
	readonly double[] recentRemaining = new double[3], recentAt = new double[3]; int recentCount, recentNext;
	OperationTimeRecord? timing;
	bool available;
	public WorkTimeEstimate(Func<double>? monotonicSeconds = null, string work = "Transfer")
	{ this.work = work; seconds = monotonicSeconds ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency); }
	public void Reset() { lock (gate) { CompleteEvidence("Interrupted"); available = false; recentCount = recentNext = 0; } }
	public void Report(long completed,long count,long? measuredProgress=null,double minimumProgressFraction=0)
	{ lock(gate){ double now=seconds(); long progress=measuredProgress??completed; if(completed<0||count<completed||progress<0||double.IsNaN(now)||double.IsInfinity(now)){available=false;return;}
		// Starts a new baseline without an estimate, so the first sample after any restart never
		// produces one; an open record is closed as Interrupted.
		if(!available|| count!=total||completed<current||progress<measured||now<lastObserved){CompleteEvidence("Interrupted");timing=new OperationTimeRecord{Work=work,TotalBytes=count};firstCompleted=current=completed;total=count;firstMeasured=measured=progress;started=lastAdvance=lastObserved=now;publishedAt=double.NegativeInfinity;shown=null;recentCount=recentNext=0;available=true;return;}
		lastObserved=now; bool progressed=completed>current||progress>measured;current=completed;measured=progress; if(current>=total){CompleteEvidence("Completed");shown=null;recentCount=recentNext=0;return;}
		if(!progressed)return; if(now-lastAdvance>30){recentCount=recentNext=0;shown=null;}lastAdvance=now;
		// Publishes only after 3 seconds, real progress past the baseline, 15 seconds since the
		// last estimate, and the given fraction of the work left at the baseline.
		if(now-started<3||progress<=firstMeasured||now-publishedAt<15||progress-firstMeasured<(total-firstCompleted)*minimumProgressFraction)return; double speed=(progress-firstMeasured)/(now-started),raw=(total-current)/speed;
		if(double.IsNaN(raw)||double.IsInfinity(raw)||raw>TimeSpan.MaxValue.TotalSeconds-11){shown=null;recentCount=recentNext=0;return;}
		// Keeps the last three raw estimates, ages each by the time since it was taken and
		// averages them: raw 100 at t=10, 80 at t=25 and 70 at now=40 give (70+65+70)/3≈68.3,
		// rounded up to tens as 70.
		recentRemaining[recentNext]=raw;recentAt[recentNext]=now;recentNext=(recentNext+1)%recentRemaining.Length;recentCount=Math.Min(recentRemaining.Length,recentCount+1);double rolling=0; for(int i=0;i<recentCount;i++)rolling+=(recentRemaining[i]-(now-recentAt[i]))/recentCount;rolling=Math.Max(1,rolling);shown=rolling>=60?Math.Ceiling(rolling/10)*10:Math.Ceiling(rolling); publishedAt=now;
		if(timing!=null){timing.ElapsedSeconds=now-started;timing.EstimatedRemainingSeconds=shown;timing.FirstEstimatedTotalSeconds??=timing.ElapsedSeconds+shown;timing.LastEstimatedTotalSeconds=timing.ElapsedSeconds+shown;timing.EstimateBasis="MeasuredWorkRate";timing.Samples.Add(new(){ElapsedSeconds=timing.ElapsedSeconds,EstimatedRemainingSeconds=shown,CompletedBytes=current,Phase=work,Basis="MeasuredWorkRate"});if(timing.Samples.Count>120){timing.Samples.RemoveAt(0);timing.OmittedSamples++;}PublishEvidence();}
	}}
	/// <summary>
	/// Passes the handler a Wire round trip of the record rather than the record itself, and
	/// ignores every failure except running out of memory.
	/// </summary>
	void PublishEvidence(){if(timing==null||Evidence==null)return;try{Evidence(Wire.Decode<OperationTimeRecord>(Wire.Encode(timing)));}catch(Exception x)when(x is not OutOfMemoryException){}}
	/// <summary>
	/// Error is the estimated total minus the actual time, so a positive value means the estimate
	/// was too long; clearing timing makes later calls do nothing until a restart.
	/// </summary>
	void CompleteEvidence(string outcome){if(timing==null)return;timing.ElapsedSeconds=Math.Max(0,seconds()-started);timing.Outcome=outcome;if(outcome=="Completed"){timing.ActualSeconds=timing.ElapsedSeconds;timing.FirstEstimateErrorSeconds=timing.FirstEstimatedTotalSeconds-timing.ActualSeconds;timing.LastEstimateErrorSeconds=timing.LastEstimatedTotalSeconds-timing.ActualSeconds;}timing.EstimatedRemainingSeconds=null;PublishEvidence();timing=null;}
	public double? RemainingSeconds { get { lock (gate) { double now = seconds(); return available && current < total && shown is double value && now >= lastObserved && now - lastAdvance <= 30 ? value : null; } } }
	public string Detail(string activity="Übertragung") { lock(gate){ if(!available||current>=total)return ""; double now=seconds(); if(double.IsNaN(now)||double.IsInfinity(now)||now<lastObserved)return " · Rest wird ermittelt …";
	return shown is double value && now - lastAdvance <= 30 ? " · "+activity+" fertig in ca. "+TransferProgressText.Duration(TimeSpan.FromSeconds(value)) : " · Rest wird ermittelt …"; } }
}
