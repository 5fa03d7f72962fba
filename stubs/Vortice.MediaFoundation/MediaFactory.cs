// Stand-in for the two members of Vortice.MediaFoundation (not served here) that VideoCapture calls.
// They hand on to Media Foundation's own MFStartup and MFShutdown in mfplat.dll.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    /// <summary>MF_VERSION: MF_SDK_VERSION 2 in the high word, MF_API_VERSION 0x70 in the low word.</summary>
    private const int Version = 0x0002_0070;
    private const int StartupFull = 0;

    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int Startup(int version, int flags);
    [DllImport("mfplat.dll", EntryPoint = "MFShutdown")]
    private static extern int Shutdown();

    public static Result MFStartup() => new(Startup(Version, StartupFull));

    public static Result MFShutdown() => new(Shutdown());
}
