namespace GALREDOR.Backup;

using System.Runtime.InteropServices;
using System.Text;
using GALREDOR.Protocol;
using Microsoft.Win32;

/// <summary>
/// Reads the game controllers attached right now. The joystick API lists the present devices;
/// DirectInput's registry cache gives each its instance GUID, which is the GUID DCS puts in the
/// names of its joystick binding files.
/// </summary>
public static class WindowsControllerInventory
{
    [DllImport("winmm.dll")]
    static extern uint joyGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "joyGetDevCapsW", CharSet = CharSet.Unicode)]
    static extern uint joyGetDevCaps(nuint id, ref JoyCaps caps, uint size);
    [DllImport("winmm.dll")]
    static extern uint joyGetPosEx(uint id, ref JoyInfo info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct JoyCaps
    {
        public ushort Mid, Pid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint XMin, XMax, YMin, YMax, ZMin, ZMax, Buttons, PeriodMin, PeriodMax;
        public uint RMin, RMax, UMin, UMax, VMin, VMax, Caps, MaxAxes, Axes, MaxButtons;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string RegistryKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Driver;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct JoyInfo
    {
        public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
    }

    const string Properties = @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\";

    public static IReadOnlyList<BackupHardwareDevice> Read()
    {
        var result = new List<BackupHardwareDevice>();
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        for (uint id = 0, count = joyGetNumDevs(); id < count && id < 256; id++)
        {
            var caps = new JoyCaps();
            if (joyGetDevCaps(id, ref caps, (uint)Marshal.SizeOf<JoyCaps>()) != 0) continue;
            // joyGetPosEx answers 0 only for a device that is plugged in now.
            var info = new JoyInfo { Size = (uint)Marshal.SizeOf<JoyInfo>(), Flags = 0xFF };
            if (joyGetPosEx(id, ref info) != 0) continue;
            var key = $"VID_{caps.Mid:X4}&PID_{caps.Pid:X4}";
            seen[key] = seen.TryGetValue(key, out var n) ? n + 1 : 0;
            var instance = Instance(key, id, seen[key]);
            if (instance is null) continue;
            // DirectInput's product GUID holds PID and VID in its first field and "PIDVID" at the end.
            var product = new Guid(((uint)caps.Pid << 16) | caps.Mid, 0, 0, 0, 0, 0x50, 0x49, 0x44, 0x56, 0x49, 0x44);
            var name = OemName(key) ?? caps.Name.Trim();
            if (result.Any(d => d.Instance == instance.Value.ToString("D"))) continue;
            result.Add(new BackupHardwareDevice
            {
                Instance = instance.Value.ToString("D"),
                Product = product.ToString("D"),
                Name = name,
                // Axes, buttons and the capability flags describe what the bindings can address.
                CapabilityHash = Wire.Hash(Encoding.UTF8.GetBytes($"{caps.Axes}/{caps.Buttons}/{caps.Caps}")),
            });
        }
        return result;
    }

    /// <summary>
    /// DirectInput keeps one Calibration\&lt;n&gt; key per device of a model, holding its instance
    /// GUID and joystick id; the joystick id picks the key, else the n-th present device of the
    /// model takes the n-th key.
    /// </summary>
    static Guid? Instance(string model, uint id, int ordinal)
    {
        using var calibration = Registry.CurrentUser.OpenSubKey(Properties + @"DirectInput\" + model + @"\Calibration");
        if (calibration is null) return null;
        var entries = calibration.GetSubKeyNames().OrderBy(n => n, StringComparer.Ordinal).Select(n =>
        {
            using var entry = calibration.OpenSubKey(n);
            return (Guid: entry?.GetValue("GUID") as byte[], Id: entry?.GetValue("Joystick Id") as byte[]);
        }).Where(e => e.Guid is { Length: 16 }).ToArray();
        var match = entries.Where(e => e.Id is { Length: >= 4 } && BitConverter.ToUInt32(e.Id, 0) == id).ToArray();
        if (match.Length == 1) return new Guid(match[0].Guid!);
        return ordinal < entries.Length ? new Guid(entries[ordinal].Guid!) : null;
    }

    static string? OemName(string model)
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var oem = hive.OpenSubKey(Properties + @"Joystick\OEM\" + model);
            if (oem?.GetValue("OEMName") is string name && name.Trim() != "") return name.Trim();
        }
        return null;
    }
}
