using System;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// Values for opening the client end of a named pipe with CreateFile, and the calls that move
    /// bytes through it.
    /// </summary>
    public sealed class NamedPipeNative
    {
        public const uint GenericRead = 0x80000000;
        public const uint GenericWrite = 0x40000000;
        public const uint FileShareNone = 0;
        public const uint OpenExisting = 3;

        private NamedPipeNative()
        {
        }

        /// <summary>
        /// lpNumberOfBytesWritten receives the count as four bytes.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite,
            byte[] lpNumberOfBytesWritten, uint lpOverlapped);

        [DllImport("kernel32.dll")]
        public static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead,
            byte[] lpNumberOfBytesRead, uint lpOverlapped);
    }
}
