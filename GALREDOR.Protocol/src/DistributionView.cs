using System;

namespace GALREDOR.Protocol;

/// <summary>
/// Other vocabularies are aliases of these four: Minimal is Debug, Normal Information, Maximum
/// Warning (the level the journal delivers).
/// </summary>
public enum DiagnosticLevel { Debug, Minimal = Debug, Information, Normal = Information, Info = Information, Informational = Information, ActionProgress = Information, Warning, Maximum = Warning, Error }
public interface ILocalDiagnosticFailure { LocalFailureEvidence Evidence { get; } }
/// <summary>
/// Bit flags combine; All sets every defined bit, 1 through 128. The other names are aliases,
/// placed before their bit because flag formatting takes the last name of a value; device and
/// rollout changes arrive as Status, the bit only the admin view reads.
/// </summary>
[Flags] public enum ClientChanges { None=0,Authorization=1,Profile=Features,Features=2,AdministrationData=Application,Releases=Application,Application=4,LessonContent=Content,Repository=Content,Content=8,Devices=Status,Rollouts=Status,Status=16,Diagnostics=32,PasswordCredential=Passwords,Passwords=64,LessonReport=Backups,Backups=128,All=255 }
/// <summary>
/// Values start at 1, so a default of zero never names a failure.
/// </summary>
public enum LeaseValidationFailure {Binding=1,Lifetime,NotYetValid,Expired}
/// <summary>
/// Zip and expanded limits bound a package on the client; the server limit is a separate, larger
/// bound.
/// </summary>
public static class DiagnosticPackageLimits { public const int ZipBytes=8*1024*1024; public const int ExpandedBytes=20*1024*1024; public const long ServerBytes=128L*1024*1024; }
/// <summary>
/// Workflow, action and failure values index DiagnosticRules.Description and travel as numbers;
/// other names are aliases, placed so that ToString keeps returning the original name.
/// </summary>
public enum DiagnosticWorkflow {Platform=Application,BootstrapStartup=Application,Operation=Application,Application=0,MainQueue=Application,WorkQueue=Application,Authorization=Authentication,SignIn=Authentication,Authentication=1,Sign_in=Authentication,Membership,Refresh=Backend,Backend=3,ContentPreparation=Catalog,Catalog=4,Transport=Download,CachePreparation=Download,Download=5,Staging=Download,Publication=Publisher,PublisherDistribution=Publisher,Publisher=6,PublisherKey=Publisher,Organize=Publisher,Reset=Publisher,LiveryCore=Livery,Livery=7,ModSynchronization=Mod,ModsSync=Mod,SimulationSync=Mod,Mod=8,ContentSynchronization=Mod,ContentUpdate=Mod,Synchronization=Mod,Setup=Installation,Installation=9,Mutation=Installation,BootstrapSetupPreparation=Installation,BootstrapSetupRecovery=Installation,Activation,ModGroupActivation=Activation,Ownership,File=Ownership,Recovery=Restore,Restore=12,ContentManagement=Management,ManagementIntent=Management,Maintenance=Management,Management=13,UserAction=Management,Uninstall,UninstallationCompletion=Uninstall,Configuration=Uninstall,Update,ApplicationUpdate=Update,BootstrapUpdate=Update,Updates=Update,UpdateRollback,UpdateRecovery=UpdateRollback,Rollback=UpdateRollback,Discovery,PathSearch=Discovery,Mapping,PathConfirmation=Mapping,InstallationTargets=Mapping,DiagnosticPackage=Diagnostics,Diagnostics=19,Unknown=General,General=20,HttpResponse,IntegrationCheck}
public enum DiagnosticAction {Started,Begin=Started,Start=Started,Plan=Started,Completed,Complete=Completed,Success=Completed,Failed,Fail=Failed,Failure=Failed,Timeout=Failed,Cleanup=Failed,RemoveFile=Failed,SaveState=Failed,SearchSources=Failed,Cancelled,Cancel=Cancelled,Skipped=Cancelled,Deferred,Defer=Deferred,Delay=Deferred,Recovered,Retry=Recovered,CacheRecovered=Recovered,StateChanged,Deliver=StateChanged,Progress=StateChanged}
public enum DiagnosticFailure {None,Cancelled,Access,Denied=Access,AccessDenied=Access,Network,Timeout,Storage,File=Storage,DeviceFault=Storage,InvalidData,Data=InvalidData,ProtocolError=InvalidData,Cryptography,Database,Windows,System=Windows,Unexpected,Internal=Unexpected}
