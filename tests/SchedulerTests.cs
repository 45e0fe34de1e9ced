/*
 * Drives the lighting scheduler second by second and minute by minute on small projects, then
 * checks fixture values, DALI group levels and run states. Project builds a configuration from the
 * XML defaults, lets the test change it, writes it to a file and reads it back into a fresh
 * ControllerConfig, so every test also exercises the file round trip. Second and Minute repeat the
 * main loop's periodic steps in its order, and Command issues a run command the way the panel
 * does. The eeprom path is pointed at a temporary file for the test and put back by Dispose.
 */
using System;
using System.IO;
using Plant;
using SelroVik;
using Xunit;

namespace Tests
{
    // The scheduler on small projects written and read back by the program's own writer and reader,
    // driven each second, minute and midnight as the main loop of Program.Main drives it.
    public class SchedulerTests : IDisposable
    {
        static readonly string Dat = Path.Combine(Path.GetTempPath(), "SchedulerTests.CP.dat");
        /// <summary>
        /// The eeprom path as it was before any test changed it; Dispose restores it.
        /// </summary>
        readonly string eeprom = ControllerConfig.CPDATA_EEPROM.pathEepromFile;

        public void Dispose() => ControllerConfig.CPDATA_EEPROM.pathEepromFile = eeprom;

        static Monitor.MONIProjval[] P => Monitor.MONIdata.projdata;

        // Fixtures of one channel; colours 1 and 2 are 80 and 20; ambiance a sets fixtures 0 and 1 to
        // colour a + 1 with a fade of prog seconds; DALI groups 0 and 1 follow fixtures 0 and 1.
        static ControllerConfig Project(ushort prog, Action<ControllerConfig> set)
        {
            // Sends eeprom writes to a temporary file instead of the controller's own.
            ControllerConfig.CPDATA_EEPROM.pathEepromFile = Path.Combine(Path.GetTempPath(), "SchedulerTests.eeprom");
            new Monitor();
            new Monitor.MONIdata();
            Program.MODULO_DALI1 = true;
            Program.Config = new ControllerConfig();
            new XML().reinitToCPclass(ref Program.Config);
            ControllerConfig c = Program.Config;
            c.data.CPinfodata.projtype.nb = 1;
            c.data.CPprojset.projtypechannelsnb[0] = 1;
            c.data.CPprojcolor[1].value[0] = 80;
            c.data.CPprojcolor[2].value[0] = 20;
            c.data.CPinfodata.amb.nb = 2;
            for (int a = 0; a < 2; a++)
            {
                // projvalid is a fixture bit mask: 3 selects fixtures 0 and 1.
                c.data.CPamb[a].projvalid[0] = 3;
                // Ambiance a uses colour a + 1 on both fixtures, so ambiance 0 gives 80 and
                // ambiance 1 gives 20.
                c.data.CPamb[a].proj[0] = c.data.CPamb[a].proj[1] = (byte)(a + 1);
                c.data.CPamb[a].prog = prog;
                c.data.CPdaligrtp.gr[a].projchaffect = (byte)(4 * (a + 1));
            }
            set(c);
            c.cpdataarraysFromclass();
            File.Delete(Dat);
            c.fileFromcparrays(Dat);
            Program.Config = new ControllerConfig();
            // Clears the flash and se arrays, so after the read everything comes from the file
            // rather than from what was left in memory.
            Array.Clear(ControllerConfig.cpflash, 0, ControllerConfig.cpflash.Length);     // read as after a restart
            Array.Clear(ControllerConfig.cpse, 0, ControllerConfig.cpse.Length);
            Program.Config.fileTocparrays(Dat);
            // cpdataarraysToclass returns 0 when the arrays read back from the file decode into
            // the class.
            Assert.Equal(0, Program.Config.cpdataarraysToclass());
            return Program.Config;
        }

        static ControllerConfig.CPRUN Run(byte type, byte nb) => new ControllerConfig.CPRUN { type = type, nb = nb };

        static ControllerConfig.TimeSlot Step(byte h, byte min, byte type, byte nb) => new ControllerConfig.TimeSlot { h = h, min = min, run = Run(type, nb) };

        static void Command(byte type, byte nb)
        {
            Program.Config.eeprom.ihmrun = Run(type, nb);
            // Passes the command on at once, as a panel press does, instead of waiting for the
            // next minute block.
            Monitor.moni_runcmd(ref Program.Config.eeprom.ihmrun, ref Monitor.MONIdata.dayrunning.def[0], false);
        }

