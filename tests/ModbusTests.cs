/*
 * Runs the controller's Modbus request handling against hand-built frames and checks the replies
 * byte by byte. Each request passes through the standard function codes (device identification,
 * register reads, single and multiple register writes) or through function 0x42, which carries an
 * action word and the board title ahead of its data. The client socket and the transaction counter
 * are static and are shared by every test in the class. The constructor resets the board and the
 * configuration from the XML defaults before each test, so one test's writes do not carry over
 * into the next.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Plant;
using SelroVik;
using Xunit;

namespace Tests
{
    // Modbus TCP frames from a client on port 502, each handed to Tcpmodbusserverpgm.rechandle as the main loop does.
    public class ModbusTests
    {
        const string Title = "  8010"; // the 0x42 title of a board with both DALI lines (Board.Up)
        static TcpClient client;
        /// <summary>
        /// Transaction id, raised once per request; Ask checks that the reply echoes it, so a stale
        /// or stray reply fails the test.
        /// </summary>
        static ushort tid;

        public ModbusTests()
        {
            // Order matters: the board comes up first, then the configuration object is rebuilt
            // from XML, then its byte arrays are filled from it.
            Board.Up();
            new XML().reinitToCPclass(ref Program.Config);
            Program.Config.cpdataarraysFromclass();
        }

        static byte[] Read(int n)
        {
            byte[] b = new byte[n];
            // A stream read may return fewer bytes than asked, so the loop keeps reading until n
            // bytes have arrived; the 5 s ReceiveTimeout turns a missing reply into an exception
            // rather than a hang.
            for (int got = 0; got < n; ) got += client.GetStream().Read(b, got, n - got);
            return b;
        }

        // Puts one frame where the server's receive callback puts it, lets the main loop's step handle it, and
        // returns the reply send() wrote to the connection (from the unit id on). The connection is a local
        // socket pair in the server's slot, so port 502 stays free for a running controller.
        static byte[] Ask(byte unit, byte function, params byte[] data)
        {
            if (client == null)
            {
                // Port 0 lets the system pick a free port; the listener is needed only to accept
                // this one connection, whose server side becomes slot 0.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                client = new TcpClient("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port);
                client.ReceiveTimeout = 5000;
                Tcpmodbusserver.data[0] = new Tcpmodbusserver.serversocketdata { workingsocket = l.AcceptSocket() };
                l.Stop();
            }
            tid++;
            // The MBAP length counts the unit id and function byte plus the data, hence
            // data.Length + 2; for example, the identification request's 3 data bytes give a
            // length of 5.
            byte[] frame = new byte[] { (byte)(tid >> 8), (byte)tid, 0, 0, (byte)((data.Length + 2) >> 8), (byte)(data.Length + 2), unit, function }.Concat(data).ToArray();
            Buffer.BlockCopy(frame, 0, Tcpmodbusserver.readdatabuffer, 0, frame.Length);
            Tcpmodbusserver.readdatatohandle = frame.Length;
            Tcpmodbusserver.readdata_idxconnection = 0;
            // If the server reports nothing to handle, no reply is written and the following Read
            // waits until the timeout throws.
            if (Tcpmodbusserver.getnbdatatohandle() > 0)
            {
                Tcpmodbusserverpgm.rechandle(Tcpmodbusserver.getnbdatatohandle());
                Tcpmodbusserver.resetnbdatatohandle();
            }
            // The first four header bytes (transaction id and protocol id) must match the request;
            // bytes 4 and 5 give the length of what follows, which is returned without the header.
            byte[] head = Read(6);
            Assert.Equal(frame.Take(4), head.Take(4));
            return Read(head[4] << 8 | head[5]);
        }

        static byte[] Ask42(byte unit, ushort action, params byte[] data)
        {
            // Lays out an 0x42 request as action high byte, action low byte, the six-character
            // title, then the caller's data.
            return Ask(unit, 0x42, new byte[] { (byte)(action >> 8), (byte)action }.Concat(Encoding.ASCII.GetBytes(Title)).Concat(data).ToArray());
        }

        [Fact]
        public void Identification()
        {
            // Read Device Identification (MEI type 0x0E), basic category 1, starting at object 0.
            byte[] r = Ask(1, 0x2B, 0x0E, 0x01, 0x00);
            // The reply echoes the request, then gives conformity level 1, "more follows" 0, next
            // object 0 and an object count of 3.
            Assert.Equal(new byte[] { 1, 0x2B, 0x0E, 0x01, 1, 0, 0, 3 }, r.Take(8));
            int p = 8;
            // Each object is an id, a length and that many bytes; walking the objects this way
            // must land exactly at the end of the reply.
            for (byte id = 0; id < 3; id++)
            {
                Assert.Equal(id, r[p]);
                p += 2 + r[p + 1];
            }
            Assert.Equal(r.Length, p);
            // The last object (id 2, the revision in the standard's basic set) ends the reply with
            // "V01.1".
            Assert.Equal("V01.1", Encoding.ASCII.GetString(r, p - 5, 5));
        }

        [Fact]
        public void ReadDateAndGroupLevel()
        {
            Station.datesys = new DateTime(2024, 3, 15, 10, 20, 39);
            // Six holding registers from 0x0200 come back as 12 bytes, one date field per
            // register, with the year given as 24 for 2024.
            Assert.Equal(new byte[] { 1, 3, 12, 0, 24, 0, 3, 0, 15, 0, 10, 0, 20, 0, 4 }, Ask(1, 0x03, 0x02, 0x00, 0x00, 0x06));
            Program.Config.data.CPdaligrtp.gr[2].projchaffect = 4;
            SelroVik.Monitor.MONIdata.valinstcal[2] = 77;
            // Input register 0x0202 returns valinstcal[2], the level set for group 2.
            Assert.Equal(new byte[] { 1, 4, 2, 0, 77 }, Ask(1, 0x04, 0x02, 0x02, 0x00, 0x01));
        }

        [Fact]
        public void WriteTime()
        {
            Station.datesys = new DateTime(2024, 3, 15, 10, 20, 39);
            // Registers 0x0203 and 0x0204 hold hour and minute: 10 and 20 here.
            Assert.Equal(new byte[] { 1, 3, 4, 0, 10, 0, 20 }, Ask(1, 0x03, 0x02, 0x03, 0x00, 0x02));
            // Writing 14 and 45 to those registers sets the system date to 14:45:00 (the seconds
            // are cleared) and also sets the RTC, which the next lines read back.
            Assert.Equal(new byte[] { 1, 0x10, 0x02, 0x03, 0x00, 0x02 }, Ask(1, 0x10, 0x02, 0x03, 0x00, 0x02, 4, 0, 14, 0, 45));
            Assert.Equal(new DateTime(2024, 3, 15, 14, 45, 0), Station.datesys);
            DateTime rtc = DateTime.MinValue;
            RTC.GetTime(ref rtc);
            Assert.Equal(new DateTime(2024, 3, 15, 14, 45, 0), rtc);
        }

        [Fact]
        public void WriteDayPastMonthEnd()
        {
            // day 31 while the month is April: refused, the date stays
            Station.datesys = new DateTime(2024, 4, 15, 10, 20, 39);
            // Writing 31 to the day register in April is refused with 0x86 (0x80 | function 6) and
            // exception code 4.
            Assert.Equal(new byte[] { 1, 0x86, 4 }, Ask(1, 0x06, 0x02, 0x02, 0x00, 31));
            Assert.Equal(new DateTime(2024, 4, 15, 10, 20, 39), Station.datesys);
        }

        [Fact]
        public void ReplyPastTheFrameIsNotSent()
        {
            Station.datesys = new DateTime(2024, 3, 15, 10, 20, 39);
            Assert.Equal(new byte[] { 1, 3, 2, 0, 24 }, Ask(1, 0x03, 0x02, 0x00, 0x00, 0x01));
            // Sends with a length of 283 set on the reply frame: send must not throw, and the next
            // request must still get its own clean reply, which shows that no stray bytes reached
            // the socket.
            Tcpmodbusserver.sendframe.length = 283;
            Assert.Null(Record.Exception(() => Tcpmodbusserver.send()));
            Assert.Equal(new byte[] { 1, 3, 2, 0, 24 }, Ask(1, 0x03, 0x02, 0x00, 0x00, 0x01));
        }

        [Fact]
        public void StartAmbiance()
        {
            Program.Config.data.CPinfodata.amb.nb = 2;
            // Writing 0x0501 to register 0x0300 sets the run command to type 20, number 1; reading
            // 0x0300 back returns the same word.
            Assert.Equal(new byte[] { 1, 6, 0x03, 0x00, 0x05, 0x01 }, Ask(1, 0x06, 0x03, 0x00, 0x05, 0x01));
            Assert.Equal(20, Program.Config.eeprom.ihmrun.type);
            Assert.Equal(1, Program.Config.eeprom.ihmrun.nb);
            Assert.Equal(new byte[] { 1, 3, 2, 0x05, 0x01 }, Ask(1, 0x03, 0x03, 0x00, 0x00, 0x01));
        }

        [Fact]
        public void DaliFrameThrough0x0400()
        {
            // arc power 120 to short address 0 on line 1, then its actual level, answered in 0x0400
            Assert.Equal(new byte[] { 1, 6, 0x04, 0x00, 0x00, 120 }, Ask(1, 0x06, 0x04, 0x00, 0x00, 120));
            // Writing 0xA0 to register 0x0401 asks for the actual level; the read of 0x0400 then
            // returns 0x01 with 120, the level sent just before.
            Assert.Equal(new byte[] { 1, 6, 0x04, 0x00, 0x01, 0xA0 }, Ask(1, 0x06, 0x04, 0x00, 0x01, 0xA0));
            Assert.Equal(new byte[] { 1, 3, 2, 0x01, 120 }, Ask(1, 0x03, 0x04, 0x00, 0x00, 0x01));
        }

        [Fact]
        public void DaliFrameThrough0x42OnEachLine()
        {
            // arc power to short address 0: 100 through unit id 1 (line 1), 50 through unit id 2 (line 2)
            Assert.Equal(new byte[] { 1, 0x42, 0x30, 0x00 }.Concat(Encoding.ASCII.GetBytes(Title)), Ask42(1, 0x3000, 100, 0x00));
            Assert.Equal(new byte[] { 2, 0x42, 0x30, 0x00 }.Concat(Encoding.ASCII.GetBytes(Title)), Ask42(2, 0x3000, 50, 0x00));
            // line 1 read back through 0x0400, line 2 through 0x42 with answer
            Ask(1, 0x06, 0x04, 0x00, 0x01, 0xA0);
            Assert.Equal(new byte[] { 1, 3, 2, 0x01, 100 }, Ask(1, 0x03, 0x04, 0x00, 0x00, 0x01));
            // Action 0x3100 sends the query with an answer; the gear's 50 and a trailing 1 are
            // appended after the title.
            Assert.Equal(new byte[] { 2, 0x42, 0x31, 0x00 }.Concat(Encoding.ASCII.GetBytes(Title)).Concat(new byte[] { 50, 1 }), Ask42(2, 0x3100, 0xA0, 0x01));
        }

        [Fact]
        public void DmxDefaultValues()
        {
            // Read by reflection, since the buffer is a private static of Dmx.
            byte[] sent = (byte[])typeof(Dmx).GetField("m_dmx_senddata_i2cbuffer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // 0x0500 is slot 0 (start code), 0x0501.. the channels 1..216
            Assert.Equal(new byte[] { 1, 0x10, 0x05, 0x00, 0x00, 0x04 }, Ask(1, 0x10, 0x05, 0x00, 0x00, 0x04, 8, 0, 9, 0, 10, 0, 20, 0, 30));
            // Slot 0 (value 9) does not reach the buffer: the buffer holds one less than the first
            // channel (0), the channel count (3), then 10, 20, 30.
            Assert.Equal(new byte[] { 0, 3, 10, 20, 30 }, sent.Take(5));
            Assert.Equal(new byte[] { 1, 0x10, 0x05, 0xD8, 0x00, 0x01 }, Ask(1, 0x10, 0x05, 0xD8, 0x00, 0x01, 2, 0, 40));
            // Register 0x05D8 is 0x0500 + 216, channel 216, so the buffer starts 215, 1, 40.
            Assert.Equal(new byte[] { 215, 1, 40 }, sent.Take(3));
        }

        [Fact]
        public void ProjectDownloadStoredAndReloaded()
        {
            Program.Config.data.CPinfodata.amb.nb = 3;
            Program.Config.cpdataarraysFromclass();
            ControllerConfig.CPFileconf f = Program.Config.data.CPfileconf;
            byte[][] parts = { ControllerConfig.cpflash, ControllerConfig.cpuce, ControllerConfig.cpse };
            // Blocks per part, as ceiling divisions into 64-byte blocks: flash counts header, info
            // and structure blocks; the se part packs 64, 4 and 2 entries per block, so for
            // example 65 entries at 64 per block need 2 blocks.
            int[] blocks = { 1 + f.cpinfoblocnb + f.cpstructblocnb, f.cpstructuceblocnb, (f.cpstructseblocnb + 63) / 64 + (f.cpstructsenblocnb + 3) / 4 + (f.cpstructsecblocnb + 1) / 2 };
            byte[][] sent = parts.Select(a => (byte[])a.Clone()).ToArray();
            // The arrays are cleared and the class reloaded, so the comparisons after the download
            // can only pass if the download itself refilled them.
            foreach (byte[] a in parts) Array.Clear(a, 0, a.Length);
            new XML().reinitToCPclass(ref Program.Config);

            // Actions 0x0100 then 0x01FF put the controller into download mode, which the next
            // assertion checks.
            Ask42(1, 0x0100, 0, 0);
            Ask42(1, 0x01FF, 0, 0);
            Assert.True(ControllerConfig.datadownloading);
            ushort[] actions = { 0x0500, 0x0700, 0x0900 };
            for (int p = 0; p < 3; p++)
                for (int b = 0; b < blocks[p]; b++)
                    Assert.Equal(10, Ask42(1, actions[p], new byte[] { (byte)(b >> 8), (byte)b }.Concat(sent[p].Skip(64 * b).Take(64)).ToArray()).Length);
            // Action 0x0300 ends the download: the data is marked to be stored, and both
            // downloading and the enabled flag are off.
            Assert.Equal(0x42, Ask42(1, 0x0300, 0, 0)[1]);

            Assert.True(ControllerConfig.datadownloadtostore);
            Assert.False(ControllerConfig.datadownloading || ControllerConfig.dataenabled);
            for (int p = 0; p < 3; p++) Assert.Equal(sent[p].Take(64 * blocks[p]), parts[p].Take(64 * blocks[p]));
            // The downloaded arrays must decode without error and give back the ambiance count of
            // 3 set before the snapshot.
            Assert.Equal(0, Program.Config.cpdataarraysToclass());
            Assert.Equal(3, Program.Config.data.CPinfodata.amb.nb);
        }
    }
}
