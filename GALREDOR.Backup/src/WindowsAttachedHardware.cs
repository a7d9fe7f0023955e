namespace GALREDOR.Backup;

using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>
/// Reads what this Windows machine offers a restore: controllers, active audio endpoints, display
/// modes and desktop size, a VR runtime, and the add-ons installed in the DCS installations.
/// </summary>
public static class WindowsAttachedHardware
{
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);
    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DevMode info);
    [DllImport("user32.dll")]
    static extern int GetSystemMetrics(int index);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DisplayDevice
    {
        public uint Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint State;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint Orientation, FixedOutput;
        public short Color, Duplex, YResolution, TrueTypeOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPixel, Width, Height, DisplayFlags, Frequency, IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    public static AttachedHardware Read(string[] installations, bool vr)
    {
        var hardware = new AttachedHardware { Controllers = WindowsControllerInventory.Read() };
        Audio(hardware.AudioDevices);
        Displays(hardware);
        // The VR runtime is only looked for when the VR area is part of the restore.
        hardware.VrAvailable = vr && VrRuntime();
        foreach (var installation in installations) hardware.ReadPlugins(installation);
        return hardware;
    }

    /// <summary>
    /// Active endpoints under MMDevices, named by their endpoint ids, e.g.
    /// "{0.0.0.00000000}.{guid}" for output and "{0.0.1.00000000}.{guid}" for input, the form
    /// options.lua stores.
    /// </summary>
    static void Audio(ISet<string> devices)
    {
        foreach (var (flow, prefix) in new[] { ("Render", "{0.0.0.00000000}."), ("Capture", "{0.0.1.00000000}.") })
        {
            using var endpoints = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\" + flow);
            if (endpoints is null) continue;
            foreach (var name in endpoints.GetSubKeyNames())
            {
                using var endpoint = endpoints.OpenSubKey(name);
                // DeviceState 1 is DEVICE_STATE_ACTIVE.
                if (endpoint?.GetValue("DeviceState") is int state && state == 1) devices.Add(prefix + name.ToLowerInvariant());
            }
        }
    }

    /// <summary>
    /// Every mode of every adapter attached to the desktop, plus the whole virtual desktop, which
    /// is the size DCS uses across several monitors.
    /// </summary>
    static void Displays(AttachedHardware hardware)
    {
        var device = new DisplayDevice { Size = (uint)Marshal.SizeOf<DisplayDevice>() };
        for (uint index = 0; EnumDisplayDevices(null, index, ref device, 0); index++)
        {
            // DISPLAY_DEVICE_ATTACHED_TO_DESKTOP
            if ((device.State & 1) != 0)
            {
                var mode = new DevMode { Size = (ushort)Marshal.SizeOf<DevMode>() };
                for (var number = 0; EnumDisplaySettings(device.Name, number, ref mode); number++)
                    hardware.DisplayModes.Add(mode.Width + "x" + mode.Height);
            }
            device = new DisplayDevice { Size = (uint)Marshal.SizeOf<DisplayDevice>() };
        }
        // SM_CXVIRTUALSCREEN and SM_CYVIRTUALSCREEN
        hardware.DesktopWidth = GetSystemMetrics(78);
        hardware.DesktopHeight = GetSystemMetrics(79);
        if (hardware.DesktopWidth > 0 && hardware.DesktopHeight > 0)
            hardware.DisplayModes.Add(hardware.DesktopWidth + "x" + hardware.DesktopHeight);
    }

    /// <summary>
    /// An active OpenXR runtime or an OpenVR installation counts as VR being available.
    /// </summary>
    static bool VrRuntime()
    {
        using var openXr = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Khronos\OpenXR\1");
        if (openXr?.GetValue("ActiveRuntime") is string runtime && File.Exists(runtime)) return true;
        return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvrpaths.vrpath"));
    }
}