        // The once-a-second block of the main loop.
        static void Second()
        {
            ControllerConfig c = Program.Config;
            for (byte t = 0; t < 32; t++)
            {
                Monitor.MONITORshare.detectvaluevalid[t] = Monitor.moni_getdetectvalue(t, ref Monitor.MONITORshare.detectvalue[t]);
                // The run state is copied before conditions run, so the comparison further down
                // can find which fixtures changed during this second.
                Monitor.MONITORshare.rundatatemp[t] = Monitor.MONIdata.rundata[t];
                if (Monitor.MONIdata.timeforce[t] != 0) Monitor.MONIdata.timeforce[t]--;
            }
            // Type 36 is a condition list: each non-zero entry is a 1-based condition number,
            // evaluated for every fixture (0xFF).
            if (Monitor.MONIdata.globalrun.type == 36)
            {
                foreach (byte cond in c.data.CPcondlist[Monitor.MONIdata.globalrun.nb].cond)
                    if (cond != 0) Monitor.moni_condhandle((byte)(cond - 1), 0xFF);
            }
            else
            {
                // Otherwise each fixture running a type 32 condition evaluates that condition, but
                // only when the condition's projvalid covers that fixture.
                for (byte t = 0; t < 32; t++)
                    if (c.eeprom.monirun[t].type == 32 && ControllerConfig.CP_romisprojvalid(ref c.data.CPcond[c.eeprom.monirun[t].nb].projvalid, t) != 0)
                        Monitor.moni_condhandle(c.eeprom.monirun[t].nb, t);
            }
            // A fixture whose run type or number changed during this second starts its new
            // ambiance here.
            for (byte t = 0; t < 32; t++)
                if (Monitor.MONIdata.rundata[t].type != Monitor.MONITORshare.rundatatemp[t].type || Monitor.MONIdata.rundata[t].nb != Monitor.MONITORshare.rundatatemp[t].nb)
                    Monitor.moni_ambdynnew(t, Monitor.MONIdata.rundata[t]);
            Monitor.moni_majdatascndynprojs();
            for (byte t = 0; t < 32; t++) Monitor.moni_calcvalues(t);
            Monitor.moni_calcgrvalues();
        }

        // The minute block of the main loop at time t, with the midnight sun computation.
        static void Minute(DateTime t)
        {
            // The day is compared before datesys is overwritten, so the sun times are computed
            // only when the day changes.
            bool midnight = Station.datesys.Day != t.Day;
            Station.datesys = t;
            Program.Config.eeprom.date_chgthiveteeactualize(ref Program.Config);
            // The sun times are computed for the new day before calminhandle, so that day's
            // calendar steps can use them.
            if (midnight) astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
            Monitor.moni_calminhandle(ref Program.Config.eeprom.ihmrun);
        }

        // DALI group 0 level (what the program sends) after each of n seconds.
        static byte[] Group0(int n)
        {
            byte[] l = new byte[n];
            for (int i = 0; i < n; i++) { Second(); l[i] = Monitor.MONIdata.valinstcal[0]; }
            return l;
        }

        // Sends line 1's frames of the second as the main loop does, then asks the gear at address 0 (group 0) its level.
        static byte Gear0()
        {
            bool overflow = false;
            byte sent = 0;
            ushort[] rec = new ushort[1];
            Program.daliframeprojdatasend(1, 1, ref overflow, ref sent);
            for (int i = 0; i < 200 && Dali.m_isdaliout1sendbusy != 0; i++) System.Threading.Thread.Sleep(10);
            // Queries the gear at address 0 for its actual level, then waits up to 2 s for the
            // answer.
            Dali.daliout1sendframe_withanswer(new ushort[] { 0x01A0 }, 1);
            for (int i = 0; i < 200 && Dali.daliout1recframe(ref rec) == 0; i++) System.Threading.Thread.Sleep(10);
            return (byte)rec[0];
        }

        [Fact]
        public void DayCalendarFadesFromOneAmbianceToTheOther()
        {
            Board.Up();
            new UC();
            new Dali();
            Project(4, c =>
            {
                c.data.CPinfodata.calday.nb = 1;
                c.data_se.calday[0].def[0] = Step(8, 0, 20, 0);
                c.data_se.calday[0].def[1] = Step(20, 0, 20, 1);
            });
            // Run type 16 with day calendar 0, whose steps are 8:00 for ambiance 0 and 20:00 for
            // ambiance 1.
            Program.Config.eeprom.ihmrun = Run(16, 0);
            Minute(new DateTime(2031, 6, 10, 7, 59, 0));
            Assert.Equal(new byte[] { 0 }, Group0(1));
            Minute(new DateTime(2031, 6, 10, 8, 0, 0));
            // The fade of 4 s climbs to 204, which is the colour value 80 scaled as 80 × 255 /
            // 100, in four equal steps: 51, 102, 153, 204.
            Assert.Equal(new byte[] { 51, 102, 153, 204, 204 }, Group0(5));
            Assert.Equal(204, Gear0());
            Minute(new DateTime(2031, 6, 10, 20, 0, 0));
            // From 204 down to 51 (20 × 255 / 100) over the same 4 s; the gear at address 0 then
            // reports the level the program sent.
            Assert.Equal(new byte[] { 166, 127, 88, 51, 51 }, Group0(5));
            Assert.Equal(51, Gear0());
            Assert.Equal(Run(20, 1), Program.Config.eeprom.monirun[1]);
        }

