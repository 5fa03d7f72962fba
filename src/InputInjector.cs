using System.Drawing;
using System.Runtime.InteropServices;

namespace DalreRo;

/// <summary>
/// Applies the receiver's input to the streamed display with SendInput: X/Y are 0..1 of its bounds,
/// Scroll turns the wheels, Magnify is Ctrl+wheel, pencil input is injected as pen input with
/// pressure, and typed text arrives as Unicode keystrokes. Held buttons and the pen are tracked so
/// ReleaseAll can let go of them.
/// </summary>
public static class InputInjector
{
    private const uint MouseType = 0, KeyboardType = 1;
    private const uint Move = 0x1, LeftDown = 0x2, LeftUp = 0x4, RightDown = 0x8, RightUp = 0x10;
    private const uint Wheel = 0x800, HorizontalWheel = 0x1000, VirtualDesk = 0x4000, Absolute = 0x8000;
    private const uint KeyUp = 0x2, Unicode = 0x4;
    private const ushort Control = 0x11, Backspace = 0x08, Return = 0x0D;
    private const int WheelDelta = 120, WheelNotchesAtFullScroll = 5;
    private const int PenPointer = 3, FeedbackDefault = 1;
    private const int InRange = 0x2, InContact = 0x4, Down = 0x10000, Update = 0x20000, Up = 0x40000;
    private static readonly object Gate = new();
    private static readonly RemoteInputState State = new();
    private static IntPtr penDevice;
    private static Point penLocation;
    private static bool penInRange;

    private struct NativeInput { public uint Type; public InputUnion Union; }
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    private struct MouseInput { public int X, Y, Data; public uint Flags, Time; public nuint Extra; }
    private struct KeyboardInput { public ushort VirtualKey, Scan; public uint Flags, Time; public nuint Extra; }

