using System;

namespace Agilent.TMFramework.Connectivity
{
    public sealed class IoNativeMethods
    {
        /// <summary>
        /// CreateFile's failure value, and the file handle that backs a mapping by the page file.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Bytes in the length that comes before each pipe message.
        /// </summary>
        public const int IntegerSize = sizeof(int);

        private IoNativeMethods()
        {
        }
    }
}