        [Fact]
        public void AmbianceListGivesEachFixtureItsLastAmbiance()
        {
            // five lists: the count is not a multiple of 4; list 4 holds ambiances 1 then 2, ambiance 2 only on fixture 1
            Project(0, c =>
            {
                c.data.CPinfodata.amblist4.nb = 5;
                c.data.CPamblist[4].amb[0] = 1;
                c.data.CPamblist[4].amb[1] = 2;
                c.data.CPamb[1].projvalid[0] = 2;
            });
            // Type 24 runs ambiance list 4; each fixture keeps the last ambiance in the list that
            // covers it, so fixture 0 stays on ambiance 0 (80) and fixture 1 ends on ambiance 1
            // (20).
            Command(24, 4);
            Second();
            Assert.Equal(new[] { Run(20, 0), Run(20, 1) }, new[] { Monitor.MONIdata.rundata[0], Monitor.MONIdata.rundata[1] });
            Assert.Equal(new byte[] { 80, 20 }, new[] { P[0].valinstaftermodify[0], P[1].valinstaftermodify[0] });
        }

        [Fact]
        public void SequenceWaitsFadesAndLoops()
        {
            // fade 2 s, ambiance 1, wait 3 s, ambiance 2, wait 3 s, back to step 0
            Project(0, c =>
            {
                c.data.CPinfodata.scndyn.nb = 1;
                c.data.CPscndyn[0].projvalid[0] = 1;
                new ushort[] { 0x1002, 0x2001, 0x3003, 0x2002, 0x3003, 0x4000 }.CopyTo(c.data.CPscndyn[0].cmd, 0);
            });
            // Type 28 starts sequence 0. The first second shows 40, half of the 2 s fade toward
            // 80; each 3 s wait holds a level, and the last step loops back, so the values rise
            // toward 80 again.
            Command(28, 0);
            byte[] l = new byte[8];
            for (int i = 0; i < 8; i++) { Second(); l[i] = P[0].valinst[0]; }
            Assert.Equal(new byte[] { 40, 80, 80, 50, 20, 20, 50, 80 }, l);
            // While the sequence loops, fixture 0 still reports the sequence as its run.
            Assert.Equal(Run(28, 0), Monitor.MONIdata.rundata[0]);
        }

        [Fact]
        public void ConditionListFollowsADetectorAndANewListRestartsTheFilters()
        {
            // condition 41 (number 40): detector > 50 for 3 s gives ambiance 1, detector <= 50 gives ambiance 2
            Project(0, c =>
            {
                c.data.CPcaptarray.cpcapt[0].id = 0x40;
                c.data.CPinfodata.cond.nb = 41;
                ControllerConfig.CPCOND k = c.data.CPcond[40];
                k.projvalid[0] = 1;
                k.cbase[0].capt1 = 0x41; k.cbase[0].opnum = 0x20; k.cbase[0].consigne1 = 50; k.cbase[0].tfiltrage = 3; k.cbase[0].run = Run(20, 0); k.cbase[0].modif = 0x80;
                k.cbase[1].capt1 = 0x41; k.cbase[1].opnum = 0x50; k.cbase[1].consigne1 = 50; k.cbase[1].run = Run(20, 1); k.cbase[1].modif = 0x80;
                c.data.CPinfodata.condlist4.nb = 2;
                c.data.CPcondlist[0].cond[0] = c.data.CPcondlist[1].cond[0] = 41;
            });
            // Type 36 runs condition list 0. A reading of 20 is at or below 50, so ambiance 1
            // (colour 20) applies at once.
            Command(36, 0);
            Monitor.MONIdata.captvalue[8] = 20;
            Second();
            Assert.Equal(20, P[0].valinstaftermodify[0]);
            Monitor.MONIdata.captvalue[8] = 70;
            // After 70 has been read for only one second, the 3 s filter still holds the result at
            // 20.
            Second();
            Assert.Equal(20, P[0].valinstaftermodify[0]);
            // Switching to list 1, which holds the same condition 41, gives 80 after a single
            // second.
            Command(36, 1);
            Second();
            Assert.Equal(80, P[0].valinstaftermodify[0]);
        }

