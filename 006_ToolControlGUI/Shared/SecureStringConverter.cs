using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ToolControlGUI.Shared
{
    public static class SecureStringConverter
    {
        /// <summary>
        /// The plain text of <paramref name="value"/>; null for null. Keep the result briefly.
        /// </summary>
        public static string SecureStringToString(SecureString value)
        {
            if (value == null)
            {
                return null;
            }
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
