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
    private static readonly int[] PresetWidths = [1600, 1920, 2360, 3840];
    /// <summary>The receiver aspects: 16:9, 16:10, 3:2, 59:41 and 4:3.</summary>
    private static readonly double[] Aspects = [16.0 / 9.0, 16.0 / 10.0, 3.0 / 2.0, 59.0 / 41.0, 4.0 / 3.0];
    private const int AttachedToDesktop = 0x1, CurrentSettings = -1, UpdateRegistry = 0x1;
    private const int PelsWidth = 0x80000, PelsHeight = 0x100000;
    private static readonly object Gate = new();
    private static bool enabled;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice displayDevice, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DevMode devMode, IntPtr window, int flags, IntPtr parameter);

    /// <summary>Each preset width at each receiver aspect, heights a multiple of 4 as StreamSettings derives them.</summary>
    public static IReadOnlyList<(int Width, int Height)> SupportedModes() =>
        PresetWidths.SelectMany(width => Aspects.Select(aspect =>
            (width, (int)Math.Round(width / aspect / 4, MidpointRounding.AwayFromZero) * 4))).ToList();

    internal static (int Width, int Height) NearestMode(int width, int height) =>
        SupportedModes().MinBy(mode => Math.Abs(mode.Width - width) + Math.Abs(mode.Height - height));

    /// <summary>
    /// The virtual display at the mode nearest to width × height, or null when the adapter can't be
    /// had (driver missing, elevation refused, no display appeared); the session then streams the
    /// primary display.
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
            var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>(), Fields = PelsWidth | PelsHeight,
                PelsWidth = modeWidth, PelsHeight = modeHeight };
            var result = ChangeDisplaySettingsEx(name, ref mode, IntPtr.Zero, UpdateRegistry, IntPtr.Zero);
            if (result != 0) DiagnosticLog.Write($"Virtual display mode {modeWidth}x{modeHeight}: result={result}");
            var current = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            if (!EnumDisplaySettings(name, CurrentSettings, ref current)) return null;
            return new VirtualDisplay(name, new Rectangle(current.PositionX, current.PositionY, current.PelsWidth, current.PelsHeight));
        }
    }

    /// <summary>The device name of the MttVDD adapter's display once it is on the desktop.</summary>
    private static string? FindDisplay()
    {
        var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        for (uint index = 0; EnumDisplayDevices(null, index, ref device, 0); index++, device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() })
        {
            if ((device.StateFlags & AttachedToDesktop) != 0 &&
                device.Id.Contains("MttVDD", StringComparison.OrdinalIgnoreCase)) return device.Name;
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
