using System;
using System.Text;
using System.Threading;
using Plant;
using Xunit;

namespace Tests
{
    // The board layer's exchanges with the microcontroller and the RTC, the board stand-in loaded.
    public class BoardTests
    {
        static BoardTests() { new IO(); new I2C(); new UC(); new Dali(); }

        static void WaitFor(Func<bool> done) { for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(10); }

        [Fact]
        public void VersionExchange()
        {
            UC.versionenabled = false;
            Assert.True(I2C.UCsendcmd(I2C.I2C_UCCMD_SYSTEM_VERSION, new byte[1], 0));
            WaitFor(() => UC.versionenabled);
            Assert.True(UC.versionenabled);
            Assert.Equal("V1.0.0", Encoding.ASCII.GetString(UC.version, 0, 6));
            Assert.Equal(UC.UCTYPE_ENABLED | UC.UCTYPE_DALI1 | UC.UCTYPE_DMX, UC.type);
        }

        [Fact]
        public void RtcWriteThenRead()
        {
            byte[] r = new byte[7];
            RTC.SetTime(new DateTime(2031, 5, 17, 10, 20, 30));
            Assert.Equal(7, I2C.RTCrec(1, r, 7));
            RTC.SetTime(DateTime.Now);
            Assert.Equal(new byte[] { 0x20, 0x10, 6, 0x17, 0x05, 0x31 }, new[] { r[1], r[2], r[3], r[4], r[5], r[6] });
            Assert.True(r[0] == 0x30 || r[0] == 0x31);
        }

        [Fact]
        public void DaliQueryWithAnswer()
        {
            ushort[] rec = new ushort[6];
            Dali.daliout1_reinitflagpxa();
            // broadcast: DTR 0x42 stored as failure level and queried, then 254 again
            ushort[] words = { 0xA342, 0xFF2C, 0xFFA4, 0xA3FE, 0xFF2C, 0xFFA4 };
            Assert.Equal(6, Dali.daliout1sendframe_withanswer(words, 6));
            WaitFor(() => Dali.daliout1recframe(ref rec) != 0);
            Assert.Equal(new ushort[] { 0, 0, 0xFF42, 0, 0, 0xFFFE }, rec);
            Assert.Equal(0, Dali.m_isdaliout1sendbusy);
        }

        // The link check of line 1 waits for its own report: the link state the test reported stays as it was.
        [Fact]
        public void DaliCheckKeepsTheTestReport()
        {
            Dali.daliout1_reinitflagpxa();
            Assert.Equal(0, Dali.daliout1_test(50));
            Dali.daliout1_check(5);
            Assert.Equal(0, Dali.daliout1_linkdefault);
        }

        // Two callers queue a frame at the same time: each one the bus layer reports sent is answered.
        [Fact]
        public void ConcurrentSendsAreEachAnswered()
        {
            for (int i = 0; i < 400; i++)
            {
                bool version = false;
                UC.versionenabled = false;
                Dali.daliout1_reinitflagpxa();
                Barrier b = new Barrier(2);
                Thread t = new Thread(() => { b.SignalAndWait(); version = I2C.UCsendcmd(I2C.I2C_UCCMD_SYSTEM_VERSION, new byte[1], 0); });
                t.Start();
                b.SignalAndWait();
                byte test = Dali.daliout1_test(50);
                t.Join();
                if (version) WaitFor(() => UC.versionenabled);
                Assert.NotEqual(3, test);
                Assert.Equal(version, UC.versionenabled);
            }
        }

        // A query and a frame without answer sent at the same time on line 1 (the web pages and the main loop):
        // the query is answered for itself (a level, never the 0xFFFF of the other frame's ballast query).
        [Fact]
        public void ConcurrentDaliFramesStayApart()
        {
            ushort[] rec = new ushort[1];
            for (int i = 0; i < 200; i++)
            {
                byte sent = 0;
                Dali.daliout1_reinitflagpxa();
                Barrier b = new Barrier(2);
                Thread t = new Thread(() => { b.SignalAndWait(); sent = Dali.daliout1sendframe_withanswer(new ushort[] { 0x01A0 }, 1); });
                t.Start();
                b.SignalAndWait();
                Dali.daliout1sendframe_noanswer(new ushort[] { 0x0391 }, 1);
                t.Join();
                rec[0] = 0;
                if (sent != 0) WaitFor(() => Dali.daliout1recframe(ref rec) != 0);
                Assert.NotEqual(0xFFFF, rec[0]);
            }
        }

        // The bus thread serves the KNX buffers as it does the RTC ones; no KNX device answers on this board.
        [Fact]
        public void KnxCallsReturn()
        {
            int got = 0;
            Thread t = new Thread(() => { I2C.KNXsend(new byte[] { 1, 2 }, 2); got = I2C.KNXrec(new byte[4], 4); }) { IsBackground = true };
            t.Start();
            Assert.True(t.Join(2000));
            Assert.Equal(-1, got);
        }

        // Sydney (33°52' S, 151°12' E; east is negative) at UTC+10 on the December solstice: the long day of
        // the southern summer, sunrise about 04:42 and sunset about 19:06.
        [Fact]
        public void SouthernSummerSolstice()
        {
            DateTime date = new DateTime(2031, 12, 21);
            ASTROSUNTIME sun = new ASTROSUNTIME();
            astro.astrocalc(-(33 * 60 + 52), -(151 * 60 + 12), 10, ref date, ref sun);
            Assert.InRange(60 * sun.risehour + sun.risemin, 4 * 60 + 32, 4 * 60 + 52);
            Assert.InRange(60 * sun.downhour + sun.downmin, 18 * 60 + 56, 19 * 60 + 16);
        }
    }
}
