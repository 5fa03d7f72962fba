/*
 * Decides whether the VB-CABLE audio driver and the MttVDD virtual display are present, asks the
 * user, and relaunches this executable elevated with InstallArgument to do the work. VB-CABLE
 * counts as installed when its driver file exists. The display counts as installed when a present
 * display-class device carries the MttVDD hardware ID, found through the SetupApi helper. The
 * elevated run in RunElevatedInstall stages the embedded archives through DriverStaging and checks
 * their signatures. It then runs the VB-CABLE setup, removes legacy usbmmidd devices, writes the
 * VDD settings and creates the root device. Its 0/1 exit code and a fresh presence check decide
 * what the unelevated caller reports.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DalreRo;

/// <summary>Sürücü varlık denetimi + yönetici olarak etkileşimli kurulum.
/// Kullanıcı rahatsız edilmez: istek yalnızca eksik olduğunda ve kurulumdan
/// önce bir onay penceresiyle sorulur.</summary>
public static class DriverInstaller
{
    /// <summary>
    /// CheckAndInstallAsync passes this as the only argument to the relaunched copy of this
    /// executable; RunElevatedInstall is documented as the mode it selects.
    /// </summary>
    public const string InstallArgument = "--install-drivers";
    /// <summary>
    /// Presence of this file is the whole VB-CABLE check; no device enumeration is done for it.
    /// </summary>
    private const string VbCableDriverPath = @"C:\Windows\System32\drivers\vbaudio_cable64_win7.sys";
    /// <summary>
    /// Matched case-insensitively against every entry of each display-class device's hardware-ID
    /// list, and written as the hardware ID of the root device created on install.
    /// </summary>
    private const string VddHardwareId = @"Root\MttVDD";
    /// <summary>
    /// Directory that receives vdd_settings.xml; RunElevatedInstall secures it through
    /// DriverStaging before writing.
    /// </summary>
    private const string VddConfigDir = @"C:\VirtualDisplayDriver";
    private const string LegacyUsbmmiddHardwareId = "usbmmidd";
    /// <summary>
    /// 300,000 ms, five minutes, after which the user is warned but the wait continues.
    /// </summary>
    private const int DriverInstallTimeoutMs = 300_000;
    /// <summary>
    /// 0 when idle, 1 while a CheckAndInstallAsync call runs; changed only through Interlocked, so
    /// an overlapping call returns at once instead of showing a second prompt.
    /// </summary>
    private static int installationInProgress;

    /// <summary>Present MttVDD display-adapter devices with their SetupAPI/PnP instance IDs.</summary>
    internal static List<string> VirtualDisplayDevices()
        => SetupApi.FindDevices(VddHardwareId, presentOnly: true);

    /// <summary>
    /// Each of these properties is recomputed on every read, so checks made after installation see
    /// the new state.
    /// </summary>
    public static bool IsVbCableInstalled => File.Exists(VbCableDriverPath);
    public static bool IsVirtualDisplayInstalled => SetupApi.FindDevices(VddHardwareId, presentOnly: true).Count > 0;
    private static bool HasLegacyVirtualDisplay => SetupApi.FindDevices(LegacyUsbmmiddHardwareId, presentOnly: true).Count > 0;

    /// <summary>Waits for the elevated installer asynchronously, so the caller is not frozen.</summary>
    public static async Task CheckAndInstallAsync(Action<string>? status = null)
    {
        // Atomically claims the flag; the finally below clears it on every exit, including the
        // early returns.
        if (Interlocked.CompareExchange(ref installationInProgress, 1, 0) != 0) return;
        try
        {
        // The SetupAPI enumeration runs off the calling thread. A leftover usbmmidd device alone
        // is enough to prompt, because the elevated run removes it.
        if (await Task.Run(() => IsVbCableInstalled && IsVirtualDisplayInstalled && !HasLegacyVirtualDisplay)) return;
        // Any answer other than Yes returns without a status callback.
        if (MessageBox.Show(TranslationSource.Instance["DriverInstallPrompt"],
                TranslationSource.Instance["DriverInstallPromptTitle"],
                MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;

        status?.Invoke("DriverInstalling");
        // The runas verb needs shell execution and produces the UAC elevation prompt for the
        // relaunched copy.
        var psi = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath!,
            Arguments = InstallArgument,
            Verb = "runas",          // UAC prompt
            UseShellExecute = true
        };
        using var process = Process.Start(psi);
        if (process == null) throw new InvalidOperationException("Installer process was not created.");
        // The token limits only the wait; the elevated process itself is not stopped when it
        // fires.
        using var timeout = new CancellationTokenSource(DriverInstallTimeoutMs);
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            status?.Invoke("DriverInstallTimeout");
            MessageBox.Show(TranslationSource.Instance["DriverInstallTimeout"], TranslationSource.Instance["DriverErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            // After the warning, waits with no limit so that ExitCode below is read from a
            // finished process.
            await process.WaitForExitAsync();
        }
        // Exit code 0 is not enough on its own: both drivers are checked again. A remaining legacy
        // device is not part of this check.
        var ok = process.ExitCode == 0
                 && await Task.Run(() => IsVbCableInstalled && IsVirtualDisplayInstalled);
        var key = ok ? "DriverInstallDone" : "DriverInstallFailed";
        status?.Invoke(key);
        MessageBox.Show(TranslationSource.Instance[key],
            TranslationSource.Instance[ok ? "DriverInstallDoneTitle" : "DriverErrorTitle"],
            MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // UAC prompt was canceled by the user; this is not an error.
        {
            status?.Invoke("DriverInstallCancelled");
        }
        catch (Exception ex)
        {
            // Any other failure is logged in full and shown as a generic install failure.
            DiagnosticLog.Write(ex.ToString());
            status?.Invoke("DriverInstallFailed");
            MessageBox.Show(TranslationSource.Instance["DriverInstallFailed"], TranslationSource.Instance["DriverErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Interlocked.Exchange(ref installationInProgress, 0); }
    }

    /// <summary>--install-drivers mode, run with elevation.
    /// Returns the process exit code.</summary>
    public static int RunElevatedInstall()
    {
        // Collected per step and written as install.log into the staging directory at the end.
        var log = new StringBuilder();
        // Each install step folds its result in with &=, and any exception clears it, so one
        // failed driver makes the exit code 1.
        bool success = true;
        DriverStaging? staging = null;
        try
        {
            staging = DriverStaging.Create();
            string root = staging.DirectoryPath;

            // Decided once, before any work, so only missing drivers are extracted, verified and
            // installed.
            bool wantVb = !IsVbCableInstalled;
            bool wantVdd = !IsVirtualDisplayInstalled;
            if (wantVb)
            {
                // Extracted files stay open for reading until staging is disposed, so the files
                // whose signatures are checked next are the ones later run.
                ExtractResource(staging, "DalreRo.Drivers.VBCABLE.zip", "VBCABLE");
                // VerifySignature throws on rejection, which skips every install step through the
                // catch below.
                DriverStaging.VerifySignature(Path.Combine(root, "VBCABLE", "VBCABLE_Setup_x64.exe"));
                DriverStaging.VerifySignature(Path.Combine(root, "VBCABLE", "vbaudio_cable64_win7.cat"));
            }
            if (wantVdd)
            {
                ExtractResource(staging, "DalreRo.Drivers.VirtualDisplayDriver.zip", "Display");
                DriverStaging.VerifySignature(Path.Combine(root, "Display", "VirtualDisplayDriver", "MttVDD.dll"));
                DriverStaging.VerifySignature(Path.Combine(root, "Display", "VirtualDisplayDriver", "mttvdd.cat"));
            }

            // Null when the display driver is already present. Otherwise it holds a handle on the
            // configuration directory until this try block ends.
            using var configLease = wantVdd ? staging.PrepareConfigurationDirectory(VddConfigDir) : null;

            if (wantVb)
            {
                // Silent (-h) kurulum.
                string exe = Path.Combine(root, "VBCABLE", "VBCABLE_Setup_x64.exe");
                // The -i -h arguments follow the silent-install comment above; p may be null, the
                // wait has no timeout, and the setup exit code is ignored in favour of the file
                // check.
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = exe, Arguments = "-i -h",
                    WorkingDirectory = Path.Combine(root, "VBCABLE"),
                    UseShellExecute = false, CreateNoWindow = true
                });
                p?.WaitForExit();
                log.AppendLine(IsVbCableInstalled ? "VB-CABLE kuruldu." : "VB-CABLE kurulamadı.");
                success &= IsVbCableInstalled;
            }

            // Runs whether or not MttVDD is wanted, and removes usbmmidd devices even when not
            // present, since RemoveDevices enumerates without the present filter.
            foreach (var id in SetupApi.RemoveDevices(LegacyUsbmmiddHardwareId))
                log.AppendLine("Eski sanal ekran sürücüsü kaldırıldı: " + id);

            if (wantVdd)
            {
                string inf = Path.Combine(root, "Display", "VirtualDisplayDriver", "MttVDD.inf");
                // The directory is validated again just before writing, and the settings path is
                // checked for reparse points.
                DriverStaging.ValidateDirectory(VddConfigDir);
                string settings = Path.Combine(VddConfigDir, "vdd_settings.xml");
                DriverStaging.RejectReparseAncestors(settings);
                // A fresh random name opened with CreateNew fails on any existing file there
                // instead of writing through it; the move then puts a fully written file in place
                // of vdd_settings.xml.
                string temporary = Path.Combine(VddConfigDir, Guid.NewGuid().ToString("N") + ".xml");
                using (var writer = new StreamWriter(new FileStream(
                           temporary, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None)))
                    writer.Write(BuildVddSettings());
                File.Move(temporary, settings, overwrite: true);
                // Runs after the settings file exists, because the driver reads it when it starts.
                SetupApi.InstallRootDevice(VddHardwareId, inf);
                VirtualDisplayOwner.DisableInstalledAdapter();
                log.AppendLine(IsVirtualDisplayInstalled ? "Sanal ekran sürücüsü kuruldu." : "Sanal ekran sürücüsü kurulamadı.");
                success &= IsVirtualDisplayInstalled;
            }
        }
        catch (Exception ex)
        {
            // Only the message text is logged; the exception type and stack are not kept.
            log.AppendLine("Hata: " + ex.Message);
            success = false;
        }
        // A failed log write is ignored so that staging is still disposed and the exit code still
        // returned.
        try
        {
            if (staging != null) File.WriteAllText(Path.Combine(staging.DirectoryPath, "install.log"), log.ToString());
        }
        catch { /* The install log is optional. */ }
        // Dispose releases the held handles only; the staging directory and install.log remain on
        // disk.
        staging?.Dispose();
        return success ? 0 : 1;
    }

    /// <summary>VDD reads these settings at start; the mode list comes from the central manager.</summary>
    private static string BuildVddSettings()
    {
        // One resolution element per supported mode with refresh fixed at 60; a 1920×1080 mode
        // gives width 1920, height 1080, refresh_rate 60. These lines end in \n while the rest of
        // the document uses \r\n.
        string modes = string.Concat(VirtualDisplayManager.SupportedModes().Select(m =>
            $"        <resolution><width>{m.Width}</width><height>{m.Height}</height>"
            + $"<refresh_rate>60</refresh_rate></resolution>\n"));
        // Declares one monitor and turns every listed option off.
        return
            "<?xml version='1.0' encoding='utf-8'?>\r\n" +
            "<vdd_settings>\r\n" +
            "    <monitors><count>1</count></monitors>\r\n" +
            "    <gpu><friendlyname>default</friendlyname></gpu>\r\n" +
            "    <global><g_refresh_rate>60</g_refresh_rate></global>\r\n" +
            "    <resolutions>\r\n" + modes +
            "    </resolutions>\r\n" +
            "    <options>\r\n" +
            "        <CustomEdid>false</CustomEdid>\r\n" +
            "        <PreventSpoof>false</PreventSpoof>\r\n" +
            "        <EdidCeaOverride>false</EdidCeaOverride>\r\n" +
            "        <HardwareCursor>false</HardwareCursor>\r\n" +
            "        <SDR10bit>false</SDR10bit>\r\n" +
            "        <HDRPlus>false</HDRPlus>\r\n" +
            "        <logging>false</logging>\r\n" +
            "        <debuglogging>false</debuglogging>\r\n" +
            "    </options>\r\n" +
            "</vdd_settings>\r\n";
    }

    private static void ExtractResource(DriverStaging staging, string resourceName, string destination)
    {
        // A missing manifest resource throws FileNotFoundException, which RunElevatedInstall
        // records as a failure.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                           ?? throw new FileNotFoundException("Gömülü kaynak bulunamadı: " + resourceName);
        staging.Extract(stream, destination);
    }

    /// <summary>Display-class enumeration, PnP lookup, installation and removal through SetupAPI.</summary>
    private static class SetupApi
    {
        // Display-class GUID
        private static Guid DisplayClassGuid = new Guid("4d36e968-e325-11ce-bfc1-08002be10318");
        /// <summary>
        /// The -1 handle value that SetupDiGetClassDevsW and SetupDiCreateDeviceInfoList return on
        /// failure.
        /// </summary>
        private static readonly IntPtr InvalidHandle = new(-1);
        private const int DIGCF_PRESENT = 0x02;
        private const int DICD_GENERATE_ID = 0x01;
        private const int SPDRP_HARDWAREID = 0x01;
        private const int DIF_REMOVE = 0x05;
        private const int DIF_REGISTERDEVICE = 0x19;
        private const int INSTALLFLAG_FORCE = 0x01;

        /// <summary>
        /// Field order must match the native SP_DEVINFO_DATA; SetupAPI rejects the struct unless
        /// cbSize holds its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr hwndParent);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiCreateDeviceInfoW(IntPtr set, string deviceName, ref Guid classGuid,
            string? description, IntPtr hwndParent, int flags, ref SP_DEVINFO_DATA data);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref SP_DEVINFO_DATA data);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref SP_DEVINFO_DATA data,
            int property, out int regType, byte[]? buffer, int size, out int required);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetDeviceRegistryPropertyW(IntPtr set, ref SP_DEVINFO_DATA data,
            int property, byte[] buffer, int size);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref SP_DEVINFO_DATA data,
            StringBuilder id, int size, out int required);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(int function, IntPtr set, ref SP_DEVINFO_DATA data);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr hwndParent, string hardwareId,
            string infPath, int flags, out bool rebootRequired);

        /// <summary>
        /// Sets cbSize; the enumeration loop calls this again for every index so each call gets a
        /// correctly sized struct.
        /// </summary>
        private static SP_DEVINFO_DATA NewData() => new() { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };

        /// <summary>
        /// The visitor returns false to stop early. Flags 0 lists every device recorded in the
        /// display class, not only present ones. A failed enumeration returns silently, so callers
        /// see no devices. The list is destroyed even if the visitor throws.
        /// </summary>
        private static void ForEachDisplayDevice(bool presentOnly, Func<IntPtr, SP_DEVINFO_DATA, bool> visit)
        {
            var set = SetupDiGetClassDevsW(ref DisplayClassGuid, IntPtr.Zero, IntPtr.Zero,
                presentOnly ? DIGCF_PRESENT : 0);
            if (set == InvalidHandle) return;
            try
            {
                var data = NewData();
                // The loop ends at the first index for which SetupDiEnumDeviceInfo fails, which
                // includes running past the last device.
                for (int i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++, data = NewData())
                    if (!visit(set, data)) break;
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
        }

        private static bool HasHardwareId(IntPtr set, SP_DEVINFO_DATA data, string hardwareId)
        {
            // The first call, with no buffer, only obtains the required byte count; its failure
            // return is expected. A device without a hardware-ID property yields 0 and is not a
            // match.
            SetupDiGetDeviceRegistryPropertyW(set, ref data, SPDRP_HARDWAREID, out _, null, 0, out int required);
            if (required <= 0) return false;
            var buffer = new byte[required];
            if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, SPDRP_HARDWAREID, out _, buffer, buffer.Length, out _))
                return false;
            // The UTF-16 multi-string is split on nulls; "Root\MttVDD\0\0" yields one entry,
            // Root\MttVDD, which matches only as a whole string.
            var ids = Encoding.Unicode.GetString(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            return ids.Any(id => string.Equals(id, hardwareId, StringComparison.OrdinalIgnoreCase));
        }

        private static string InstanceId(IntPtr set, SP_DEVINFO_DATA data)
        {
            // 512 characters; on failure the ID becomes "?" instead of throwing, so returned lists
            // may contain "?".
            var builder = new StringBuilder(512);
            return SetupDiGetDeviceInstanceIdW(set, ref data, builder, builder.Capacity, out _)
                ? builder.ToString() : "?";
        }

        /// <summary>
        /// Returns instance IDs in enumeration order; an empty list also results when the device
        /// list cannot be opened.
        /// </summary>
        public static List<string> FindDevices(string hardwareId, bool presentOnly)
        {
            var found = new List<string>();
            ForEachDisplayDevice(presentOnly, (set, data) =>
            {
                if (HasHardwareId(set, data, hardwareId)) found.Add(InstanceId(set, data));
                return true;
            });
            return found;
        }

        /// <summary>
        /// Every matching device, present or not, is passed to the class installer for removal. The
        /// instance ID is read before removal, and only devices whose removal succeeded are
        /// returned.
        /// </summary>
        public static List<string> RemoveDevices(string hardwareId)
        {
            var removed = new List<string>();
            ForEachDisplayDevice(false, (set, data) =>
            {
                if (!HasHardwareId(set, data, hardwareId)) return true;
                string instanceId = InstanceId(set, data);
                if (SetupDiCallClassInstaller(DIF_REMOVE, set, ref data))
                    removed.Add(instanceId);
                return true;
            });
            return removed;
        }

        /// <summary>
        /// Creates a root-enumerated display device: a new info list, a device with a generated ID,
        /// the hardware ID set, then registration by the class installer. The driver is then bound
        /// through the INF. Each failing call throws a Win32Exception carrying the last native
        /// error.
        /// </summary>
        public static void InstallRootDevice(string hardwareId, string infPath)
        {
            var set = SetupDiCreateDeviceInfoList(ref DisplayClassGuid, IntPtr.Zero);
            if (set == InvalidHandle)
                throw new Win32Exception();
            try
            {
                var data = NewData();
                if (!SetupDiCreateDeviceInfoW(set, "Display", ref DisplayClassGuid,
                        null, IntPtr.Zero, DICD_GENERATE_ID, ref data))
                    throw new Win32Exception();

                // REG_MULTI_SZ hardware ID.
                var idBytes = Encoding.Unicode.GetBytes(hardwareId + "\0\0");
                if (!SetupDiSetDeviceRegistryPropertyW(set, ref data, SPDRP_HARDWAREID, idBytes, idBytes.Length))
                    throw new Win32Exception();

                if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE, set, ref data))
                    throw new Win32Exception();
            }
            finally
            {
                // The info list is destroyed before the driver update; the device registered above
                // stays in place.
                SetupDiDestroyDeviceInfoList(set);
            }

            // Install the driver from the INF and bind it to the new root device.
            if (!UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, hardwareId, infPath,
                    INSTALLFLAG_FORCE, out _))
                throw new Win32Exception();
        }
    }
}
