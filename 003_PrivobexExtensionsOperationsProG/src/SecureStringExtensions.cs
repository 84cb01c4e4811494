/*
 * Copies a SecureString's text into a plain managed string through a temporary unmanaged buffer
 * that is zeroed and freed afterward.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Privobex.Extensions.Operations.ProGet
{
    internal static class SecureStringExtensions
    {
        public static string ToUnsecureString(this SecureString s)
        {
            if (s == null)
                return null;

            // Stays zero if allocation throws, so the finally block frees only a real buffer.
            var ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(s);
                return Marshal.PtrToStringUni(ptr, s.Length);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
