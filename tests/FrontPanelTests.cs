using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Plant;
using SelroVik;
using Xunit;

namespace Tests
{
    // The front panel menus as Program.Main runs them: the microcontroller's key frames in, one
    // pass of Ihm.ihm_keybhandle per frame, the LCD read back; the pages talk to the board stand-in.
    public class FrontPanelTests
    {
        /// <summary>
        /// Key bits in the third byte of a key frame; a frame with 0 is the release.
        /// </summary>
        const byte Plus = 0x01, Minus = 0x04, Esc = 0x10, Rec = 0x20;
        /// <summary>
        /// Registry key where the Ethernet page stores its settings; one test reads IPAddress back
        /// from it.
        /// </summary>
        const string TcpIp = @"HKEY_LOCAL_MACHINE\Comm\AX887961\Parms\TcpIp";

        public FrontPanelTests()
        {
            Board.Up();
            Directory.CreateDirectory("/FlashDisk");
            // Rebuilt from a new XML object for each test, so no test sees another's edits.
            new XML().reinitToCPclass(ref Program.Config);
            Program.Config.cpdataarraysFromclass();
            Program.Config.eeprom.ihmuserlevel = 3;
            // User level 3 with an all-zero 8-entry password; the password tests lower the level
            // or set a character themselves.
            Array.Clear(Program.Config.eeprom.uce.password, 0, 8);
            Program.MODULO_DALI1 = true;
            Program.MODULO_DALI2 = false;
            Program.MODULO_DMX = true;
            Program.PgmTypestr = "MOD_DAMX";
            // Both handlers point at the top menu, whatever page the previous test left open.
            Ihm.ihmpgm_handler = Ihm.ihmpgm_returnhandler = new Ihm.ihmpgm_delegate(MenuPages.ihmpgm_level0);
            Ihm.ihmpgm_level = Ihm.ihmpgm_returnlevel = 0;
            // Cleared, so a wait left set by a previous test's page does not carry over.
            Ihm.ihmpgm_waitforBPreleased = false;
        }

        static void Key(byte k)
        {
            Ihm.ihm_keyboardactualize(new byte[] { 1, 0, k }, 3);
            Ihm.ihm_keybhandle();
        }

        // a press as the board reports it: the key, then the release
        static void Press(byte k, int times = 1)
        {
            // Each press is followed by a release frame, so a page that waits for the release sees
            // each pair as one press.
            for (int i = 0; i < times; i++) { Key(k); Key(0); }
        }

        static string Lcd(int line) { return Ihm.ihm_lcdafflinebytestostr(line, 0, 8); }

        // from the top menu: + until the page shows, then Rec
        static void Open(string page)
        {
            // One pass with no key draws the current page before it is compared.
            Key(0);
            // At most 12 presses; the assert fails if the page title never shows.
            for (int i = 0; i < 12 && Lcd(0) != page; i++) Press(Plus);
            Assert.Equal(page, Lcd(0));
            Press(Rec);
        }

        static ushort[] Dali1(params ushort[] words)
        {
            ushort[] rec = new ushort[words.Length];
            Dali.daliout1_reinitflagpxa();
            Dali.daliout1sendframe_withanswer(words, (byte)words.Length);
            // Polls up to 200 times at 5 ms, about 1 s; words that get no answer stay 0.
            for (int i = 0; i < 200 && Dali.daliout1recframe(ref rec) == 0; i++) Thread.Sleep(5);
            return rec;
        }

        [Fact]
        public void InfoShowsScreenLinesThenVersion()
        {
            Program.Config.data.CPscreenline[0].data[0] = 0x0104;
            Program.Config.data.CPscreenline[0].data[2] = ':';
            Program.Config.data.CPscreenline[0].data[3] = 0x0105;
            Station.datesys = new DateTime(2024, 3, 10, 14, 30, 0);
            Open("Info    ");
            Assert.Equal("14:30   ", Lcd(0));
            Press(Minus, 3);
            Assert.Equal("MOD_DAMX V1.33c", Lcd(0) + Lcd(1).Substring(0, 7));
            Press(Minus);
            Assert.Equal(" V1.33c ", Lcd(0));
        }

        [Fact]
        public void UserLevelAsksForThePassword()
        {
            Program.Config.eeprom.ihmuserlevel = 0;
            // The stored password is '!' at index 2 and zero elsewhere; the test expects level 2
            // once it is entered.
            Program.Config.eeprom.uce.password[2] = '!';
            Open("User    ");
            Press(Plus, 2);
            Press(Rec);
            Press(Plus);
            Assert.Equal("!", Lcd(1).Substring(0, 1));
            Press(Rec, 4);
            Assert.Equal(2, Program.Config.eeprom.ihmuserlevel);
            Key(0);
            Assert.Equal("User    ", Lcd(0));
        }

        [Fact]
        public void PasswordOfALevelIsStored()
        {
            Open("Password");
            Press(Plus);
            Press(Rec);
            Press(Plus);
            Press(Rec, 4);
            // Stored as uint, hence the cast in the comparison.
            Assert.Equal((uint)'!', Program.Config.eeprom.uce.password[2]);
        }