        [Fact]
        public void MidnightPlacesTheSunsetStepAndSummerTimeMovesTheClock()
        {
            Board.Up();
            Project(0, c =>
            {
                c.data.CPinfodata.calday.nb = 1;
                c.data_se.calday[0].def[0] = Step(0xE0, 30, 20, 0);     // 30 min after sunset
                c.data_se.calday[0].def[1] = Step(23, 59, 20, 1);
            });
            ControllerConfig.CPDATA_EEPROM e = Program.Config.eeprom;
            e.ihmrun = Run(16, 0);
            // Latitude and longitude in minutes of arc: 48°51' and 2°21'.
            Station.latitude = 48 * 60 + 51;
            Station.longitude = -(2 * 60 + 21);      // east is negative for astrocalc
            Station.UTC = 2;
            Station.datesys = new DateTime(2031, 6, 20, 23, 59, 0);
            Minute(new DateTime(2031, 6, 21, 0, 0, 0));
            // Crossing midnight computes sunset; the calendar step meant for 30 minutes after
            // sunset is then placed at sunset plus 30 minutes.
            int down = 60 * Station.suntime.downhour + Station.suntime.downmin;
            Assert.InRange(down, 21 * 60 + 50, 22 * 60 + 5);
            Assert.Equal(down + 30, 60 * Monitor.MONIdata.dayrunning.def[0].h + Monitor.MONIdata.dayrunning.def[0].min);

            // With the clock change enabled and a UTC offset of 1, reaching 2:00 on the last
            // Sunday of March moves the clock to 3:00 and raises Station.UTC to 2.
            e.uce.chgthourenable = (byte)ControllerConfig.CPCHGTHIVETE_DEF;
            e.uce.location.UTCoffset = 1;
            Station.UTC = 1;
            Station.datesys = new DateTime(2031, 3, 30, 1, 59, 0);
            Minute(new DateTime(2031, 3, 30, 2, 0, 0));
            Assert.Equal(new DateTime(2031, 3, 30, 3, 0, 0), Station.datesys);
            Assert.Equal(2, Station.UTC);
            Assert.Equal(ControllerConfig.CPCHGTHIVETE_TOETEMASK, e.hivete[3]);
        }

        [Fact]
        public void ProjectRoundTripKeepsCwAmbiancesScreenLinesAndOddListCounts()
        {
            Project(0, c =>
            {
                // Although the second DALI line's count is 0, its group data must still survive
                // the write and the read.
                c.data.CPinfodata.daligrtp2.nb = 0;     // as a project without a second DALI line
                c.data.CPdaligrtp2.gr[3].projchaffect = 9;
                c.data.CPinfodata.amblist4.nb = 5;
                // Each list count of 5 is not a multiple of 4; index 15 is the last entry of a
                // list, checking that the final partial block is written and read back.
                c.data.CPamblist[4].amb[15] = 2;
                c.data.CPinfodata.condlist4.nb = 3;
                c.data.CPcondlist[2].cond[15] = 7;
                c.data.CPinfodata.ambcw.nb = 3;
                c.data.CPambcw[2].projnb = 5;
                c.data.CPambcw[2].progtime = 1234;
                c.data_sen.ambcw[2].getNameFromstr("cw three");
                c.data.CPinfodata.screenline.nb = 5;
                c.data.CPscreenline[4].data[31] = 0x0104;
            });
            ControllerConfig r = Program.Config;
            Assert.Equal(9, r.data.CPdaligrtp2.gr[3].projchaffect);
            Assert.Equal(2, r.data.CPamblist[4].amb[15]);
            Assert.Equal(7, r.data.CPcondlist[2].cond[15]);
            Assert.Equal(new[] { 3, 5 }, new int[] { r.data.CPinfodata.ambcw.nb, r.data.CPinfodata.screenline.nb });
            Assert.Equal(5, r.data.CPambcw[2].projnb);
            Assert.Equal(1234, r.data.CPambcw[2].progtime);
            Assert.Equal(0x0104, r.data.CPscreenline[4].data[31]);
            Assert.Equal(32, r.data.CPscreenline[0].data[0]);
            Assert.StartsWith("cw three", System.Text.Encoding.ASCII.GetString(r.data_sen.ambcw[2].name));
        }
    }
}
