/*
 * Creates and checks the private staging directories used by the elevated driver install, and
 * verifies Authenticode signatures of staged files. A staging object has a shared root under the
 * common application data folder and a new random subdirectory per run. Both are created with a
 * protected Administrators/SYSTEM DACL, checked for owner, DACL and reparse points, and kept open
 * through handles. Extracted files are held open read-only, so other processes cannot open them
 * for writing while the object lives. Dispose releases those handles in reverse order and deletes
 * nothing. The static checks are also used by DriverInstaller for the display configuration
 * directory.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DalreRo;

/// <summary>Owns an Administrators/SYSTEM-only driver staging directory and verifies driver signatures.</summary>
internal sealed class DriverStaging : IDisposable
{
    /// <summary>
    /// SDDL: owner and group Builtin Administrators; a protected DACL (P) that ignores parent
    /// inheritance and grants full file access to SYSTEM and Administrators, passed on to
    /// subfolders and files (OICI).
    /// </summary>
    private const string SecurityDescriptor = "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";
    /// <summary>
    /// Directory handles and file streams acquired in order; Dispose releases them last-first.
    /// </summary>
    private readonly List<IDisposable> leases = [];

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        string value, uint revision, out IntPtr descriptor, out uint size);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateDirectory(string path, ref SecurityAttributes attributes);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string path, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    public string DirectoryPath { get; }

    /// <summary>
    /// The root may already exist from an earlier run but must still pass validation; the per-run
    /// GUID subdirectory must be new. On any failure the handles already taken are released before
    /// the exception continues.
    /// </summary>
    internal DriverStaging(string root)
    {
        try
        {
            root = Path.GetFullPath(root);
            RejectReparseAncestors(root);
            CreatePrivateDirectory(root, allowExisting: true);
            leases.Add(LockDirectory(root));
            ValidateDirectory(root);
            DirectoryPath = Path.Combine(root, Guid.NewGuid().ToString("N"));
            CreatePrivateDirectory(DirectoryPath, allowExisting: false);
            leases.Add(LockDirectory(DirectoryPath));
            ValidateDirectory(DirectoryPath);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal static DriverStaging Create()
    {
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return new(Path.Combine(common, "PelbevanDriverStaging"));
    }

    /// <summary>
    /// The destination must resolve strictly below DirectoryPath: "..\x" resolves outside it, and
    /// an empty destination resolves to DirectoryPath itself, which lacks the trailing separator;
    /// both throw.
    /// </summary>
    internal void Extract(Stream archive, string destination)
    {
        string path = Path.GetFullPath(Path.Combine(DirectoryPath, destination));
        if (!path.StartsWith(DirectoryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Driver extraction escaped private staging.");
        Directory.CreateDirectory(path);
        System.IO.Compression.ZipFile.ExtractToDirectory(archive, path);
        // Each extracted file is checked for reparse points and kept open with read sharing only,
        // so it cannot be rewritten between signature check and use.
        foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            RejectReparseAncestors(file);
            leases.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
    }

    /// <summary>
    /// Checks the path and every ancestor up to the drive root, where GetDirectoryName returns
    /// null. Components that do not exist yet are skipped, so paths about to be created can be
    /// checked.
    /// </summary>
    internal static void RejectReparseAncestors(string path)
    {
        for (string? current = Path.GetFullPath(path); current != null;
             current = Path.GetDirectoryName(current))
        {
            try
            {
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Reparse points are forbidden in driver paths.");
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// Requires a trusted owner and a non-null DACL; a null DACL grants access to everyone. Any
    /// Allow rule, explicit or inherited, granting a mutating right to another identity fails; Deny
    /// rules are not considered.
    /// </summary>
    internal static void ValidateDirectory(string path)
    {
        RejectReparseAncestors(path);
        var security = new DirectoryInfo(path).GetAccessControl();
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner))
            throw new UnauthorizedAccessException("Driver directory owner is not Administrators/SYSTEM.");
        var raw = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        if (raw.DiscretionaryAcl == null)
            throw new UnauthorizedAccessException("Driver directory has no restrictive DACL.");
        // The generic-write and generic-all bits are listed here alongside the specific rights so
        // that rules granted through them also count as mutation.
        const FileSystemRights genericAll = (FileSystemRights)0x10000000, genericWrite = (FileSystemRights)0x40000000;
        const FileSystemRights mutation =
            FileSystemRights.Write | FileSystemRights.Delete
            | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions
            | FileSystemRights.TakeOwnership | genericWrite | genericAll;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & mutation) != 0
                && !Trusted((SecurityIdentifier)rule.IdentityReference))
                throw new UnauthorizedAccessException("Driver directory grants write access to an untrusted principal.");
    }

    /// <summary>
    /// An existing directory with an untrusted owner aborts. A trusted owner with a loose DACL is
    /// moved into staging as PreviousDisplayConfiguration and recreated privately. A missing one is
    /// created. The caller owns and disposes the returned directory handle.
    /// </summary>
    internal IDisposable PrepareConfigurationDirectory(string path)
    {
        path = Path.GetFullPath(path);
        RejectReparseAncestors(path);
        if (Directory.Exists(path))
        {
            bool replace;
            // The handle is released when this block ends, before any move below.
            using (LockDirectory(path))
            {
                var owner = new DirectoryInfo(path).GetAccessControl()
                    .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (owner == null || !Trusted(owner))
                    throw new UnauthorizedAccessException("Display configuration owner is not Administrators/SYSTEM.");
                try { ValidateDirectory(path); replace = false; }
                catch (UnauthorizedAccessException) { replace = true; }
            }
            if (replace)
            {
                // Move the loosely secured directory into private staging and recreate it.
                string backup = Path.Combine(DirectoryPath, "PreviousDisplayConfiguration");
                // Directory.Move cannot cross volumes, so the path roots must match, for example
                // C:\ and C:\.
                if (!string.Equals(Path.GetPathRoot(path), Path.GetPathRoot(backup),
                                   StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Display configuration backup must stay on the same volume.");
                Directory.Move(path, backup);
                RejectReparseAncestors(backup);
                CreatePrivateDirectory(path, allowExisting: false);
            }
        }
        else
        {
            // Create it with the protected descriptor; never rely on inherited C:\ ACLs.
            CreatePrivateDirectory(path, allowExisting: false);
        }
        var lease = LockDirectory(path);
        try { ValidateDirectory(path); return lease; }
        catch { lease.Dispose(); throw; }
    }

    /// <summary>
    /// Only Builtin Administrators and LocalSystem are trusted.
    /// </summary>
    private static bool Trusted(SecurityIdentifier sid)
    {
        return sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
               || sid.IsWellKnown(WellKnownSidType.LocalSystemSid);
    }

    /// <summary>
    /// allowExisting tolerates only ERROR_ALREADY_EXISTS, and an existing directory must still pass
    /// ValidateDirectory. The native descriptor is freed in every case.
    /// </summary>
    internal static void CreatePrivateDirectory(string path, bool allowExisting)
    {
        RejectReparseAncestors(path);
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                SecurityDescriptor, 1, out IntPtr descriptor, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var attributes = new SecurityAttributes
            {
                Size = Marshal.SizeOf<SecurityAttributes>(), Descriptor = descriptor
            };
            if (!CreateDirectory(path, ref attributes))
            {
                int error = Marshal.GetLastWin32Error();
                if (!allowExisting || error != 183) // ERROR_ALREADY_EXISTS
                    throw new Win32Exception(error);
            }
            ValidateDirectory(path);
        }
        finally
        {
            LocalFree(descriptor);
        }
    }

    /// <summary>
    /// Opens the directory itself with backup semantics; open-reparse-point opens a link as itself
    /// instead of its target. The caller owns the returned handle.
    /// </summary>
    internal static SafeFileHandle LockDirectory(string path)
    {
        const uint listDirectory = 0x1, readAttributes = 0x80, readControl = 0x20000, openExisting = 3;
        const uint backupSemantics = 0x02000000, openReparsePoint = 0x00200000;
        var handle = CreateFile(path, listDirectory | readAttributes | readControl, 3, IntPtr.Zero,
                                openExisting, backupSemantics | openReparsePoint, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }
        return handle;
    }

    /// <summary>
    /// Marshals the file info into unmanaged memory for WinVerifyTrust; any nonzero status throws
    /// with the file name and hex code.
    /// </summary>
    internal static void VerifySignature(string path)
    {
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
        IntPtr fileMemory = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        Marshal.StructureToPtr(file, fileMemory, false);
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(), Ui = 2, Choice = 1, File = fileMemory,
            StateAction = 1, Revocation = 1, Flags = 0x2080
        };
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        try
        {
            int status = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            if (status != 0)
                throw new InvalidDataException($"Driver signature rejected: {Path.GetFileName(path)} (0x{status:X8}).");
        }
        finally
        {
            // A second call with a different state action closes the verification state, even when
            // the first call failed. The marshalled path string and the memory are then freed.
            data.StateAction = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.DestroyStructure<TrustFile>(fileMemory);
            Marshal.FreeHGlobal(fileMemory);
        }
    }

    /// <summary>
    /// Releases files first, then the per-run directory, then the root.
    /// </summary>
    public void Dispose()
    {
        for (int i = leases.Count - 1; i >= 0; i--) leases[i].Dispose();
        leases.Clear();
    }

    /// <summary>
    /// Field order must match the native SECURITY_ATTRIBUTES, WINTRUST_DATA and WINTRUST_FILE_INFO
    /// layouts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Size; public IntPtr Descriptor; public int Inherit;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size; public IntPtr Policy, Sip; public uint Ui, Revocation, Choice;
        public IntPtr File; public uint StateAction; public IntPtr State, Url;
        public uint Flags, Context; public IntPtr Signature;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr Handle, Subject;
    }
}
