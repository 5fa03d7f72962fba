using System.Drawing;
using System.Runtime.InteropServices;

namespace DalreRo;

/// <summary>The virtual display a session streams: its GDI device name and its desktop bounds.</summary>
public sealed record VirtualDisplay(string DeviceName, Rectangle Bounds);

/// <summary>
/// Switches the MttVDD virtual adapter on through the elevated owner, waits for its display, sets
/// the supported mode nearest to the stream and turns it off again on Release.
/// </summary>
public static class VirtualDisplayManager
{
    /// <summary>The receiver aspects: 16:9, 16:10, 3:2, 59:41 and 4:3.</summary>
    private static readonly double[] Aspects = [16.0 / 9.0, 16.0 / 10.0, 3.0 / 2.0, 59.0 / 41.0, 4.0 / 3.0];
    private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1, ENUM_CURRENT_SETTINGS = -1, CDS_UPDATEREGISTRY = 0x1;
    private const int DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000;
    private static readonly object Gate = new();
    private static bool enabled;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE displayDevice, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE devMode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE devMode, IntPtr window, int flags, IntPtr parameter);

    /// <summary>Each preset resolution at each receiver aspect, sized as StreamSettings sizes a receiver's stream.</summary>
    public static IReadOnlyList<(int Width, int Height)> SupportedModes() =>
        Enum.GetValues<StreamResolution>().SelectMany(resolution => Aspects.Select(aspect =>
            new StreamSettings { Resolution = resolution, Aspect = aspect, MaxHeight = StreamSettings.MaximumEdge }))
            .Where(stream => stream.IsValid).Select(stream => (stream.Width, stream.Height)).ToList();

    internal static (int Width, int Height) NearestMode(int width, int height) =>
        SupportedModes().MinBy(mode => Math.Abs(mode.Width - width) + Math.Abs(mode.Height - height));

    /// <summary>
    /// The virtual display at the mode nearest to width × height, or null when the adapter can't be
    /// had (driver missing, elevation refused, no display appeared); the session then does not stream.
    /// </summary>
    public static VirtualDisplay? Acquire(int width, int height)
    {
        lock (Gate)
        {
            if (!DriverInstaller.IsVirtualDisplayInstalled || !VirtualDisplayOwner.SetEnabled(true)) return null;
            enabled = true;
            var deadline = Environment.TickCount64 + 10_000;
            string? name;
            while ((name = FindDisplay()) is null && Environment.TickCount64 < deadline) Thread.Sleep(250);
            if (name is null) return null;
            var (modeWidth, modeHeight) = NearestMode(width, height);
            var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>(), dmFields = DM_PELSWIDTH | DM_PELSHEIGHT,
                dmPelsWidth = modeWidth, dmPelsHeight = modeHeight };
            var result = ChangeDisplaySettingsEx(name, ref mode, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
            if (result != 0) DiagnosticLog.Write($"Virtual display mode {modeWidth}x{modeHeight}: result={result}");
            var current = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            if (!EnumDisplaySettings(name, ENUM_CURRENT_SETTINGS, ref current)) return null;
            return new VirtualDisplay(name, new Rectangle(current.dmPositionX, current.dmPositionY, current.dmPelsWidth, current.dmPelsHeight));
        }
    }

    /// <summary>The device name of the MttVDD adapter's display once it is on the desktop.</summary>
    private static string? FindDisplay()
    {
        var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint index = 0; EnumDisplayDevices(null, index, ref device, 0); index++, device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() })
        {
            if ((device.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0 &&
                device.DeviceID.Contains("MttVDD", StringComparison.OrdinalIgnoreCase)) return device.DeviceName;
        }
        return null;
    }

    /// <summary>Turns the adapter off if this process turned it on, and closes the elevated owner.</summary>
    public static void Release()
    {
        lock (Gate)
        {
            if (enabled) VirtualDisplayOwner.SetEnabled(false);
            enabled = false;
            VirtualDisplayOwner.Close();
        }
    }
}