    private struct PointerInfo
    {
        public int Type; public uint Id, FrameId; public int Flags;
        public IntPtr SourceDevice, TargetWindow;
        public Point PixelLocation, HimetricLocation, PixelLocationRaw, HimetricLocationRaw;
        public uint Time, HistoryCount; public int InputData; public uint KeyStates;
        public ulong PerformanceCount; public int ButtonChangeType;
    }
    private struct PointerPenInfo { public PointerInfo Pointer; public uint PenFlags, PenMask, Pressure, Rotation; public int TiltX, TiltY; }
    /// <summary>POINTER_TYPE_INFO: the pen member of a union whose touch member is 24 bytes longer.</summary>
    private struct PointerTypeInfo { public int Type; public PointerPenInfo Pen; private long reserved1, reserved2, reserved3; }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, NativeInput[] inputs, int size);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr CreateSyntheticPointerDevice(int type, uint maxCount, int feedback);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool InjectSyntheticPointerInput(IntPtr device, PointerTypeInfo[] info, uint count);

    public static void Apply(RemoteInput input, Rectangle bounds)
    {
        var point = new Point(bounds.X + (int)Math.Round(input.X * Math.Max(0, bounds.Width - 1)),
            bounds.Y + (int)Math.Round(input.Y * Math.Max(0, bounds.Height - 1)));
        lock (Gate)
        {
            if (input.IsPencil) { Pen(input, point); return; }
            switch (input.Kind)
            {
                case RemoteInputKind.MouseMove:
                    Send(MoveTo(point));
                    break;
                case RemoteInputKind.MouseDown when State.MouseDown(input.Button):
                    Send(MoveTo(point), Mouse(input.Button == 0 ? LeftDown : RightDown));
                    break;
                case RemoteInputKind.MouseUp when State.MouseUp(input.Button):
                    Send(MoveTo(point), Mouse(input.Button == 0 ? LeftUp : RightUp));
                    break;
                case RemoteInputKind.Scroll:
                    // Positive deltas move the content down and right: the wheel turns up, the
                    // horizontal wheel left. Only an axis that moved is turned.
                    var scroll = new List<NativeInput> { MoveTo(point) };
                    if (input.DeltaY != 0) scroll.Add(Mouse(Wheel, (int)(input.DeltaY * WheelDelta * WheelNotchesAtFullScroll)));
                    if (input.DeltaX != 0) scroll.Add(Mouse(HorizontalWheel, (int)(-input.DeltaX * WheelDelta * WheelNotchesAtFullScroll)));
                    Send([.. scroll]);
                    break;
                case RemoteInputKind.Magnify:
                    Send(MoveTo(point), Key(Control, false), Mouse(Wheel, (int)(input.Magnification * WheelDelta)), Key(Control, true));
                    break;
            }
        }
    }

    public static void Type(string text)
    {
        var inputs = new List<NativeInput>();
        foreach (var character in text)
        {
            if (character == '\n') { inputs.Add(Key(Return, false)); inputs.Add(Key(Return, true)); continue; }
            inputs.Add(new NativeInput { Type = KeyboardType, Union = new InputUnion { Keyboard = new KeyboardInput { Scan = character, Flags = Unicode } } });
            inputs.Add(new NativeInput { Type = KeyboardType, Union = new InputUnion { Keyboard = new KeyboardInput { Scan = character, Flags = Unicode | KeyUp } } });
        }
        lock (Gate) Send([.. inputs]);
    }

    public static void DeleteBackward()
    {
        lock (Gate) Send(Key(Backspace, false), Key(Backspace, true));
    }

    /// <summary>Lets go of every held mouse button and of the pen, and takes the pen out of range.</summary>
    public static void ReleaseAll()
    {
        lock (Gate)
        {
            foreach (var button in State.ReleaseMouseButtons()) Send(Mouse(button == 0 ? LeftUp : RightUp));
            if (State.ReleasePen()) InjectPen(penLocation, Up | InRange, 0);
            if (penInRange) InjectPen(penLocation, Update, 0);
        }
    }

    private static void Pen(RemoteInput input, Point point)
    {
        var pressure = (uint)Math.Round(input.Pressure * 1024);
        switch (input.Kind)
        {
            case RemoteInputKind.MouseDown when State.PenBegin():
                InjectPen(point, Down | InRange | InContact, pressure);
                break;
            case RemoteInputKind.MouseUp when State.PenEnd():
                // Lifted, and out of range until it moves again, so no pen stays hovering.
                InjectPen(point, Up | InRange, 0);
                InjectPen(point, Update, 0);
                break;
            case RemoteInputKind.MouseMove:
                InjectPen(point, Update | InRange | (State.PenDown ? InContact : 0), State.PenDown ? pressure : 0);
                break;
        }
    }

    private static void InjectPen(Point point, int flags, uint pressure)
    {
        if (penDevice == IntPtr.Zero) penDevice = CreateSyntheticPointerDevice(PenPointer, 1, FeedbackDefault);
        penLocation = point;
        penInRange = (flags & InRange) != 0;
        var info = new PointerTypeInfo
        {
            Type = PenPointer,
            Pen = new PointerPenInfo { Pointer = new PointerInfo { Type = PenPointer, Flags = flags, PixelLocation = point }, PenMask = 0x1, Pressure = pressure }
        };
        if (!InjectSyntheticPointerInput(penDevice, [info], 1))
            DiagnosticLog.Write($"Pen injection failed: {Marshal.GetLastWin32Error()}");
    }

    /// <summary>An absolute move in the virtual desktop's 0..65535 coordinates.</summary>
    private static NativeInput MoveTo(Point point)
    {
        int left = GetSystemMetrics(76), top = GetSystemMetrics(77);
        int width = Math.Max(2, GetSystemMetrics(78)), height = Math.Max(2, GetSystemMetrics(79));
        return Mouse(Move | Absolute | VirtualDesk, 0, (point.X - left) * 65535 / (width - 1), (point.Y - top) * 65535 / (height - 1));
    }

    private static NativeInput Mouse(uint flags, int data = 0, int x = 0, int y = 0) =>
        new() { Type = MouseType, Union = new InputUnion { Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags } } };

    private static NativeInput Key(ushort key, bool up) =>
        new() { Type = KeyboardType, Union = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = key, Flags = up ? KeyUp : 0 } } };

    private static void Send(params NativeInput[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>()) != inputs.Length)
            DiagnosticLog.Write($"SendInput failed: {Marshal.GetLastWin32Error()}");
    }
}
