/*
 * Declares, for P/Invoke, the Win32 structs and kernel32 functions needed to start a child process
 * suspended under a pseudo console inside a job object. Struct fields use sequential layout so
 * they match the native definitions, including pointer-sized fields whose size follows the process
 * bitness. Functions marked SetLastError report failure details through Marshal.GetLastWin32Error.
 * The pseudo console calls return an HRESULT instead, with zero meaning success.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Skunkworks.System
{
    /// <summary>
    /// The kernel32 calls and structs that ShellProcess uses for a pseudo console, a job and a
    /// suspended child, declared as Windows defines them.
    /// </summary>
    internal static class ConPtyNative
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Windows expects this to hold the struct's own size, usually taken from
            /// Marshal.SizeOf.
            /// </summary>
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            /// <summary>
            /// A bool field marshals as a four-byte Win32 BOOL by default, which matches the native
            /// field.
            /// </summary>
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct COORD
        {
            /// <summary>
            /// For the pseudo console, X is the width in columns and Y the height in rows.
            /// </summary>
            public short X;
            public short Y;
            public COORD(short x, short y) { X = x; Y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct STARTUPINFO
        {
            /// <summary>
            /// With extended startup info, cb must hold the size of STARTUPINFOEX, not the size of
            /// this inner struct.
            /// </summary>
            public int cb;
            public IntPtr lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct STARTUPINFOEX
        {
            public STARTUPINFO StartupInfo;
            /// <summary>
            /// Points to an unmanaged buffer that InitializeProcThreadAttributeList sets up and
            /// UpdateProcThreadAttribute fills.
            /// </summary>
            public IntPtr lpAttributeList;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public uint dwProcessId, dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct JOBOBJECT_BASIC_LIMIT_INFORMATION
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct IO_COUNTERS
        {
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
            public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
        }

        /// <summary>JOBOBJECT_EXTENDED_LIMIT_INFORMATION.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct JOB_EXTENDED_LIMIT
        {
            public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
            public IO_COUNTERS IoInfo;
            /// <summary>
            /// UIntPtr matches SIZE_T, so the size passed to SetInformationJobObject should come
            /// from Marshal.SizeOf rather than a fixed number.
            /// </summary>
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CreatePipe(out IntPtr hReadPipe, out IntPtr hWritePipe, ref SECURITY_ATTRIBUTES lpPipeAttributes, uint nSize);

        [DllImport("kernel32.dll")]
        internal static extern int CreatePseudoConsole(COORD size, IntPtr hInput, IntPtr hOutput, uint dwFlags, out IntPtr phPC);

        [DllImport("kernel32.dll")]
        internal static extern int ResizePseudoConsole(IntPtr hPC, COORD size);

        [DllImport("kernel32.dll")]
        internal static extern void ClosePseudoConsole(IntPtr hPC);

        /// <summary>
        /// Usually called twice: first with a zero list, which fails but writes the needed size to
        /// lpSize, then again with a buffer of that size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);

        /// <summary>
        /// For the pseudo console attribute, lpValue carries the console handle itself rather than
        /// a pointer to it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr attribute, IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);

        [DllImport("kernel32.dll")]
        internal static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr CreateJobObjectW(IntPtr lpJobAttributes, IntPtr lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetInformationJobObject(IntPtr hJob, int JobObjectInfoClass, ref JOB_EXTENDED_LIMIT lpJobObjectInfo, uint cbJobObjectInfoLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AssignProcessToJobObject(IntPtr hJob, IntPtr hProcess);

        /// <summary>
        /// A StringBuilder is used because CreateProcessW may write into the command-line buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CreateProcessW(string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFOEX lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Returns the previous suspend count, or uint.MaxValue on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint ResumeThread(IntPtr hThread);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// A process that is still running reports STILL_ACTIVE as its exit code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Returns a pseudo-handle that only means the calling thread; DuplicateHandle turns it
        /// into a real handle that another thread can pass to CancelSynchronousIo.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DuplicateHandle(IntPtr hSourceProcessHandle, IntPtr hSourceHandle, IntPtr hTargetProcessHandle, out IntPtr lpTargetHandle,
            uint dwDesiredAccess, bool bInheritHandle, uint dwOptions);

        /// <summary>
        /// Cancels a blocking synchronous call, such as a pipe read, that the given thread is
        /// waiting in.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CancelSynchronousIo(IntPtr hThread);

        /// <summary>
        /// With a zero buffer this only reports how many bytes are waiting in the pipe, without
        /// consuming them, so a reader can check before making a blocking read.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool PeekNamedPipe(SafeHandle hNamedPipe, IntPtr lpBuffer, uint nBufferSize, IntPtr lpBytesRead, out uint lpTotalBytesAvail, IntPtr lpBytesLeftThisMessage);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);
    }
}
