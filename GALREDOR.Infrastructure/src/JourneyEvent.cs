using System.Collections.Generic;

namespace GALREDOR.Infrastructure {
  /// <summary>A bounded, client-monotonic support-journey transition.</summary>
  public sealed class JourneyEvent {
    /// <summary>
    /// Wall-clock time of the event. Pairing and delay use ElapsedMilliseconds instead.
    /// </summary>
    public long Utc{get;set;}
    /// <summary>
    /// Client-monotonic time. Only differences within the same report mean anything.
    /// </summary>
    public double ElapsedMilliseconds{get;set;}
    /// <summary>Hash of a caller-owned correlation; raw job identifiers are never retained.</summary>
    public string Key{get;set;}="";
    public JourneyKind Kind{get;set;}
    public JourneyWork Work{get;set;}
  }
  /// <summary>Operation and count totals; identifiers and message queue names remain absent.</summary>
  public sealed class JourneyTransferTotal {
    public JourneyTransfer Kind{get;set;}
    public long Count{get;set;}
    public long Bytes{get;set;}
  }
  /// <summary>Closed per-sample permission snapshot.  It never carries a decision reason.</summary>
  public sealed class JourneyPolicy {
    public string Area{get;set;}="";
    public bool ParentEnabled{get;set;}=true;public bool Supported{get;set;}=true;public bool LocalEnabled{get;set;}public bool Granted{get;set;}public bool Effective{get;set;}
    public long? PermissionRevision{get;set;}public long? PermissionCheckedUtc{get;set;}public long? PermissionExpiresUtc{get;set;}
  }
  /// <summary>A blocker observed for one work dimension.</summary>
  public sealed class JourneyBlocker {
    /// <summary>
    /// Reason defaults to "Unknown" rather than empty.
    /// </summary>
    public JourneyWork Work{get;set;}public long? RetryUtc{get;set;}public long ObservedSinceUtc{get;set;}public long? LastProgressUtc{get;set;}public string Reason{get;set;}="Unknown";
  }

  /// <summary>Closed local state facts captured each client sample without raw paths or English diagnostics.</summary>
  public sealed class JourneyObservation {
    public bool WindowVisible{get;set;}public bool WaitingVisible{get;set;}public bool ContentActionDisabled{get;set;}
    public List<JourneyPolicy> Policies{get;set;}=new List<JourneyPolicy>();
    public List<JourneyBlocker> Blockers{get;set;}=new List<JourneyBlocker>();
  }

  /// <summary>Observed totals for one phase, accumulated between consecutive same-session operation samples.</summary>
  public sealed class JourneyWindow { public string Phase{get;set;}=""; public double ObservedSeconds{get;set;} public long NetworkBytes{get;set;} public double VisibleWaitSeconds{get;set;} public double DisabledActionSeconds{get;set;} }

  /// <summary>Support-side causal analysis for one closed work dimension and correlation hash.</summary>
  public sealed class JourneyJob {
    /// <summary>
    /// One job for each pair of work and key. ObservedSessions counts the distinct sessions that
    /// held its events.
    /// </summary>
    public string Key{get;set;}="";public JourneyWork Work{get;set;}public long FirstUtc{get;set;}public long LastUtc{get;set;}public JourneyKind LastEvent{get;set;}public int ObservedSessions{get;set;}public int Failures{get;set;}public int VerifiedRepairs{get;set;}public int Recurrences{get;set;}public bool BeginningMissing{get;set;}
  }

  /// <summary>Bounded, structured interpretation of retained support journeys.</summary>
  public sealed class JourneySummary {
    public int Schema{get;set;}=1;public int Sessions{get;set;}public int VerifiedRepairAttempts{get;set;}public int RecognizedAutomaticJobs{get;set;}public int CompletedAutomaticJobs{get;set;}public int RepairAttempts{get;set;}
    /// <summary>
    /// UnobservedSeconds adds up only the non-negative lengths of gap steps.
    /// </summary>
    public long OmittedEvents{get;set;}public long OmittedJobs{get;set;}public long OmittedSamples{get;set;}public int SamplingGaps{get;set;}public double UnobservedSeconds{get;set;}
    public int UnconfirmedSessionEnds{get;set;}public int RepeatedActionRequests{get;set;}
    public int MeasuredAdmissions{get;set;}public double AdmissionMilliseconds{get;set;}
    public long? LastSampleUtc{get;set;}public long? LatestSampleAgeSeconds{get;set;}public long? LastConfirmedUploadUtc{get;set;}
    public string Coverage{get;set;}="BoundedObservedHistory";
    public List<JourneyWindow> Windows{get;set;}=new List<JourneyWindow>();public List<JourneyJob> Jobs{get;set;}=new List<JourneyJob>();public List<JourneyTransferTotal> Transfers{get;set;}=new List<JourneyTransferTotal>();public double? ObservedCompletionRatio{get;set;}public double? VerifiedRepairRatio{get;set;}
    /// <summary>
    /// Holds Utc differences in seconds for application updates, capped at MaximumJobs entries.
    /// </summary>
    public List<double> UpdateObservedHealthyDelaySeconds{get;set;}=new List<double>();
  }
}
