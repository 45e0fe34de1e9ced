/*
 * Declares bool-returning entry points into native SysInfoLib.dll: init, de-init, and
 * GetMACAddress, which fills a caller-supplied byte array.
 */
using System;
using System.Runtime.InteropServices;

namespace Plant
{
    public class SysInfoLib
    {
        [DllImport("SysInfoLib.dll")]
        public static extern bool SysInfoLibInit();

        [DllImport("SysInfoLib.dll")]
        public static extern bool SysInfoLibDeInit();

        [DllImport("SysInfoLib.dll")]
        public static extern bool GetMACAddress(Byte[] Macadr);

        
    }
}
