using System;
using System.Runtime.InteropServices;

namespace F.Security
{
    internal static class NativeMethods
    {
        /// <summary>
        /// The RtlFillMemory routine fills a block of memory with a fixed byte value.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern void RtlFillMemory([In] IntPtr destination, uint len, byte data);

        /// <summary>
        /// The RtlZeroMemory routine fills memory with zeros, one byte at a time.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        public static extern void RtlZeroMemory(IntPtr destination, uint len); 
    }
}
