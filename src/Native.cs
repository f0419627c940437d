/*
 * Declares the Win32 entry points and constants that the kill switch calls for the service control
 * manager, named pipes, raw file handles, policy refresh and the DNS cache. The only logic is
 * ServicePid, which opens the control manager and then the named service, queries its status and
 * closes both handles in reverse order. Nrpt and SafeFile call these declarations directly and
 * check results themselves.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SolsaRo.KillSwitch;

internal static class Native
{
    public const uint MOVEFILE_REPLACE_EXISTING = 0x00000001;
    public const uint MOVEFILE_WRITE_THROUGH = 0x00000008;
    /// <summary>
    /// SafeFile combines this with FILE_ATTRIBUTE_NORMAL in CreateFileW's flags, so a reparse point
    /// at the last path component is opened itself instead of followed.
    /// </summary>
    public const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    /// <summary>
    /// Tested against the attribute word at offset 0 of the GetFileInformationByHandle buffer,
    /// where either bit makes SafeFile refuse the handle.
    /// </summary>
    public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
    public const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
    public const uint FILE_SHARE_READ = 1;
    public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, FILE_READ_ATTRIBUTES = 0x00000080;
    public const uint CREATE_NEW = 1, OPEN_EXISTING = 3;

    /// <summary>
    /// Sequential layout marshals the seven uints in declaration order, so their order and widths
    /// must match the native struct.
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

    /// <summary>
    /// SERVICE_STATUS followed by the process id and the service flags, as QueryServiceStatusEx
    /// fills it for SC_STATUS_PROCESS_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_STATUS_PROCESS
    {
        /// <summary>
        /// Embedded first, so the process id and flags follow the same seven fields that
        /// ControlService fills.
        /// </summary>
        public SERVICE_STATUS status;
        public uint dwProcessId;
        public uint dwServiceFlags;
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

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, out SERVICE_STATUS_PROCESS status,
        int size, out int needed);

    /// <summary>
    /// The process id of the service while the SCM reports it running, else 0. A client trusts a
    /// pipe only when this process serves it.
    /// </summary>
    public static uint ServicePid(string serviceName)
    {
        // Connect access is enough for OpenServiceW. A failure returns 0, the same as a stopped
        // service.
        IntPtr scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) return 0;
        try
        {
            IntPtr svc = OpenServiceW(scm, serviceName, SERVICE_QUERY_STATUS);
            if (svc == IntPtr.Zero) return 0;
            try
            {
                SERVICE_STATUS_PROCESS st;
                int needed;
                // The size passed is 9 uints, 36 bytes, exactly what SC_STATUS_PROCESS_INFO fills.
                // The needed count is not read.
                if (!QueryServiceStatusEx(svc, SC_STATUS_PROCESS_INFO, out st, Marshal.SizeOf(typeof(SERVICE_STATUS_PROCESS)), out needed)) return 0;
                // Any state other than running yields 0, even if the SCM already reports a process
                // id.
                return st.status.dwCurrentState == SERVICE_RUNNING ? st.dwProcessId : 0;
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    // --- Named pipes ---------------------------------------------------------

    /// <summary>
    /// Win32 layout; the descriptor pointer must stay pinned until CreateNamedPipeW returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public int bInheritHandle;
    }

    public const uint PIPE_ACCESS_DUPLEX = 0x00000003;
    public const uint FILE_FLAG_OVERLAPPED = 0x40000000;
    public const uint FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
    /// <summary>
    /// PIPE_TYPE_BYTE and PIPE_READMODE_BYTE are 0, so this alone gives a byte-mode pipe.
    /// </summary>
    public const uint PIPE_REJECT_REMOTE_CLIENTS = 0x00000008;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafePipeHandle CreateNamedPipeW(string name, uint openMode, uint pipeMode, uint maxInstances,
        uint outBufferSize, uint inBufferSize, uint defaultTimeout, ref SECURITY_ATTRIBUTES security);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// The array receives BY_HANDLE_FILE_INFORMATION unparsed. SafeFile passes 52 bytes and reads
    /// attributes at offset 0 and the link count at offset 40.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetFileInformationByHandle(SafeFileHandle handle, byte[] info);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool MoveFileExW(string src, string dst, uint flags);

    /// <summary>
    /// Nrpt calls this with machine set only when the Group Policy key exists.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool RefreshPolicyEx(bool machine, uint flags);

    /// <summary>
    /// No SetLastError here. Nrpt ignores the result and wraps the call in try/catch.
    /// </summary>
    [DllImport("dnsapi.dll")]
    public static extern bool DnsFlushResolverCache();

    public const uint SC_MANAGER_CONNECT = 0x0001;
    /// <summary>
    /// Nrpt opens Dnscache with this right because ControlService needs it to send
    /// SERVICE_CONTROL_PARAMCHANGE.
    /// </summary>
    public const uint SERVICE_PAUSE_CONTINUE = 0x0040;
    public const uint SERVICE_CONTROL_PARAMCHANGE = 0x00000006;
    public const uint SERVICE_QUERY_STATUS = 0x0004;
    /// <summary>
    /// Passed as QueryServiceStatusEx's infoLevel, so the output matches SERVICE_STATUS_PROCESS.
    /// </summary>
    public const int SC_STATUS_PROCESS_INFO = 0;
    public const uint SERVICE_RUNNING = 0x00000004;
}
