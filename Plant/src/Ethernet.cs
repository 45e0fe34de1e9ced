/*
 * Ethernet loads the network settings from the registry into public static byte arrays that other
 * code reads and may edit. The constructor reads each value and uses a built-in default when the
 * value is missing or reading it throws. It calls recparameters to write everything back when any
 * default was used or AutoCfg is nonzero. recparameters formats the arrays as zero-padded dotted
 * strings, stores them, and then persists the registry through UpdateLib.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using Microsoft.Win32;

namespace Plant
{
    public class Ethernet
    {
        //Variable recorder in the registry accessible by webserver and extended lib:
        public static byte[] MacadrBytes = new byte[6];
        public static byte[] IPadrdefaultBytes = new byte[4];
        public static byte[] IPmaskBytes = new byte[4];
        public static byte[] IPgatewayBytes = new byte[4];
        public static byte[] IPDNSBytes = new byte[4];
        public static int IPmode;
        /// <summary>
        /// Eight name characters plus a terminating zero byte.
        /// </summary>
        public static byte[] IPHostnameBytes = new byte[9];

        public Ethernet()
        {
            int i;
            IPAddress ip;
            string[] val;
            string hostname;
            bool writein=false;
            // locerreturn only records which step was running when an exception is logged.
            int locerreturn=0; 


            
            // The library is initialised before GetMACAddress uses it.
            SysInfoLib.SysInfoLibInit();

        
            locerreturn = 1;
            if (!SysInfoLib.GetMACAddress(MacadrBytes))
            {
                // If the MAC address cannot be read, all six bytes are zero.
                for (i = 0; i < 6; ++i) MacadrBytes[i] = 0;
            }

            
            try
            {
                // GetValue returns null when the key or value is missing. A value that is not a
                // string array makes the cast throw, and the catch turns that into null as well.
                val = ((string[])Registry.GetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "IPAddress", null));
            }
            catch (Exception e)
            {
                Console.WriteLine(" e = " + locerreturn.ToString() + "/" + e.ToString());
                val = null;
            }

            if (val == null)
            {
                ip = IPAddress.Parse("192.168.1.7");
                writein = true;
            }
            else
            {
                // Only the first string is used. The regex strips leading zeros from each number
                // that recparameters padded, so "001" becomes "1" and "000" becomes "0", because
                // 0* leaves the last digit for [0-9]+.
                ip = IPAddress.Parse(Regex.Replace(val[0], "0*([0-9]+)", @"${1}"));
            }

            // Only the first four bytes of GetAddressBytes are copied, which is the full IPv4
            // address.
            Buffer.BlockCopy(ip.GetAddressBytes(), 0, IPadrdefaultBytes, 0, 4);
            // locerreturn only tags which read a logged exception came from.
            locerreturn = 2;
            try
            {
                val = ((string[])Registry.GetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "SubnetMask", null));
            }
            catch (Exception e)
            {
                Console.WriteLine(" e = " + locerreturn.ToString() + "/" + e.ToString());
                val = null;
            }

            if (val == null)
            {
                ip = IPAddress.Parse("255.255.255.0");
                writein = true;
            }
            else
            {
                ip = IPAddress.Parse(Regex.Replace(val[0], "0*([0-9]+)", @"${1}"));
            }

            Buffer.BlockCopy(ip.GetAddressBytes(), 0, IPmaskBytes, 0, 4);
            locerreturn = 3;
            try
            {
                val = ((string[])Registry.GetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "DefaultGateway", null));
            }
            catch (Exception e)
            {
                Console.WriteLine(" e = " + locerreturn.ToString() + "/" + e.ToString());
                val = null;
            }

            if (val == null)
            {
                ip = IPAddress.Parse("192.168.1.1");
                writein = true;
            }
            else
            {
                ip = IPAddress.Parse(Regex.Replace(val[0], "0*([0-9]+)", @"${1}"));
            }

            Buffer.BlockCopy(ip.GetAddressBytes(), 0, IPgatewayBytes, 0, 4);
            locerreturn = 4;
            try
            {
                val = ((string[])Registry.GetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "DNS", null));
            }
            catch (Exception e)
            {
                Console.WriteLine(" e = " + locerreturn.ToString() + "/" + e.ToString());
                val = null;
            }

            if (val == null)
            {
                ip = IPAddress.Parse("192.168.1.1");
                writein = true;
            }
            else
            {
                ip = IPAddress.Parse(Regex.Replace(val[0], "0*([0-9]+)", @"${1}"));
            }

            Buffer.BlockCopy(ip.GetAddressBytes(), 0, IPDNSBytes, 0, 4);
            
            locerreturn = 5;

            // Missing value or key gives 0xFF. Anything above 1 is forced to 1 and written back, so
            // IPmode ends as 0 or 1.
            IPmode = (int)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "EnableDHCP", 0xFF) ?? 0xFF);
            
            // Forcing the value marks the settings as changed, so the corrected value is written
            // back.
            if (IPmode > 1) 
            { 
                IPmode = 1;
                writein = true;
            }
            

            locerreturn = 6;

            hostname = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Ident", "Name", null);
            if (hostname == null)
            {
                // Only the first eight characters of the default name are copied.
                Encoding.ASCII.GetBytes("Calnetia_1", 0, 8, IPHostnameBytes, 0);
                writein = true;
            }
            else
            {
                // Longer names are cut to eight ASCII characters. A shorter name such as "node"
                // fills bytes 0 to 3 and leaves bytes 4 to 7 as they were, which is zero after
                // allocation.
                if (hostname.Length >= 8)
                    Encoding.ASCII.GetBytes(hostname, 0, 8, IPHostnameBytes, 0);
                else
                    Encoding.ASCII.GetBytes(hostname, 0, hostname.Length, IPHostnameBytes, 0);
                IPHostnameBytes[8] = 0;
            }

            locerreturn = 7;

            // A missing AutoCfg reads as 0xFF and forces a rewrite. recparameters stores 0, so
            // later starts skip the rewrite unless another value is missing.
            if ((int)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "AutoCfg", 0xFF) ?? 0xFF) != 0)
            {
                writein = true;
            }

            if (writein) recparameters();


        }

        /// <summary>
        /// Writes the current static arrays to the registry. Callers change the arrays first, and
        /// this method persists them.
        /// </summary>
        public static void recparameters()
        {
            // Multi-string values are written as two strings: the address and a single space.
            // Each value gets its own copy of valchg: Mono's registry keeps the array it is given.
            string[] valchg = new string[2];
            int locerreturn = 0;
            valchg[1] = " ";

            try
            {

                locerreturn = 10;

                // The "000" format pads each octet to three digits, so 7 becomes "007". The
                // constructor's regex undoes this padding.
                valchg[0] = Ethernet.IPadrdefaultBytes[0].ToString("000") + "." + Ethernet.IPadrdefaultBytes[1].ToString("000") + "." + Ethernet.IPadrdefaultBytes[2].ToString("000") + "." + Ethernet.IPadrdefaultBytes[3].ToString("000");
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "IPAddress", (string[])valchg.Clone(), RegistryValueKind.MultiString);

                locerreturn = 11;

                valchg[0] = Ethernet.IPmaskBytes[0].ToString("000") + "." + Ethernet.IPmaskBytes[1].ToString("000") + "." + Ethernet.IPmaskBytes[2].ToString("000") + "." + Ethernet.IPmaskBytes[3].ToString("000");
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "SubnetMask", (string[])valchg.Clone(), RegistryValueKind.MultiString);

                locerreturn = 12;

                valchg[0] = Ethernet.IPgatewayBytes[0].ToString("000") + "." + Ethernet.IPgatewayBytes[1].ToString("000") + "." + Ethernet.IPgatewayBytes[2].ToString("000") + "." + Ethernet.IPgatewayBytes[3].ToString("000");
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "DefaultGateway", (string[])valchg.Clone(), RegistryValueKind.MultiString);

                locerreturn = 13;

                valchg[0] = Ethernet.IPDNSBytes[0].ToString("000") + "." + Ethernet.IPDNSBytes[1].ToString("000") + "." + Ethernet.IPDNSBytes[2].ToString("000") + "." + Ethernet.IPDNSBytes[3].ToString("000");
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "DNS", (string[])valchg.Clone(), RegistryValueKind.MultiString);

                locerreturn = 14;

                // IPmode is written as a DWord, which is the form the constructor reads back as an
                // int.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "EnableDHCP", Ethernet.IPmode, RegistryValueKind.DWord);

                locerreturn = 15;

                // All eight bytes are decoded, so a four-character name gives an eight-character
                // string ending in four NUL characters.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Ident", "Name", Encoding.UTF8.GetString(Ethernet.IPHostnameBytes, 0, 8), RegistryValueKind.String);

                locerreturn = 16;

                // Clearing AutoCfg stops the constructor from forcing another rewrite.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", "AutoCfg", 0, RegistryValueKind.DWord);

                locerreturn = 17;


                // The registry is saved only after every SetValue call has succeeded.
                UpdateLib.UDLSaveRegistry();

            }

            catch (Exception e)
            {//try to caputre the exception.
                // An exception stops the remaining writes and the save. locerreturn shows the last
                // step that was started.
                Console.WriteLine("e = " + locerreturn.ToString() + "/" + e.ToString());
            }

        }
    }//class Ethernet

}//namespace PXA
