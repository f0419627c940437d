using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SolsaRo.KillSwitch;

/// <summary>
/// Values and layouts must match the Win32 definitions exactly.
/// </summary>
internal static class Native
{
    public const uint MOVEFILE_REPLACE_EXISTING = 0x00000001;
    public const uint MOVEFILE_WRITE_THROUGH = 0x00000008;
    public const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
    public const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
    public const uint FILE_SHARE_READ = 1;
    public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, FILE_READ_ATTRIBUTES = 0x00000080;
    public const uint CREATE_NEW = 1, OPEN_EXISTING = 3;

    /// <summary>
    /// Seven DWORDs in Win32 order, filled by ControlService through the out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    // --- Service control ---------------------------------------------------

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr OpenSCManagerW(string machine, string db, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr OpenServiceW(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool ControlService(IntPtr service, uint control, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why CreateFileW failed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// The buffer must hold at least 52 bytes.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetFileInformationByHandle(SafeFileHandle handle, byte[] info);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool MoveFileExW(string src, string dst, uint flags);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool RefreshPolicyEx(bool machine, uint flags);

    [DllImport("dnsapi.dll")]
    public static extern bool DnsFlushResolverCache();

    /// <summary>
    /// The least right needed to open a service.
    /// </summary>
    public const uint SC_MANAGER_CONNECT = 0x0001;
    /// <summary>
    /// The access right ControlService needs to send PARAMCHANGE.
    /// </summary>
    public const uint SERVICE_PAUSE_CONTINUE = 0x0040;
    public const uint SERVICE_CONTROL_PARAMCHANGE = 0x00000006;
}
