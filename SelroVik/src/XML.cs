/*
 * Loads a configuration XML file into the shared XDocConf document, reads its ETHERNET and
 * SYSTEMPASSWORDS sections and pushes any differing values into the Ethernet settings and the
 * stored system passwords. ModuloConfOpen must run first because it sets the enabled flag that
 * every Get, Save and Apply method checks. Each Apply method compares and copies values, commits
 * once if anything changed, and, unless the section is LOCKED, writes LOCK="DONE" back to the file
 * so later calls skip it. The instance methods load, save and search a separate document, XDoc,
 * where getXElement follows a nested XML template down the tree and replaceXElement swaps the
 * element it finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using FenvoVik;
using System.Text.RegularExpressions;
using System.Net;
using Plant;
using SelroVik;

namespace SelroVik
{
    public partial class XML
    {
        /// <summary>
        /// Compile-time constant, so callers in other assemblies embed this text when they are
        /// built.
        /// </summary>
        public const string xmlversion = "01.0a";

        /// <summary>
        /// Returns true when the file was loaded or is simply absent, and false only when reading
        /// or parsing throws; callers use ModuloConfIsenabled to tell a loaded file from a missing
        /// one.
        /// </summary>
        public static bool ModuloConfOpen()
        {
            try
            {
                if (File.Exists(pathConfXmlFile))
                {
                    using (XmlReader xr = XmlReader.Create(pathConfXmlFile))
                    {
                        // The old content is removed before parsing, so a malformed file leaves
                        // XDocConf empty and the enabled flag false rather than keeping stale
                        // settings.
                        XDocConf.RemoveNodes();
                        XDocConf.Add(XDocument.Load(xr).Root);
                        XDocConfisenabled = true;
                        xr.Close();
                    }
                }
                else
                {
                    XDocConfisenabled = false;
                }
                return true;
            }
            catch (Exception e)
            {
                e = e;
                XDocConfisenabled = false;
                return false;
            }
        }
        public static bool ModuloConfIsenabled()
        {
            return XDocConfisenabled;
        }
        /// <summary>
        /// Returns false without writing when no file was loaded, so saving never creates a
        /// configuration file that ModuloConfOpen did not find.
        /// </summary>
        public static bool ModuloConfSave()
        {
            if (false == ModuloConfIsenabled()) return false;
            try
            {
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.CloseOutput = true;
                using (XmlWriter w = XmlWriter.Create(pathConfXmlFile,settings)) 
                {
                    XDocConf.Save(w);
                    w.Flush();
                    w.Close();
                }
            }
            catch (Exception e)
            {
                e = e;
                return false;
            }
            return true;
        }

        /// <summary>
        /// All ref outputs are overwritten on success, and a missing attribute becomes null, which
        /// the Apply method reads as "keep the current setting"; returns false only when no file is
        /// loaded or it has no ETHERNET element under the root.
        /// </summary>
        public static bool ModuloConfGetEthernetparams(ref Boolean locked,
                    ref Boolean done,
                    ref string IPMode,
                    ref string IPstr,
                    ref string IPmaskstr,
                    ref string Gatewaystr,
                    ref string DNSstr,
                    ref string Hostnamestr)
        {
            if (false==ModuloConfIsenabled()) return false;
            XElement xetherneteltconf = XDocConf.Root.Element("ETHERNET");
            if (xetherneteltconf == null) return false;
            // LOCK holds one of three states: LOCKED sets locked, DONE sets done, and any other
            // value or no attribute leaves both false, so the two flags are never true together.
            if (xetherneteltconf.Attribute("LOCK") != null && xetherneteltconf.Attribute("LOCK").Value == "LOCKED") locked = true; else locked = false;
            if (xetherneteltconf.Attribute("LOCK") != null && xetherneteltconf.Attribute("LOCK").Value == "DONE") done = true; else done = false;
            if (xetherneteltconf.Attribute("IPMODE") != null) IPMode = xetherneteltconf.Attribute("IPMODE").Value; else IPMode = null;
            if (xetherneteltconf.Attribute("IP") != null) IPstr = xetherneteltconf.Attribute("IP").Value; else IPstr= null;
            if (xetherneteltconf.Attribute("IPMASK") != null) IPmaskstr = xetherneteltconf.Attribute("IPMASK").Value; else IPmaskstr = null;
            if (xetherneteltconf.Attribute("GATEWAY") != null) Gatewaystr = xetherneteltconf.Attribute("GATEWAY").Value; else Gatewaystr = null;
            if (xetherneteltconf.Attribute("DNS") != null) DNSstr = xetherneteltconf.Attribute("DNS").Value; else DNSstr = null;
            if (xetherneteltconf.Attribute("HOSTNAME") != null) Hostnamestr = xetherneteltconf.Attribute("HOSTNAME").Value; else Hostnamestr = null;
            return true;
        }

        /// <summary>
        /// Marks the ETHERNET section as applied and persists it, so the next Apply call stops at
        /// its done check; fails when the section is missing or the save fails.
        /// </summary>
        private static bool ModuloConfSetDoneEthernetparams()
        {
            XElement xetherneteltconf = XDocConf.Root.Element("ETHERNET");
            if (xetherneteltconf == null) return false;
            xetherneteltconf.SetAttributeValue("LOCK", "DONE");
            return ModuloConfSave();
        }


        /// <summary>
        /// Returns true only when at least one Ethernet value differed and was written; false when
        /// the file is disabled, the section is missing or DONE, or nothing changed.
        /// </summary>
        public static bool ModuloConfEthernetparamsApply()
        {
            // Scratch buffer reused by every field below; each address block overwrites bytes 0..3
            // and the hostname block bytes 0..8 before reading them.
            byte[] bcpy = new byte[100];
            bool locked = false ;
            bool done = false ; 
            string IPModestr = "";
            string IPstr = "";
            string IPmaskstr = "";
            string Gatewaystr = "";
            string DNSstr = "";
            string Hostnamestr = "";
            string[] strcmpcomp = new string[2];
            bool res = false;

            if (ModuloConfGetEthernetparams(ref locked,
                    ref done,
                    ref IPModestr,
                    ref IPstr,
                    ref IPmaskstr,
                    ref Gatewaystr,
                    ref DNSstr,
                    ref Hostnamestr))
            {
                res = false;
                // A DONE section is skipped entirely, including the lock state, so the panel lock
                // keeps whatever value it already has.
                if (done) return false;
                if (Ihm.is_ihmpgm_ethernet_locked() != locked)
                {
                    Ihm.set_ihmpgm_ethernet_lock(locked);
                    res = true;
                }
                if (IPModestr!=null)
                {
                    // Only the exact text DHCP selects mode 1; any other IPMODE value, including
                    // an empty one, selects mode 0.
                    if (IPModestr=="DHCP")
                    {
                        if (Ethernet.IPmode == 0)
                        {
                            Ethernet.IPmode = 1;
                            res = true;
                        }
                    }else
                    {
                        if (Ethernet.IPmode != 0)
                        {
                            Ethernet.IPmode = 0;
                            res = true;
                        }
                    }
                }
                if (IPstr != null)
                {
                    Buffer.BlockCopy(
                                    IPAddress.Parse(Regex.Replace(IPstr, @"0*([0-9]+)", "${1}")).GetAddressBytes(),
                                    0, bcpy, 0, 4);
                    strcmpcomp[0] = Ethernet.IPadrdefaultBytes[0].ToString("000") + "." +
                                Ethernet.IPadrdefaultBytes[1].ToString("000") + "." +
                                Ethernet.IPadrdefaultBytes[2].ToString("000") + "." +
                                Ethernet.IPadrdefaultBytes[3].ToString("000");
                    strcmpcomp[1] = bcpy[0].ToString("000") + "." +
                                bcpy[1].ToString("000") + "." +
                                bcpy[2].ToString("000") + "." +
                                bcpy[3].ToString("000");
                    if  ( strcmpcomp[0] != strcmpcomp[1])
                    {
                        // Bytes are copied into the existing Ethernet array rather than replacing
                        // it, so any other holder of that array reference sees the new value.
                        for (int i = 0; i < 4; i++) Ethernet.IPadrdefaultBytes[i] = bcpy[i];
                        res = true;
                    }
                }
                if (IPmaskstr != null)
                {
                    Buffer.BlockCopy(
                                    IPAddress.Parse(Regex.Replace(IPmaskstr, @"0*([0-9]+)", "${1}")).GetAddressBytes(),
                                    0, bcpy, 0, 4);
                    strcmpcomp[0] = Ethernet.IPmaskBytes[0].ToString("000") + "." +
                                Ethernet.IPmaskBytes[1].ToString("000") + "." +
                                Ethernet.IPmaskBytes[2].ToString("000") + "." +
                                Ethernet.IPmaskBytes[3].ToString("000");
                    strcmpcomp[1] = bcpy[0].ToString("000") + "." +
                                bcpy[1].ToString("000") + "." +
                                bcpy[2].ToString("000") + "." +
                                bcpy[3].ToString("000");
                    if  ( strcmpcomp[0] != strcmpcomp[1])
                    {
                        for (int i = 0; i < 4; i++) Ethernet.IPmaskBytes[i] = bcpy[i];
                        res = true;
                    }
                }
                if (Gatewaystr != null)
                {
                    Buffer.BlockCopy(
                                    IPAddress.Parse(Regex.Replace(Gatewaystr, @"0*([0-9]+)", "${1}")).GetAddressBytes(),
                                    0, bcpy, 0, 4);
                    strcmpcomp[0] = Ethernet.IPgatewayBytes[0].ToString("000") + "." +
                                Ethernet.IPgatewayBytes[1].ToString("000") + "." +
                                Ethernet.IPgatewayBytes[2].ToString("000") + "." +
                                Ethernet.IPgatewayBytes[3].ToString("000");
                    strcmpcomp[1] = bcpy[0].ToString("000") + "." +
                                bcpy[1].ToString("000") + "." +
                                bcpy[2].ToString("000") + "." +
                                bcpy[3].ToString("000");
                    if  ( strcmpcomp[0] != strcmpcomp[1])
                    {
                        for (int i = 0; i < 4; i++) Ethernet.IPgatewayBytes[i] = bcpy[i];
                        res = true;
                    }
                }
                if (DNSstr != null)
                {
                    Buffer.BlockCopy(
                                    IPAddress.Parse(Regex.Replace(DNSstr, @"0*([0-9]+)", "${1}")).GetAddressBytes(),
                                    0, bcpy, 0, 4);
                    strcmpcomp[0] = Ethernet.IPDNSBytes[0].ToString("000") + "." +
                                Ethernet.IPDNSBytes[1].ToString("000") + "." +
                                Ethernet.IPDNSBytes[2].ToString("000") + "." +
                                Ethernet.IPDNSBytes[3].ToString("000");
                    strcmpcomp[1] = bcpy[0].ToString("000") + "." +
                                bcpy[1].ToString("000") + "." +
                                bcpy[2].ToString("000") + "." +
                                bcpy[3].ToString("000");
                    if  ( strcmpcomp[0] != strcmpcomp[1])
                    {
                        for (int i = 0; i < 4; i++) Ethernet.IPDNSBytes[i] = bcpy[i];
                        res = true;
                    }
                }
                if (Hostnamestr != null)
                {
                    for (int i = 0; i < 8; i++) bcpy[i] = 0;
                    if (Hostnamestr.Length>=8)Encoding.ASCII.GetBytes(Hostnamestr, 0,8, bcpy, 0);
                    else Encoding.ASCII.GetBytes(Hostnamestr, 0, Hostnamestr.Length, bcpy, 0);
                    // Byte 8 is a zero terminator, so the stored name is always 9 bytes with at
                    // most 8 characters.
                    bcpy[8] = 0;
                    string strcmpOrg, strcmpnew;

                    // Both 8-byte buffers are decoded with their padding zeros, so "HMI" and
                    // "HMIX" compare as different even though one is a prefix.
                    strcmpOrg = Encoding.UTF8.GetString(Ethernet.IPHostnameBytes,0,8);
                    strcmpnew = Encoding.UTF8.GetString(bcpy, 0, 8);
                    if (strcmpOrg!= strcmpnew)
                    {
                        // Copies the terminator too, so Ethernet.IPHostnameBytes must hold at
                        // least 9 bytes.
                        for (int i = 0; i < 9; i++) Ethernet.IPHostnameBytes[i] = bcpy[i];
                        res = true;
                    }
                }
                // recparameters runs once after all fields are compared, and only when at least
                // one field changed.
                if (res)Ethernet.recparameters();
                // A LOCKED section never gets DONE, so its values are compared and reapplied on
                // every call; an unlocked section is marked DONE even when nothing changed, and a
                // failed save is ignored.
                if (!locked)
                {
                    ModuloConfSetDoneEthernetparams();
                }
            }
            return res;
        }

        /// <summary>
        /// Same contract as the Ethernet getter: a missing LEVEL attribute becomes null, which
        /// means "leave that password alone"; an empty attribute is kept as an empty string.
        /// </summary>
        public static bool ModuloConfGetSystemPwds(
                    ref Boolean locked,
                    ref Boolean done,
                    ref string pwd1,
                    ref string pwd2,
                    ref string pwd3)
        {
            if (false == ModuloConfIsenabled()) return false;
            XElement xpwdeltconf = XDocConf.Root.Element("SYSTEMPASSWORDS");
            if (xpwdeltconf == null) return false;
            if (xpwdeltconf.Attribute("LOCK") != null && xpwdeltconf.Attribute("LOCK").Value == "LOCKED") locked = true; else locked = false;
            if (xpwdeltconf.Attribute("LOCK") != null && xpwdeltconf.Attribute("LOCK").Value == "DONE") done = true; else done = false;
            if (xpwdeltconf.Attribute("LEVEL1") != null) pwd1 = xpwdeltconf.Attribute("LEVEL1").Value; else pwd1 = null;
            if (xpwdeltconf.Attribute("LEVEL2") != null) pwd2 = xpwdeltconf.Attribute("LEVEL2").Value; else pwd2 = null;
            if (xpwdeltconf.Attribute("LEVEL3") != null) pwd3 = xpwdeltconf.Attribute("LEVEL3").Value; else pwd3 = null;
            return true;
        }

        private static bool ModuloConfSetDoneSystemPwds()
        {
            XElement xpwdeltconf = XDocConf.Root.Element("SYSTEMPASSWORDS");
            if (xpwdeltconf == null) return false;
            xpwdeltconf.SetAttributeValue("LOCK", "DONE");
            return ModuloConfSave();
        }

        /// <summary>
        /// Returns true when any password was cleared or set and the settings were written to file;
        /// a password whose text cannot be packed is skipped without affecting the others.
        /// </summary>
        public static bool ModuloConfSystemPwdsApply()
        {
            bool locked = false;
            bool done = false;
            string pwd1str = "";
            string pwd2str = "";
            string pwd3str = "";
            bool res=false;
            int i;
            byte[] barr= new byte[4];

            if(ModuloConfGetSystemPwds(
                    ref locked,
                    ref done,
                    ref pwd1str,
                    ref pwd2str,
                    ref pwd3str))
            {
                // Unlike the Ethernet path, the lock flag is applied before the done check, so it
                // follows the file even after the passwords were marked DONE.
                MenuPages.is_ihmpgm_pwds_locked = locked;
                if (done) return false;
                if (pwd1str != null)
                {
                    // barr is cleared for each password so a shorter one does not inherit trailing
                    // bytes from the previous one.
                    for (i = 0; i < 4; i++) barr[i] = 0;
                    // Clearing to 0 sets res too, so the clear reaches the file.
                    if (pwd1str == "") { Program.Config.eeprom.uce.password[1] = 0; res = true; }
                    else
                    {
                        try
                        {
                            // Up to four UTF-8 bytes are packed into one UInt32 with spaces turned
                            // into zero bytes, e.g. "ab" gives 61 62 00 00, which is 0x00006261 on
                            // a little-endian machine.
                            byte[] myBuffer = Encoding.UTF8.GetBytes(pwd1str);
                            // Text longer than four bytes runs past barr and throws inside the
                            // loop; the catch leaves this password and res unchanged.
                            for (i = 0; i < myBuffer.Length; i++)
                            {
                                if (myBuffer[i] == ' ') myBuffer[i] = 0;
                                barr[i] = myBuffer[i];
                            }
                            Program.Config.eeprom.uce.password[1] = BitConverter.ToUInt32(barr, 0);
                            res = true;
                        }
                        catch (Exception e)
                        {
                            e = e;
                        }
                    }
                }
                if (pwd2str != null)
                {
                    for (i = 0; i < 4; i++) barr[i] = 0;
                    if (pwd2str == "") { Program.Config.eeprom.uce.password[2] = 0; res = true; }
                    else
                    {
                        try
                        {
                            byte[] myBuffer = Encoding.UTF8.GetBytes(pwd2str);
                            for (i = 0; i < myBuffer.Length; i++)
                            {
                                if (myBuffer[i] == ' ') myBuffer[i] = 0;
                                barr[i] = myBuffer[i];
                            }

                            Program.Config.eeprom.uce.password[2] = BitConverter.ToUInt32(barr, 0);
                            res = true;
                        }
                        catch (Exception e)
                        {
                            e = e;
                        }
                    }
                }
                if (pwd3str != null)
                {
                    for (i = 0; i < 4; i++) barr[i] = 0;
                    if (pwd3str == "") { Program.Config.eeprom.uce.password[3] = 0; res = true; }
                    else
                    {
                        try
                        {
                            byte[] myBuffer = Encoding.UTF8.GetBytes(pwd3str);
                            for (i = 0; i < myBuffer.Length; i++)
                            {
                                if (myBuffer[i] == ' ') myBuffer[i] = 0;
                                barr[i] = myBuffer[i];
                            }
                            Program.Config.eeprom.uce.password[3] = BitConverter.ToUInt32(barr, 0);
                            res = true;
                        }
                        catch (Exception e)
                        {
                            e = e;
                        }
                    }
                }
                // All password changes are persisted in one write, and only when at least one
                // changed.
                if (res) Program.Config.eeprom.writetofile();

                // Same rule as the Ethernet path: LOCKED sections are reapplied on every call, and
                // other sections are marked DONE once processed.
                if (!locked)
                {
                    ModuloConfSetDoneSystemPwds();
                }
            }
            return res;
        }


        /// <summary>
        /// Empties strbuilder by removing its whole current length; any exception is only printed
        /// to the console.
        /// </summary>
        public void strbuilderinit()
        {
            try
            {
                strbuilder.Remove(0, strbuilder.ToString().Length);
            }
            catch (System.Exception e)
            {
                System.Console.Write(e.ToString());
            }
        }

        /// <summary>
        /// The file is parsed before XDoc is cleared, so a missing or malformed file leaves the
        /// current document untouched; errors are swallowed.
        /// </summary>
        public void openFromFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    using (XmlReader xr = XmlReader.Create(path))
                    {
                        var root = XDocument.Load(xr).Root;
                        XDoc.RemoveNodes();
                        XDoc.Add(root);
                        xr.Close();
                    }
                }
            }
            catch (Exception e)
            {
                 e = e;
            }
        }
        /// <summary>
        /// Writes XDoc as indented XML, replacing any existing file, and returns false if creating
        /// or writing the file throws.
        /// </summary>
        public bool saveToFile(string path)
        {
            try
            {
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.CloseOutput = true;

                using (XmlWriter w = XmlWriter.Create(path, settings)) 

                    {
                    XDoc.Save(w);
                    w.Flush();
                    w.Close();
                }
            }
            catch (Exception e)
            {
                 e = e;
                 return false;
            }
            return true;
        }
        /// <summary>
        /// Writes the text of XDoc.ToString(), which omits the XML declaration, and overwrites any
        /// existing file; failures are swallowed and not reported.
        /// </summary>
        public void EncodedURIsaveToFile(string path)
        {
            try
            {
                    using (TextWriter wstream = new StreamWriter(path, false))
                    {
                        wstream.Write(XDoc.ToString());
                        wstream.Flush();
                        wstream.Close();
                    }
            }
            catch (Exception e)
            {
                 e = e;
            }
        }
        /// <summary>
        /// targeteltstr is a nested XML template whose root stands for XDoc.Root; each template
        /// level is matched to the first descendant, at any depth, of the previous match with the
        /// same name. For example "&lt;M&gt;&lt;ETHERNET&gt;&lt;IP/&gt;&lt;/ETHERNET&gt;&lt;/M&gt;"
        /// finds the first ETHERNET under the root, then the first IP under it. Returns null when a
        /// level has no match, and XDoc.Root when the template has no children.
        /// </summary>
        public System.Xml.Linq.XElement  getXElement(string targeteltstr)
        {
            System.Xml.Linq.XElement res = XDoc.Root, resprev= XDoc.Root;

            XElement xetargetelt = System.Xml.Linq.XDocument.Parse(targeteltstr).Root;//element including attribute

            do
            {
                if (xetargetelt.HasElements)
                {
                    // HasElements guarantees a descendant exists, and the first descendant in
                    // document order is the first child, so only the first branch of the template
                    // is followed.
                    XElement xechildelt=xetargetelt.Descendants().First();
                    if (xechildelt != null)
                    {
                        xetargetelt = xechildelt;
                        //if  in targeteltstr childelt includes an attribute
                        if (xechildelt.HasAttributes)
                        {
                            XAttribute Xattrsearch=xechildelt.Attributes().First();
                            // Only the first attribute of the template element filters candidates;
                            // the string cast yields null for candidates without that attribute,
                            // so they never match.
                            resprev = res.Descendants(xechildelt.Name).FirstOrDefault(i => (string)i.Attribute(Xattrsearch.Name) == Xattrsearch.Value);
                        }else
                        { 
                            resprev =  res.Descendants(xechildelt.Name).FirstOrDefault();
                        }
                    }
                }else
                {
                    // A leaf template element ends the loop with res still holding the last match.
                    xetargetelt = null;
                }
                res = resprev;
            } while ((xetargetelt != null) && (res != null));
           return res;
        }

        /// <summary>
        /// Replaces the first element matched by the getXElement template with eltnewcontent in
        /// place; does nothing when no element matches.
        /// </summary>
        public void replaceXElement(string targeteltstr, XElement eltnewcontent)
        {
            System.Xml.Linq.XElement resprev;
            resprev = getXElement(targeteltstr);
            if (resprev != null)
            {
                resprev.ReplaceWith(eltnewcontent);
            }
        }

        //xmlfile infos
        public string getxmlCPversion()
        {
            // Reads the text of the XMLVERSION child of the MODULO element; the string cast
            // returns null when XMLVERSION is absent.
            return (string)XDoc.Element("MODULO").Element("XMLVERSION");
        }

         

    }
}
