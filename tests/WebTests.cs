/*
 * Drives the controller's web server through its own POST and marker handlers, each started on a
 * background thread while the test thread pumps the matching main-loop handler until that thread
 * ends. Post builds a request from a form body and returns the Ajax.xml answer file. Marker asks
 * for one marker's text. The constructor resets the shared Program.Config to defaults before each
 * test. Tests cover user levels, run selection, counters, project export and import, block
 * uploads, the clock, DALI commands and status, and sensor logging. All tests share static program
 * state, and several put back the values they change.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using FenvoVik;
using Plant;
using SelroVik;
using Xunit;
using Monitor = SelroVik.Monitor;

namespace Tests
{
    /// <summary>
    /// The web jobs through Webserverpgm's own handlers, handed over to a "main loop" as Program.Main does.
    /// </summary>
    public class WebTests
    {
        const string Www = "/FlashDisk/www/";
        /// <summary>
        /// Static because xUnit builds a new instance for every test, and the web server data is
        /// initialised only once per process.
        /// </summary>
        static bool registered;

        public WebTests()
        {
            if (!registered)
            {
                Webserverpgm.Init_WebserverData();
                registered = true;
            }
            Directory.CreateDirectory(Www);
            // Resets the shared configuration to defaults and rebuilds its data arrays, so each
            // test starts from the same project whatever the previous test left.
            new XML().reinitToCPclass(ref Program.Config);
            Program.Config.cpdataarraysFromclass();
            // Tests that import a project expect this flag to change, so it starts set.
            ControllerConfig.dataenabled = true;
        }

        // The web thread waits in CDPP_OnPostRequest while this thread plays the main loop.
        static string Post(string body)
        {
            OnPostRequestEventArgs e = new OnPostRequestEventArgs();
            // Only the field names are registered, with empty values; the handler reads the values
            // from the raw body stored below.
            foreach (string field in body.Split('&'))
                e.RequestParams.Add(field.Split('=')[0], "");
            Request request = new Request { Data = body };
            request.Headers["host"] = "modulo";
            request.Headers["url"] = "/Index.html";
            e.HttpWebRequest.RequestUri = new CustomUri(request);
            // The handler waits for the main loop, so it runs on its own thread; marked background
            // so a handler that never returns cannot keep the test process alive.
            Thread web = new Thread(() => Webserverpgm.CDPP_OnPostRequest(null, e));
            web.IsBackground = true;
            web.Start();
            // Busy loop: the main-loop handler is called again and again until the web thread
            // finishes, which gives it the same turns Program.Main would.
            while (web.IsAlive)
                Webserverpgm.CDPP_OnPostRequesthandler();
            // The handler answers by writing Ajax.xml, so the answer is read from that file rather
            // than from e.
            return File.ReadAllText(Www + "Ajax.xml");
        }

        /// <summary>
        /// Same thread hand-off as Post, but for a marker; the answer is the text the handler
        /// leaves in BaliseText.
        /// </summary>
        static string Marker(string id)
        {
            OnBaliseFoundEventArgs e = new OnBaliseFoundEventArgs { BaliseId = id };
            Thread web = new Thread(() => Webserverpgm.CDPP_OnBaliseFound(null, e));
            web.IsBackground = true;
            web.Start();
            while (web.IsAlive)
                Webserverpgm.CDPP_OnBaliseFound_handler();
            return e.BaliseText;
        }

        [Fact]
        public void UserLevelWithPasswordOpensTheMenus()
        {
            Program.MODULO_DALI1 = true;
            // The password is the four ASCII bytes of "1234" packed into one uint in little-endian
            // order, the form the POST below is compared against.
            Program.Config.eeprom.uce.password[2] = BitConverter.ToUInt32(Encoding.ASCII.GetBytes("1234"), 0);
            WebServer.CDPP.Client = "client-a";
            Assert.Contains("<SERVER_ANSWER CLIENT_REQUEST=\"SET_USER_LEVEL_PWD\" PARAM=\"1234\">OK</SERVER_ANSWER>", Post("SELECT_USER_LEVEL=2&SET_USER_LEVEL_PWD=1234"));
            // Level and menus are kept per client name, so WebServer.CDPP.Client picks whose state
            // the markers show.
            Assert.Contains("value=\"2\"", Marker("USER_LEVEL"));
            Assert.Contains("href=\"TestDali1.html\"", Marker("SET_HTML_MENUS"));
            // another client keeps its own level
            WebServer.CDPP.Client = "client-b";
            Assert.DoesNotContain("href=\"TestDali1.html\"", Marker("SET_HTML_MENUS"));
            WebServer.CDPP.Client = "client-a";
            // Puts client-a back to level 0 and clears the client, so later tests do not see
            // opened menus.
            Post("SELECT_USER_LEVEL=0&SET_USER_LEVEL_PWD=");
            WebServer.CDPP.Client = null;
        }

        [Fact]
        public void RunListOffersTheAnnualCalendarAsThePostReadsIt()
        {
            // With the first annual calendar set, the run list offers Y001 and the post below can
            // select it.
            Program.Config.data_se.userrun.valcalyear[0] = 1;
            // Starts from OFF so the CALYEAR check below shows the post changed the run type.
            Program.Config.eeprom.ihmrun.type = Monitor.MONIRUNTYPE_SEN.OFF;
            Assert.Contains("<option>Y001 (Calendrier annuel)</option>", Marker("MODULO_RUN"));
            // as a browser sends the option of the form
            Assert.Contains(">OK<", Post("MODULO_RUN=Y001+%28Calendrier+annuel%29"));
            Assert.Equal(Monitor.MONIRUNTYPE_SEN.CALYEAR, Program.Config.eeprom.ihmrun.type);
            Assert.Equal("Calendrier annuel", Marker("MODULO_DISPLAY_LASTRUN"));
        }

        [Fact]
        public void CountersResetRewritesTheirFile()
        {
            // the modules of the stand-in's default board: the counters hold 16 + 90 groups
            bool dali2 = Program.MODULO_DALI2;
            // The flag is saved and put back in finally, since every test shares it.
            Program.MODULO_DALI2 = false;
            try
            {
                Program.counters.counter[3, Program.Counters.ON_OFFSET] = 42;
                // Deleting the file first means the Exists check proves the reset wrote it again.
                File.Delete(Www + "Counters.xls");
                Assert.Contains(">OK<", Post("MODULO_RAZCOUNTERS="));
                Assert.Equal(0UL, Program.counters.counter[3, Program.Counters.ON_OFFSET]);
                Assert.True(File.Exists(Www + "Counters.xls"));
            }
            finally
            {
                Program.MODULO_DALI2 = dali2;
            }
        }

        [Fact]
        public void CountersOfADmxOnlyBoardAreReadBackAfterARestart()
        {
            // With both DALI modules off only the DMX counters remain; the flags are set back to
            // true in finally.
            Program.MODULO_DALI1 = Program.MODULO_DALI2 = false;
            Program.MODULO_DMX = true;
            try
            {
                Program.counters.RAZ();
                Program.counters.timecounter = 201;
                // Row 105 = 16 + 89 for DMX group 90, at column VALUE_OFFSET + 254.
                Program.counters.counter[105, Program.Counters.VALUE_OFFSET + 254] = 7;   // DMX group 90, counted in row 16 + 89
                // Written to file, cleared, then read back: the two checks pass only if
                // initfromfile restores what loadtofile wrote.
                Program.counters.loadtofile();
                Program.counters.RAZ();
                Program.counters.initfromfile();
                Assert.Equal(201UL, Program.counters.timecounter);
                Assert.Equal(7UL, Program.counters.counter[105, Program.Counters.VALUE_OFFSET + 254]);
            }
            finally
            {
                Program.MODULO_DALI1 = Program.MODULO_DALI2 = true;
            }
        }

        [Fact]
        public void ProjectExportThenImportBringsItBack()
        {
            Program.Config.data_sen.dali_gr[2].getNameFromstr("Hall");
            Assert.Contains(">OK<", Post("MODULO_XMLDATA_EXPORT="));
            Assert.Contains("Hall", File.ReadAllText(Www + "Modulo.xml"));

            // Resets to defaults so the name "Hall" can come back only from the exported file.
            new XML().reinitToCPclass(ref Program.Config);
            // Removed so the Exists check proves the import wrote CP.dat again.
            File.Delete("/FlashDisk/CP.dat");
            Assert.Contains(">OK<", Post("MODULO_XMLDATA_IMPORT="));
            Assert.Equal("Hall", Program.Config.data_sen.dali_gr[2].getNamestr());
            Assert.True(File.Exists("/FlashDisk/CP.dat"));
            Assert.False(ControllerConfig.dataenabled);   // the main loop reloads CP.dat
        }

        [Fact]
        public void ImportOfAFileThatIsNoProjectLeavesTheProject()
        {
            Program.Config.data_sen.dali_gr[2].getNameFromstr("Hall");
            // A readable file that is not a project: the answer must be PB SERVER, with the name
            // and the data flag left as they were.
            File.WriteAllText(Www + "Modulo.xml", "<html>pas un projet</html>");
            Assert.Contains(">PB SERVER<", Post("MODULO_XMLDATA_IMPORT="));
            Assert.Equal("Hall", Program.Config.data_sen.dali_gr[2].getNamestr());
            Assert.True(ControllerConfig.dataenabled);
        }

        [Fact]
        public void UploadInBlocksWritesTheFile()
        {
            // escaped as the script of Index.html does it
            string text = "<p title=\"a:b\">x=1 & y#2 &lt;ok&gt;</p>\r\n" + new string('z', 700);
            // The ':' and '#' doubling is done before '=' and '&' become !:! and !#!, so the
            // single markers stay apart from doubled text; in the other order the markers would be
            // doubled too.
            string t = ("MODULO_LOADHTMLFILENAME=WebTests.html&MODULO_LOADHTMLFILE=" + text.Replace("&", "&amp;").Replace("\"", "\\\""))
                .Replace(":", "::").Replace("#", "##").Replace("=", "!:!").Replace("&", "!#!");
            // Ceiling division: for a length of 1203, nb = 1702 / 500 = 3 blocks at offsets 0, 500
            // and 1000, the last one 203 characters long.
            int nb = (t.Length + 499) / 500;
            for (int ix = 0; ix < nb; ix++)
                Assert.Contains(">OK<", Post("MODULO_TRUNC=77;" + ix + ";" + nb + ";" + ix * 500 + "&MODULO_TRUNCDATA="
                    + Uri.EscapeDataString(t.Substring(ix * 500, Math.Min(500, t.Length - ix * 500)))));
            try
            {
                // The file must hold the unescaped text, CR LF included, so the handler undoes
                // every replacement above.
                Assert.Equal(text, File.ReadAllText(Www + "WebTests.html"));
            }
            finally
            {
                // Removed even when the check fails, so the www folder does not keep the test
                // page.
                File.Delete(Www + "WebTests.html");
            }
        }
    

        static ushort[] Dali1(params ushort[] words)
        {
            ushort[] rec = new ushort[words.Length];
            Daliweb.readDALI_data(1, words, ref rec, (byte)words.Length);
            return rec;
        }

        [Fact]
        public void DatePostSetsTheClock()
        {
            Board.Up();
            CultureInfo culture = CultureInfo.CurrentCulture;
            DateTime before = Station.datesys;
            // fr-FR so the date is posted and shown as dd/MM/yyyy; %2F is '/'.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Assert.Contains(">OK<", Post("MODULO_DATE=25%2F12%2F2026"));
                Assert.Equal(new DateTime(2026, 12, 25), Station.datesys.Date);
                Assert.Equal("25/12/2026", Marker("MODULO_DISPLAY_DATE"));
                // Sets the clock back to the day it had before the test; the time of day is not
                // restored.
                Post("MODULO_DATE=" + Uri.EscapeDataString(before.ToString("dd/MM/yyyy")));
            }
            finally
            {
                // Restored in finally because the culture belongs to the thread and would change
                // how later tests format dates.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DaliStatusQueryShowsEachAddress()
        {
            Board.Up();
            Assert.Contains(">OK<", Post("DALI1_ACTUALIZE_STATUT_ADXX="));
            // A status query is posted first, then each address marker shows the result it stored.
            Assert.Equal("OK", Marker("DALI1_STATUT_ADR02"));
            Assert.Equal("DALI NOK", Marker("DALI1_STATUT_ADR10"));   // no gear there
        }

        [Fact]
        public void DaliDirectCommandsReachTheirGear()
        {
            Board.Up();
            // names as a browser encodes them ('?' and '@')
            Post("DALI1_Adr%3FXXX_OFF=");
            Assert.Contains(">OK<", Post("DALI1_Adr%3F%4002_SetValue%3F100="));
            // Two frames read the gear's answers after the SetValue command; they are compared
            // with fixed words.
            Assert.Equal(new ushort[] { 0xFF00, 0xFF64 }, Dali1(0x03A0, 0x05A0));
            Post("DALI1_Adr%3FG01_ON=");   // the stand-in's gear 1 is in group 1
            Assert.Equal(new ushort[] { 0xFFFE, 0xFF64 }, Dali1(0x03A0, 0x05A0));
            Post("DALI1_Adr%3F%4001_OFF=");
            Assert.Equal(new ushort[] { 0xFF00, 0xFF64 }, Dali1(0x03A0, 0x05A0));
        }

        [Fact]
        public void SensorIdentityOnLine2ThatCannotBeSentFreesLine2NotLine1()
        {
            Board.Up();
            ushort[] query = { 0x05A0 };
            ushort[] answer = new ushort[1];
            Assert.Equal(1, Dali.daliout1sendframe_withanswer(query, 1));
            Assert.Equal(1, Dali.daliout2sendframe_withanswer(query, 1));   // line 2 busy: its answer is left unread
            Thread.Sleep(300);
            byte[] id = new byte[6];
            Assert.Equal(0, Daliweb.dalicaptidentify(2, 3, ref id));
            Assert.Equal(1, Dali.daliout1recframe(ref answer));   // line 1 keeps its answer
            Assert.Equal(1, Dali.daliout2sendframe_withanswer(query, 1));
        }

        // BOARD_DALI_SENSOR=1:3: the stand-in's gear 3 of line 1 is a sensor (parameters 0)
        static void SensorUp()
        {
            Board.Up();
            // The variable stays set for the rest of the process, so later tests see this sensor
            // as well.
            Environment.SetEnvironmentVariable("BOARD_DALI_SENSOR", "1:3");
            // The sensor entry must point at address 4 for readings to appear; with 0 the
            // temperature shows "---".
            Program.Config.data.CPdalicaptarray.cpdalicapt[0].adr = 4;
        }

        [Fact]
        public void SensorValuesAndTemperature()
        {
            SensorUp();
            // With the sensor set up, every colour value reads 0.
            Assert.Contains("<RVB R=\"0\" V=\"0\" B=\"0\" />", Post("READ_RVB_VALUES="));
            Assert.Equal("0", Marker("READ_RVB_TEMPERATURE"));
            Program.Config.data.CPdalicaptarray.cpdalicapt[0].adr = 0;
            Assert.Equal("---", Marker("READ_RVB_TEMPERATURE"));
        }

        [Fact]
        public void SensorLogFile()
        {
            SensorUp();
            string log = Www + "CaptRVB.xls";
            // Restart empties the log, so the line counts below start from an empty file.
            Post("RESTART_LOGFILE=");
            Assert.Equal("", File.ReadAllText(log));
            Post("MANUAL_LOGFILE=");
            // The minute step is called by hand; after a manual start it adds a line ending in
            // four zero fields.
            Webserverpgm.Webserver_CaptRVB_LogMinute();
            Assert.Equal(2, File.ReadAllLines(log).Length);
            Assert.EndsWith("\t0\t0\t0\t0", File.ReadAllLines(log)[1]);
            Post("STOP_LOGFILE=");
            // After a stop the minute step adds nothing, so the count stays at two.
            Webserverpgm.Webserver_CaptRVB_LogMinute();
            Assert.Equal(2, File.ReadAllLines(log).Length);
            Post("RAZ_LOGFILE=");
            Assert.Equal("", File.ReadAllText(log));
        }

        // the stand-in's gear 1 is in group 2
        [Fact]
        public void DaliGroupChosenWithOkReachesTheGear()
        {
            Board.Up();
            try
            {
                // the option as a browser sends it
                Assert.Contains(">OK<", Post("DALI1_SETGROUP_ADR01=Gr07%C2%A0%28Hall%29"));
                // The group is read back from the gear by a second post, so the marker shows what
                // the gear now reports.
                Post("DALI1_GROUP_ADR01=");
                Assert.StartsWith("<span style=\"color:#000000;\">Gr07", Marker("DALI1_GROUP_ADR01"));
                // Gr-- removes the group; the marker then shows the unassigned text.
                Post("DALI1_SETGROUP_ADR01=Gr--");
                Post("DALI1_GROUP_ADR01=");
                Assert.Contains("Non affect", Marker("DALI1_GROUP_ADR01"));
            }
            finally { Post("DALI1_SETGROUP_ADR01=Gr02"); }
        }

        [Fact]
        public void DaliFailureLevelTypedInReachesTheGear()
        {
            Board.Up();
            try
            {
                // the field is posted with the Lire button of its form
                Assert.Contains(">OK<", Post("DALI2_SETNOKVALUE_ADR01=100&DALI2_NOKVALUE_ADR01="));
                Assert.Contains(">100<", Marker("DALI2_NOKVALUE_ADR01"));
            }
            finally { Post("DALI2_SETNOKVALUE_ADR01=254"); }
        }

        [Fact]
        public void DaliGroupOrFailureLevelThatDoesNotParseSendsNothing()
        {
            Board.Up();
            // Unparsable group and level values are posted with the read fields, so the markers
            // show what the gear still holds: group 3 and level 254.
            Post("DALI1_SETGROUP_ADR02=Grxx&DALI1_SETNOKVALUE_ADR02=abc&DALI1_GROUP_ADR02=&DALI1_NOKVALUE_ADR02=");
            Assert.StartsWith("<span style=\"color:#000000;\">Gr03", Marker("DALI1_GROUP_ADR02"));
            Assert.Contains(">254<", Marker("DALI1_NOKVALUE_ADR02"));
        }
    }
}
