using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Steps of a setup attempt, usable to locate where it stopped.
/// </summary>
public enum SetupStage { Validate, RecoverPrevious, InstallFiles, HelperProbe, ApplicationProbe, Confirm, Completed, Binding, Dependencies, ReleaseInformation, Render, HealthReceipt, SettingsCleanup }
/// <summary>
/// Values are explicit and out of order, so new members need their own fixed numbers.
/// </summary>
public enum InstallationSetupKind { Fresh = 0, ExistingInstallation = 9, ResumeAdoption = 10, BoundBeforeApplication = 11, DataAdoptionRequired = 8, MissingProgramRecovery = 14, MissingDataRecovery = 15 }
