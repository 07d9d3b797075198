using System.Runtime.InteropServices;
using System.Text;

namespace Deadeye.Interop;

/// <summary>
/// Another process's command line, read out of its process-environment block. Access is read-only: PROCESS_QUERY_INFORMATION and PROCESS_VM_READ.
/// </summary>
public static class ProcessInfo
{
    // NTSTATUS NtQueryInformationProcess(HANDLE, class 0 = ProcessBasicInformation, out PROCESS_BASIC_INFORMATION, ULONG, out ULONG ret).
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint h, int cls, ref ProcessBasicInformation pbi, int len, out int ret);

    // HANDLE OpenProcess(DWORD desiredAccess, BOOL inherit, DWORD pid). rights = QUERY_INFORMATION(1024)|VM_READ(16).
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    // BOOL ReadProcessMemory(HANDLE, LPCVOID addr, LPVOID buf, SIZE_T size, SIZE_T* read).
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(nint h, nint addr, byte[] buf, nint size, out nint read);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    /// <summary>
    /// Returns a process's entire command line — INCLUDING argv[0].
    /// </summary>
    /// <remarks>
    /// Reads PROCESS_BASIC_INFORMATION (NtQueryInformationProcess class 0) to find the PEB base,
    /// then follows PEB->ProcessParameters (offset 0x20) to the RTL_USER_PROCESS_PARAMETERS,
    /// whose CommandLine is an inline UNICODE_STRING at offset 0x70 (x64 layout); its .Buffer
    /// is copied across as Length bytes.
    ///
    /// Returns null rather than throwing if the process cannot be opened, the query fails,
    /// or its memory is unreadable.
    /// </remarks>
    public static string? CommandLine(int pid)
    {
        // A zero handle means the open failed, so there is nothing to close and the method returns
        // before the try.
        nint h = OpenProcess(PROC_QUERY_INFORMATION | PROC_VM_READ, false, pid);
        if (h == 0) return null;
        // The finally closes the handle on every return path below, including each early null.
        try
        {
            ProcessBasicInformation pbi = default;
            // Only STATUS_SUCCESS (0) is accepted; any other NTSTATUS value returns null.
            int status = NtQueryInformationProcess(h, 0, ref pbi, Marshal.SizeOf<ProcessBasicInformation>(), out _);
            if (status != 0) return null;

            byte[]? b8 = ReadAt(h, pbi.PebBaseAddress.ToInt64() + 0x20, 8);   // PEB.ProcessParameters
            if (b8 == null) return null;
            long paramsAddr = BitConverter.ToInt64(b8, 0);

            // The 16 bytes are Length (2), MaximumLength (2), 4 bytes of padding, then the Buffer
            // pointer at offset 8.
            byte[]? us = ReadAt(h, paramsAddr + 0x70, 16);   // RTL_USER_PROCESS_PARAMETERS.CommandLine, x64
            if (us == null) return null;
            ushort byteLen = BitConverter.ToUInt16(us, 0);
            // Length counts bytes, not characters, so a value of 40 decodes to 20 UTF-16
            // characters.
            if (byteLen == 0 || byteLen > 0x7FFF) return null;   // empty or garbage — not a real command line

            byte[]? buf = ReadAt(h, BitConverter.ToInt64(us, 8), byteLen);   // UNICODE_STRING.Buffer
            return buf == null ? null : Encoding.Unicode.GetString(buf);
        }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Returns null unless exactly n bytes came back, so callers never see a partly filled buffer.
    /// </summary>
    private static byte[]? ReadAt(nint h, long at, int n)
    {
        byte[] buf = new byte[n];
        return ReadProcessMemory(h, new nint(at), buf, new nint(n), out nint r) && r.ToInt64() == n ? buf : null;
    }

    // PROCESS_BASIC_INFORMATION (ntdll.h); only PebBaseAddress is read.
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        /// <summary>
        /// The field order and count must match the native struct, because its marshalled size is
        /// passed as the buffer length.
        /// </summary>
        public nint Reserved1, PebBaseAddress, Reserved2a, Reserved2b, UniqueProcessId, Reserved3;
    }

    // PROCESS_QUERY_INFORMATION (0x0400) | PROCESS_VM_READ (0x0010) — read-only, no PROCESS_VM_WRITE.
    private const uint PROC_QUERY_INFORMATION = 0x0400, PROC_VM_READ = 0x0010;
}
