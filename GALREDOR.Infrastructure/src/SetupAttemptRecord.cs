using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Steps of a setup attempt, usable to locate where it stopped. Reports print the name, so each
/// alias follows the step it names.
/// </summary>
public enum SetupStage { Validate, InvalidArguments = Validate, RecoverPrevious, InstallFiles, Prepare = InstallFiles, HelperProbe, Probe = HelperProbe, ApplicationProbe, Confirm, Promote = Confirm, Completed, Complete = Completed, Binding, InstallerLifecycle = Binding, Dependencies, Brand = Dependencies, ReleaseInformation, ReleaseEvidence = ReleaseInformation, Render, Renderer = Render, HealthReceipt, HelperHealth = HealthReceipt, SettingsCleanup, RegisterWindows }
/// <summary>
/// Values are explicit and out of order, so new members need their own fixed numbers. They are
/// the exit codes of --inspect-bundle, so none may take 1, 2, 4, 7 or 13.
/// </summary>
public enum InstallationSetupKind { Fresh = 0, ExistingInstallation = 9, ResumeAdoption = 10, BoundBeforeApplication = 11, DataAdoptionRequired = 8, MissingProgramRecovery = 14, MissingDataRecovery = 15, ContinueInterruptedRemoval = 12, RecoverCandidate = 16, DataBindingIncompatible = 17 }
