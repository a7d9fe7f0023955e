using System;

namespace GALREDOR.Protocol;

public enum DiagnosticLevel { Debug, Information, Warning, Error }
public interface ILocalDiagnosticFailure { LocalFailureEvidence Evidence { get; } }
/// <summary>
/// Bit flags combine; All sets every defined bit, 1 through 128.
/// </summary>
[Flags] public enum ClientChanges { None=0,Authorization=1,Features=2,Application=4,Content=8,Status=16,Diagnostics=32,Passwords=64,Backups=128,All=255 }
/// <summary>
/// Values start at 1, so a default of zero never names a failure.
/// </summary>
public enum LeaseValidationFailure {Binding=1,Lifetime,NotYetValid,Expired}
/// <summary>
/// Zip and expanded limits bound a package on the client; the server limit is a separate, larger
/// bound.
/// </summary>
public static class DiagnosticPackageLimits { public const int ZipBytes=8*1024*1024; public const int ExpandedBytes=20*1024*1024; public const long ServerBytes=128L*1024*1024; }
public enum DiagnosticWorkflow {Application,Authentication,Membership,Backend,Catalog,Download,Publisher,Livery,Mod,Installation,Activation,Ownership,Restore,Management,Uninstall,Update,UpdateRollback,Discovery,Mapping,Diagnostics}
public enum DiagnosticAction {Started,Completed,Failed,Cancelled,Deferred,Recovered,StateChanged}
public enum DiagnosticFailure {None,Cancelled,Access,Network,Timeout,Storage,InvalidData,Cryptography,Database,Windows,Unexpected}