        [Fact]
        public void RunChoosesAndStartsAnAmbiance()
        {
            ControllerConfig.dataenabled = true;
            // One ambiance, "SALON", valid for project 0 and enabled in the user run table.
            Program.Config.data.CPinfodata.amb.nb = 1;
            Program.Config.data_sen.amb[0].getNameFromstr("SALON");
            Program.Config.data.CPamb[0].projvalid[0] = 1;
            Program.Config.data_se.userrun.valamb[0, 0] = 1;
            Program.Config.eeprom.monirun[0].type = 0;
            // Reset, so the type written by Rec can be observed.
            Program.Config.eeprom.ihmrun = new ControllerConfig.CPRUN();
            Open("RUN     ");
            Press(Plus);
            Assert.Equal("Run a001SALON   ", Lcd(0) + Lcd(1));
            Press(Rec);
            Assert.Equal(20, Program.Config.eeprom.ihmrun.type);
            // Rec writes run type 20 both to ihmrun and to monirun[0].
            Assert.Equal(20, Program.Config.eeprom.monirun[0].type);
            Key(0);
            Assert.Equal("RUN     ", Lcd(0));
        }

        [Fact]
        public void DateAndTimeGoToTheRtc()
        {
            byte[] r = new byte[7];
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Runs under fr-FR; the culture and the RTC are restored in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            Station.datesys = new DateTime(2024, 3, 10, 14, 30, 0);
            try
            {
                Open("DATE    ");
                Press(Rec);
                Press(Plus);
                Press(Rec);
                Press(Esc);
                Press(Plus);
                Press(Rec);
                Press(Plus);
                Press(Rec);
                // The key sequence must leave the day and the minute one higher: 10 becomes 11 and
                // 30 becomes 31.
                Assert.Equal(new DateTime(2024, 3, 11, 14, 31, 0), Station.datesys);
                Assert.Equal("   14:31", Lcd(1));
                I2C.RTCrec(1, r, 7);
                // The RTC bytes are BCD: minute 31 is 0x31 and year 24 is 0x24; r[3] is not
                // compared.
                Assert.Equal(new byte[] { 0x31, 0x14, 0x11, 0x03, 0x24 }, new[] { r[1], r[2], r[4], r[5], r[6] });
            }
            finally { RTC.SetTime(DateTime.Now); Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void EthernetAddressGoesToTheRegistry()
        {
            byte[] saved = (byte[])Ethernet.IPadrdefaultBytes.Clone();
            // The saved default is restored in finally and reapplied by recparameters.
            Ethernet.IPadrdefaultBytes = new byte[] { 10, 1, 2, 3 };
            try
            {
                Open("ETHERNET");
                Press(Plus, 3);
                Assert.Equal("@IP=    ", Lcd(0));
                // Four Rec presses step to the fourth byte, and one Plus turns 3 into 4.
                Press(Rec, 4);
                Press(Plus);
                Assert.Equal("(4)  004", Lcd(1));
                Press(Rec);
                Assert.Equal("010.001.002.004", ((string[])Registry.GetValue(TcpIp, "IPAddress", null))[0]);
            }
            finally { Ethernet.IPadrdefaultBytes = saved; Ethernet.recparameters(); }
        }

        [Fact]
        public void HostNameEditLeftWithEscIsDropped()
        {
            byte[] saved = (byte[])Ethernet.IPHostnameBytes.Clone();
            // Overwritten in place with "abcdefgh"; the original is restored in finally.
            Encoding.ASCII.GetBytes("abcdefgh", 0, 8, Ethernet.IPHostnameBytes, 0);
            try
            {
                Open("ETHERNET");
                Press(Plus, 7);
                Assert.Equal("Hostnameabcdefgh", Lcd(0) + Lcd(1));
                // Five Rec presses reach the fifth character, and one Plus turns 'e' into 'f'.
                Press(Rec, 5);
                Press(Plus);
                Assert.Equal("abcdffgh", Lcd(1));
                // Leaving with Esc keeps the old name.
                Press(Esc, 5);
                Assert.Equal("Hostnameabcdefgh", Lcd(0) + Lcd(1));
            }
            finally { Ethernet.IPHostnameBytes = saved; }
        }

        [Fact]
        public void DaliAutoAddressingFindsTheStandInGear()
        {
            try
            {
                Open("DA1  ->@");
                Press(Plus);
                Assert.Equal("AUTO    ", Lcd(1));
                Press(Rec, 3);
                // Addressing runs over several passes; "04 @DALI" reports four gear found.
                for (int i = 0; i < 12 && Lcd(1) != "04 @DALI"; i++) Key(0);
                Assert.Equal("04 @DALI", Lcd(1));
                // Each word is (2a+1)<<8 plus the same command byte for a = 0..4: the first four
                // answer and the fifth does not.
                Assert.Equal(new ushort[] { 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0 }, Dali1(0x0191, 0x0391, 0x0591, 0x0791, 0x0991));
            }
            finally
            {
                // the stand-in's start: gear at address a in group a, off
                Dali1(0x0160, 0x0361, 0x0562, 0x0763, 0xFE00);
            }
        }

        [Fact]
        public void DaliAddGivesAFreeAddressToANewGear()
        {
            // the gear at address 3 loses its address
            Dali1(0xA3FF, 0x0780, 0x0780);
            // No answer at address 3 confirms the loss before ADD runs.
            Assert.Equal(0, Dali1(0x0791)[0]);
            Open("DA1  ->@");
            Press(Rec);
            Press(Rec);
            Assert.Equal("NB@= 03 ", Lcd(1));
            for (int i = 0; i < 12 && Lcd(1) != "01 @DALI"; i++) Key(0);
            Assert.Equal("ADD    01 @DALI", Lcd(0).Substring(0, 7) + Lcd(1));
            // After ADD, address 3 answers again.
            Assert.Equal(0xFFFF, Dali1(0x0791)[0]);
        }

        [Fact]
        public void DaliTestReadsAndSetsALevel()
        {
            // Low byte 0x64 is 100, the level the page then shows as "=100".
            Dali1(0x0064);
            Open("DA1 TEST");
            Press(Plus);
            Assert.Equal("@00 =100", Lcd(0));
            Press(Rec);
            Press(Plus);
            Press(Rec);
            Press(Esc);
            Assert.Equal("@00 =101", Lcd(0));
            // The stored level 101 comes back as 0xFF65.
            Assert.Equal(0xFF65, Dali1(0x01A0)[0]);
        }

        [Fact]
        public void DaliFailureLevelIsStored()
        {
            try
            {
                Open("DA1 NOKs");
                Key(0);
                Assert.Equal("@00:    NOK =254", Lcd(0) + Lcd(1));
                Press(Rec);
                Press(Minus);
                Press(Rec);
                // One Minus turns 254 into 253, returned as 0xFFFD.
                Assert.Equal(0xFFFD, Dali1(0x01A4)[0]);
            }
            finally { Dali1(0xA3FE, 0x012C, 0x012D, 0x0100); }
        }

        [Fact]
        public void DaliGroupOfAGearIsSet()
        {
            try
            {
                Open("DA1 Grps");
                Key(0);
                Assert.Equal("@00:    Gr = 01 ", Lcd(0) + Lcd(1));
                Press(Rec);
                Press(Plus);
                Press(Rec);
                Assert.Equal(new ushort[] { 0xFF02, 0xFF00 }, Dali1(0x01C0, 0x01C1));
            }
            finally { Dali1(0x0171, 0x0160, 0xFE00); }
        }

        [Fact]
        public void DaliBroadcastFailureLevelAndGroupKeepTheirOwnValues()
        {
            try
            {
                Open("DA1 NOKs");
                Key(0);
                Press(Minus);
                Press(Rec);
                Press(Plus);
                string level = Lcd(1);
                Press(Esc);
                Key(0);
                Assert.Equal("@XX:    " + level, Lcd(0) + Lcd(1));
                // Gear 0 answers 0xFF00 plus the level shown on the broadcast screen.
                Assert.Equal(0xFF00 | int.Parse(level.Substring(5)), Dali1(0x01A0)[0]);
                Press(Esc);
                Open("DA1 Grps");
                Key(0);
                Press(Minus);
                Assert.Equal("@XX:    Gr = ?X ", Lcd(0) + Lcd(1)); // the gear are in several groups
                Press(Rec);
                Assert.Equal("@XX:    GR = -- ", Lcd(0) + Lcd(1));
                Press(Plus);
                Press(Rec);
                // Checks the group answers of the gear at address 1.
                Assert.Equal(new ushort[] { 0xFF01, 0xFF00 }, Dali1(0x03C0, 0x03C1));
            }
            finally { Dali1(0xFF70, 0x0160, 0x0361, 0x0562, 0x0763, 0xFE00); }
        }

        [Fact]
        public void DmxTestReachesTheLastChannel()
        {
            Open("DMX TEST");
            Press(Minus, 2);
            // Two Minus presses from the first channel reach C215.
            Assert.Equal("C215=000", Lcd(0));
            Press(Plus);
            Press(Rec);
            Press(Plus);
            Assert.Equal("C216=001", Lcd(0));
            Press(Esc, 2);
            Key(0);
            // Two Esc presses and one release pass bring back the page title.
            Assert.Equal("DMX TEST", Lcd(0));
        }

        [Fact]
        public void RecReportedDuringAPassIsActedOnOnce()
        {
            int acted = 0;
            bool first = true;
            Key(0);
            // a page's pattern: the wait flag on its first line, Rec acted on further down; the
            // board reports Rec between the two reads of the first pass
            Ihm.ihmpgm_handler = () =>
            {
                if (Ihm.ihm_keybBPRec()) Ihm.ihmpgm_waitforBPreleased = true;
                if (first) { first = false; Ihm.ihm_keyboardactualize(new byte[] { 1, 0, Rec }, 3); }
                if (Ihm.ihm_keybBPRec()) acted++;
            };
            // Three passes with no new frame in between: the single Rec must be acted on exactly
            // once.
            for (int i = 0; i < 3; i++) Ihm.ihm_keybhandle();
            Key(0);
            Assert.Equal(1, acted);
        }
    }
}
