/*
 * Declares the kernel32 calls through which the service shares named objects with other processes.
 * An event handle from CreateEvent or OpenEvent is driven with SetEvent and ResetEvent, tested
 * with WaitForSingleObject and released with CloseHandle. A handle from CreateFileMapping goes to
 * MapViewOfFile, whose view address is later passed to UnmapViewOfFile. Names are marshalled as
 * ANSI, and each attributes pointer can carry FullAccessSecurityDescriptor.SecAttr.
 */
using System;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// kernel32 calls for the named events, mutex, file mapping and pipe handles the service
    /// owns. Handles and the view address are ints, as a 32-bit process holds them.
    /// </summary>
    public sealed class GlobalObjectsNative
    {
        /// <summary>
        /// Only the static imports are used, so no instance is made.
        /// </summary>
        private GlobalObjectsNative()
        {
        }

        /// <summary>
        /// Returns 0 on failure; a nonzero bManualReset keeps the event signalled until ResetEvent
        /// is called.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int CreateEvent(IntPtr lpEventAttributes, int bManualReset, int bInitialState, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int OpenEvent(int dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll")]
        public static extern bool SetEvent(int hEvent);

        [DllImport("kernel32.dll")]
        public static extern bool ResetEvent(int hEvent);

        /// <summary>
        /// Returns 0 when the object is signalled; a timeout of 0 only polls, as ServiceRun.IsSet
        /// does.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int WaitForSingleObject(int hHandle, int dwMilliseconds);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(int hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int CreateMutex(IntPtr lpMutexAttributes, int bInitialOwner, string lpName);

        /// <summary>
        /// The size is split into high and low 32-bit halves; INVALID_HANDLE_VALUE as hFile backs
        /// the mapping with the page file.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, int flProtect,
            int dwMaximumSizeHigh, int dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll")]
        public static extern int MapViewOfFile(int hFileMappingObject, int dwDesiredAccess,
            int dwFileOffsetHigh, int dwFileOffsetLow, int dwNumberOfBytesToMap);

        [DllImport("kernel32.dll")]
        public static extern bool UnmapViewOfFile(int lpBaseAddress);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        [DllImport("kernel32.dll")]
        public static extern void SetLastError(int dwErrCode);
    }
}
