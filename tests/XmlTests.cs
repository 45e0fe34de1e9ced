/*
 * Round-trips controller projects through the XML export and import, compares binary images of the
 * data arrays, and checks the binary project file and the ModuloConf file. Project builds one
 * sample project that every round-trip test starts from, and Image clears the shared static arrays
 * and flattens a configuration into bytes. The ModuloConf tests copy the files they overwrite to a
 * .xmltests name, then copy them back or delete them and reopen the file. The Ethernet test also
 * saves registry values and puts each back, or removes it when it did not exist before.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using SelroVik;
using Xunit;

namespace Tests
{
    public class XmlTests
    {
        /// <summary>Two of each kind of item, set after the defaults the web import starts from.</summary>
        static ControllerConfig Project()
        {
            // Starts from the same defaults the web import uses, so only the values set below
            // differ.
            ControllerConfig cp = new ControllerConfig();
            new XML().reinitToCPclass(ref cp);
            for (int k = 0; k < 2; k++)
            {
                // k = 0 gives slot 1 and k = 1 gives slot 3, so slots 0 and 2 keep their defaults.
                int n = 2 * k + 1;   // slots 1 and 3, so a first slot left empty is kept empty
                cp.data_sen.dali_gr[n].getNameFromstr("G" + k); cp.data.CPdaligrtp.gr[n].type = (byte)(k + 1);
                cp.data_sen.dali_gr2[n].getNameFromstr("H" + k); cp.data.CPdaligrtp2.gr[n].defaultvalue = (byte)(9 + k);
                // For k = 1 this calls setsinglegr(6, 15), which the second-line test later
                // expects as grval[6] = 1 << 15.
                cp.data.CPdalibal.setsinglegr((byte)(5 + k), (byte)(15 * k)); cp.data.CPdalibal2.setsinglegr((byte)(60 + k), (byte)n);
                cp.data_sen.dali_grtype[n].getNameFromstr("T" + k); cp.data.CPdaligrtp.type[n].calibration[8] = (byte)(7 + k);
                cp.data_sen.dali_grtype2[n].getNameFromstr("U" + k); cp.data.CPdaligrtp2.type[n].valmax = (byte)(200 + k);
                cp.data_sen.dalicapt[n].getNameFromstr("D" + k); cp.data.CPdalicaptarray.cpdalicapt[n].adr = (byte)(4 + k);
                // For k = 1, slot 3 of the second scene list gets value[62] = 21, a value the
                // round-trip test checks.
                cp.data_sen.daliscene[n].getNameFromstr("S" + k); cp.data_se.daliscene[n].value[k] = (byte)(10 + k); cp.data_se.daliscene2[n].value[63 - k] = (byte)(20 + k);
                cp.data_sen.proj[n].getNameFromstr("P" + k); cp.data.CPprojset.projtype[n] = (byte)k;
                cp.data_sen.projtype[k].getNameFromstr("PT" + k); cp.data.CPprojset.projtypechannelsnb[k] = (byte)(k + 1);
                // Index 32k + 16k + 1 gives colours 1 and 49.
                cp.data_sen.projcolor[32 * k + 16 * k + 1].getNameFromstr("C" + k); cp.data.CPprojcolor[32 * k + 16 * k + 1].value[3] = (byte)(30 + k);
                cp.data_sen.capt[n].getNameFromstr("K" + k); cp.data.CPcaptarray.cpcapt[n].id = (byte)(k + 2);
                cp.data_sen.amb[n].getNameFromstr("A" + k); cp.data.CPamb[n].prog = (ushort)(300 + k);
                cp.data.CPamb[n].projvalid[0] = 9; cp.data.CPamb[n].proj[0] = (byte)(100 + k); cp.data.CPamb[n].proj[3] = (byte)(200 + k);
                cp.data_sen.amblist[n].getNameFromstr("L" + k); cp.data.CPamblist[n].amb[1] = (byte)(n + 1);
                cp.data_sen.ambcw[n].getNameFromstr("W" + k); cp.data.CPambcw[n].Luxref = (short)(-5 - k);
                cp.data_sen.scndyn[n].getNameFromstr("Y" + k); cp.data.CPscndyn[n].projvalid[1] = 1; cp.data.CPscndyn[n].cmd[5] = (ushort)(0x101 + k);
                cp.data_sen.cond[n].getNameFromstr("Q" + k); cp.data.CPcond[n].tforcage = (byte)(3 + k); cp.data.CPcond[n].projvalid[0] = 2;
                for (int b = 0; b < 2; b++)
                {
                    // Condition bases 0 and 2 are set; base 1 is left as the defaults give it.
                    ControllerConfig.CPCONDBASE cb = cp.data.CPcond[n].cbase[2 * b];   // slot 1 left unused
                    cb.capt1 = (byte)((b == 0 ? 0x40 : 0x80) + 5 + k); cb.opnum = (byte)(b == 0 ? 0x23 : 0x30); cb.consigne1 = (byte)(10 + b);
                    cb.capt2 = (byte)(b == 0 ? 0x82 : 0); cb.consigne2 = (byte)(b == 0 ? 20 : 0); cb.modif = 1; cb.tfiltrage = (byte)(4 + b); cb.run.type = 20; cb.run.nb = (byte)(k + 1);
                }
                cp.data_sen.condlist[n].getNameFromstr("R" + k); cp.data.CPcondlist[n].cond[0] = (byte)(n + 1);
                cp.data_sen.calday[n].getNameFromstr("J" + k);
                cp.data_se.calday[n].def[0].h = 8; cp.data_se.calday[n].def[1].h = (byte)(12 + k); cp.data_se.calday[n].def[1].min = 30; cp.data_se.calday[n].def[1].run.nb = (byte)(k + 1);
                cp.data_sen.calweek[n].getNameFromstr("V" + k); cp.data_se.calweek[n].day[6] = (byte)(n + 1);
                cp.data_sen.calmonth[n].getNameFromstr("M" + k); cp.data_se.calmonth[n].dayinmonth[27] = (byte)(n + 1);
            }
            // The info counts tell the export how many entries of each list to write; they must
            // cover slots 1 and 3.
            cp.data.CPinfodata.daliscene.nb = cp.data.CPinfodata.daliscene2.nb = 4;
            cp.data.CPinfodata.projtype.nb = 2;
            cp.data.CPinfodata.projcolor16.nb = 32;
            cp.data.CPinfodata.amb.nb = cp.data.CPinfodata.amblist4.nb = cp.data.CPinfodata.ambcw.nb = 4;
            cp.data.CPinfodata.scndyn.nb = cp.data.CPinfodata.cond.nb = cp.data.CPinfodata.condlist4.nb = 4;
            cp.data.CPinfodata.calday.nb = cp.data.CPinfodata.calweek.nb = cp.data.CPinfodata.calmonth.nb = 4;
            cp.data.CPinfodata.calyear.nb = 3;
            for (int y = 0; y < 3; y++)
                for (int i = 0; i < 12 * 32; i++) cp.data_se.calyear[y].monthday[i / 32, i % 32] = (byte)(i == 40 ? 2 : 128);
            cp.data_se.calyear[0].monthday[0, 0] = 1;
            cp.data_se.calyear[2].monthday[11, 30] = 3;
            cp.data_se.userrun.valcalyear[0] = 1;
            cp.data_se.userrun.valamb[0, 0] = 10;
            return cp;
        }

        static byte[] Image(ControllerConfig cp)
        {
            // Cleared first because the arrays are static and would otherwise keep bytes from an
            // earlier configuration.
            Array.Clear(ControllerConfig.cpflash, 0, ControllerConfig.cpflash.Length);
            Array.Clear(ControllerConfig.cpse, 0, ControllerConfig.cpse.Length);
            cp.cpdataarraysFromclass();
            // cpuce is not cleared above, so it comes in as it stands.
            return ControllerConfig.cpflash.Concat(ControllerConfig.cpse).Concat(ControllerConfig.cpuce).ToArray();
        }

        [Fact]
        public void ExportedProjectImportsBackTheSame()
        {
            ControllerConfig a = Project();
            XML exp = new XML();
            exp.editFromCPclass(ref a);
            string path = Path.GetTempFileName();
            exp.saveToFile(path);

            // As the web import does it: defaults, the file, then the load.
            ControllerConfig b = new ControllerConfig();
            XML imp = new XML();
            // Defaults first, then the file, then the load, the same order as the web import.
            imp.reinitToCPclass(ref b);
            imp.openFromFile(path);
            File.Delete(path);
            imp.loadToCPclass(ref b);

            Assert.Equal("S1", b.data_sen.daliscene[3].getNamestr());
            Assert.Equal(21, b.data_se.daliscene2[3].value[62]);
            Assert.Equal(1, b.data_se.calyear[0].monthday[0, 0]);
            Assert.Equal(4, b.data.CPinfodata.amb.nb);
            XML again = new XML();
            again.editFromCPclass(ref b);
            // Exporting the imported project again must give the same XML, and the binary images
            // must match byte for byte.
            Assert.Equal(exp.XDoc.ToString(), again.XDoc.ToString());
            Assert.Equal(Image(a), Image(b));
        }

        [Fact]
        public void ImportWithoutSecondDaliLineKeepsTheFirst()
        {
            ControllerConfig a = Project();
            XML x = new XML();
            x.editFromCPclass(ref a);
            x.XDoc.Root.Element("DALI").Element("OUT2").Remove();
            ControllerConfig b = new ControllerConfig();
            x.reinitToCPclass(ref b);
            x.loadToCPclass(ref b);
            Assert.Equal(1 << 15, b.data.CPdalibal.grval[6]);
            Assert.Equal(10, b.data_se.daliscene[1].value[0]);
            Assert.Equal(255, b.data_se.daliscene2[1].value[63]);
        }

        [Fact]
        public void ProjectFileCutShortIsRefused()
        {
            ControllerConfig cp = Project();
            Image(cp);
            string path = Path.GetTempFileName();
            try
            {
                // Writing and reading the full file both return 0 before the file is shortened.
                Assert.Equal(0, cp.fileFromcparrays(path));
                Assert.Equal(0, cp.fileTocparrays(path));
                // Cutting 64 bytes off the end must make the read return nonzero.
                using (FileStream f = new FileStream(path, FileMode.Open)) f.SetLength(f.Length - 64);
                Assert.NotEqual(0, cp.fileTocparrays(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ProjectWithoutColourWatchScenesLeavesNoneOfTheOldOnes()
        {
            ControllerConfig cp = Project();
            cp.data.CPinfodata.ambcw.nb = 0;
            Image(cp);                              // written with 7 info blocks
            cp.data.CPinfodata.ambcw.nb = 4;        // the project that ran before
            // Reading the arrays back must take the count of 0 from the data, not keep the 4 set
            // in the class.
            Assert.Equal(0, cp.cpdataarraysToclass());
            Assert.Equal(0, cp.data.CPinfodata.ambcw.nb);
        }

        [Fact]
        public void ModuloConfClearsAPasswordAlone()
        {
            string[] files = { "/FlashDisk/ModuloConf.xml", "/FlashDisk/CPeeprom.dat" };
            Directory.CreateDirectory("/FlashDisk");
            // Existing files are copied aside so finally can put them back.
            foreach (string f in files) if (File.Exists(f)) File.Copy(f, f + ".xmltests", true);
            try
            {
                Program.Config.eeprom.uce.password[1] = 1234;
                Program.Config.eeprom.writetofile();
                // An empty LEVEL1 attribute clears that password even though the file has no other
                // section.
                File.WriteAllText(files[0], "<MODULOCONF><SYSTEMPASSWORDS LEVEL1=\"\"/></MODULOCONF>");
                Assert.True(XML.ModuloConfOpen() && XML.ModuloConfIsenabled());
                XML.ModuloConfSystemPwdsApply();
                ControllerConfig.CPDATA_EEPROM eeprom = new ControllerConfig.CPDATA_EEPROM();
                // A fresh eeprom object reads the file, so the check sees what was written to disk
                // rather than what is held in memory.
                Assert.Equal(0, eeprom.readfromfile());
                Assert.Equal(0u, eeprom.uce.password[1]);
            }
            finally
            {
                foreach (string f in files)
                    if (File.Exists(f + ".xmltests")) { File.Copy(f + ".xmltests", f, true); File.Delete(f + ".xmltests"); } else File.Delete(f);
                // Reopened after the files are put back, so the static ModuloConf state matches
                // them again.
                XML.ModuloConfOpen();
            }
        }

        [Fact]
        public void ModuloConfAppliesEthernetAndPasswords()
        {
            const string tcp = @"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp", ident = @"HKEY_LOCAL_MACHINE\Ident";
            string[][] keys = { new[] { tcp, "IPAddress" }, new[] { tcp, "SubnetMask" }, new[] { tcp, "DefaultGateway" },
                new[] { tcp, "DNS" }, new[] { tcp, "EnableDHCP" }, new[] { tcp, "AutoCfg" }, new[] { ident, "Name" } };
            // Missing values come back as null, which finally uses to decide between writing back
            // and deleting.
            object[] old = keys.Select(k => Registry.GetValue(k[0], k[1], null)).ToArray();
            string[] files = { "/FlashDisk/ModuloConf.xml", "/FlashDisk/CPeeprom.dat" };
            Directory.CreateDirectory("/FlashDisk");
            foreach (string f in files) if (File.Exists(f)) File.Copy(f, f + ".xmltests", true);
            try
            {
                File.WriteAllText(files[0], "<MODULOCONF><ETHERNET IPMODE=\"FIXED\" IP=\"010.001.002.003\" IPMASK=\"255.255.0.0\""
                    + " GATEWAY=\"10.1.0.1\" DNS=\"10.1.0.2\" HOSTNAME=\"NEWHOST9\"/>"
                    + "<SYSTEMPASSWORDS LEVEL1=\"12\" LEVEL2=\"ab c\" LEVEL3=\"\"/></MODULOCONF>");
                // IPmode and password 3 are set beforehand, so the checks below show the file's
                // values replaced them.
                Plant.Ethernet.IPmode = 1;
                Program.Config.eeprom.uce.password[3] = 77;

                Assert.True(XML.ModuloConfOpen() && XML.ModuloConfIsenabled());
                Assert.True(XML.ModuloConfEthernetparamsApply());
                Assert.True(XML.ModuloConfSystemPwdsApply());

                Assert.Equal("010.001.002.003", ((string[])Registry.GetValue(tcp, "IPAddress", null))[0]);
                Assert.Equal("255.255.000.000", ((string[])Registry.GetValue(tcp, "SubnetMask", null))[0]);
                Assert.Equal(0, (int)Registry.GetValue(tcp, "EnableDHCP", null));
                Assert.Equal("NEWHOST9", (string)Registry.GetValue(ident, "Name", null));
                ControllerConfig.CPDATA_EEPROM eeprom = new ControllerConfig.CPDATA_EEPROM();
                Assert.Equal(0, eeprom.readfromfile());
                // Passwords are four ASCII bytes packed into a uint: "12" is padded with two zero
                // bytes.
                Assert.Equal(BitConverter.ToUInt32(Encoding.ASCII.GetBytes("12\0\0"), 0), eeprom.uce.password[1]);
                // "ab c" is stored as 'a', 'b', a zero byte, then 'c': the space becomes zero.
                Assert.Equal(BitConverter.ToUInt32(Encoding.ASCII.GetBytes("ab\0c"), 0), eeprom.uce.password[2]);
                // An empty LEVEL3 clears password 3, which was 77 before.
                Assert.Equal(0u, eeprom.uce.password[3]);

                // Both sections are marked done: applied once only.
                XDocument saved = XDocument.Load(files[0]);
                Assert.All(saved.Root.Elements(), e => Assert.Equal("DONE", (string)e.Attribute("LOCK")));
                // Once a section is locked, a second apply returns false.
                Assert.False(XML.ModuloConfEthernetparamsApply());
            }
            finally
            {
                for (int i = 0; i < keys.Length; i++)
                    if (old[i] != null) Registry.SetValue(keys[i][0], keys[i][1], old[i]);
                    else using (RegistryKey k = Registry.LocalMachine.OpenSubKey(keys[i][0].Substring(19), true)) k?.DeleteValue(keys[i][1], false);
                foreach (string f in files)
                    if (File.Exists(f + ".xmltests")) { File.Copy(f + ".xmltests", f, true); File.Delete(f + ".xmltests"); } else File.Delete(f);
                // Reopened so the static state follows the files put back above.
                XML.ModuloConfOpen();
            }
        }
    }
}
