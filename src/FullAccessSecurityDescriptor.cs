using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// SECURITY_ATTRIBUTES whose descriptor gives everyone full access, so restricted users can
    /// open the service's named objects. Built once and never freed.
    /// </summary>
    public sealed class FullAccessSecurityDescriptor
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        public static readonly IntPtr SecAttr = CreateSecurityAttributes();

        private FullAccessSecurityDescriptor()
        {
        }

        private static IntPtr CreateSecurityAttributes()
        {
            // Generic all to Everyone (WD) in the discretionary ACL.
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor("D:(A;;GA;;;WD)");
            byte[] descriptorBytes = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(descriptorBytes, 0);

            SECURITY_ATTRIBUTES attributes = new SECURITY_ATTRIBUTES();
            attributes.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            attributes.lpSecurityDescriptor = Marshal.AllocHGlobal(descriptorBytes.Length);
            Marshal.Copy(descriptorBytes, 0, attributes.lpSecurityDescriptor, descriptorBytes.Length);
            attributes.bInheritHandle = 0;

            IntPtr attributesPointer = Marshal.AllocHGlobal(attributes.nLength);
            Marshal.StructureToPtr(attributes, attributesPointer, false);
            return attributesPointer;
        }
    }
}
