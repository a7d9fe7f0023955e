using System.Text.Json;
using System.Text.Json.Serialization;
using GALREDOR.Protocol;

namespace GALREDOR.Backup;

public enum BackupCategory
{
    Input,
    Gameplay,
    Audio,
    Graphics,
    VR,
    ModuleOptions,
    Views,
    MonitorLayouts,
    Presets
}

/// <summary>
/// How settings restored from a backup carry over: directly, tied to the hardware, or needing an
/// environment decision.
/// </summary>
public enum RestoreClass
{
    Compatible,
    HardwareBound,
    EnvironmentChoice
}

/// <summary>
/// Sections of the game's settings screen that backed-up settings belong to.
/// The other names are aliases placed after the section they name, so ToString keeps the
/// section name.
/// </summary>
public enum DcsSettingsArea
{
    System,
    DisplayResolution = System,
    Controls,
    JoystickProfiles = Controls,
    Input = Controls,
    Gameplay,
    Miscellaneous,
    Map = Miscellaneous,
    Special,
    Audio,
    AudioDevices = Audio,
    VR,
    VirtualReality = VR,
    Devices = VR
}
