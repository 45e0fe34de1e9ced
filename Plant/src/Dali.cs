using System;
using System.Threading;
using FenvoVik;

namespace Plant
{
    /// <summary>
    /// All members are static and shared by both DALI output lines. A Dali instance must be
    /// constructed once before any send or receive call, because the buffers are only allocated
    /// there.
    /// </summary>
    public class Dali
    {
        //Protocol dali wirin:
        public const byte DALI_CMDBUFFERSIZE = 32; //Max 32 cmd per dali frame.
        //Dali forward commands (reçue dans des trames de 5 cmd (meme format que les trame de 16 cmd), ne pas jouer avec les bits ou fu/fd) !!!:
        public const byte DALI_OFF = 0;
        public const byte DALI_UP = 1;
        public const byte DALI_DOWN = 2;
        public const byte DALI_STEP_UP = 3;
        public const byte DALI_STEP_DOWN = 4;
        public const byte DALI_RECALL_MAXLEVEL = 5;
        public const byte DALI_RECALL_MINLEVEL = 6;
        public const byte DALI_STEP_DOWNANDOFF = 7;
        public const byte DALI_ON_ANDSTEPUP = 8;
        //Dali forward special commands (reçue dans des trames de 5 cmd (meme format que les trame de 16 cmd), ne pas jouer avec les bits ou fu/fd) !!!:
        public const byte DALI_RESET = 32;
        public const byte DALI_STORE_ACTUALLEVELINDTR = 33;
        public const byte DALI_STORE_DTRASMAXLEVEL = 42;
        public const byte DALI_STORE_DTRASMINLEVEL = 43;
        public const byte DALI_STORE_DTRASFAILURELEVEL = 44;
        public const byte DALI_STORE_DTRASPOWERONLEVEL = 45;
        public const byte DALI_STORE_DTRASFADETIME = 46;
        public const byte DALI_STORE_DTRASFADERATE = 47;
        public const byte DALI_STOREDTRASSHORTADDRESS = 128;
        public const byte DALI_ENABLEWRITEMEMORY = 129;
        //Dali backward commands (reçue dans des trames de 16 cmd, ne pas jouer avec les bits ou fu/fd):
        public const byte DALI_QUERY_STATUS = 144;
        public const byte DALI_QUERY_BALLAST = 145;
        public const byte DALI_QUERY_LAMPFAILURE = 146;
        public const byte DALI_QUERY_LAMPPOWERON = 147;
        public const byte DALI_QUERY_LIMITERROR = 148;
        public const byte DALI_QUERY_RESETSTATE = 149;
        public const byte DALI_QUERY_MISSINGSHORTADDRESS = 150;
        public const byte DALI_QUERY_VERSIONNUMBER = 151;
        public const byte DALI_QUERY_CONTENTDTR = 152;
        public const byte DALI_QUERY_DEVICETYPE = 153;
        public const byte DALI_QUERY_PHSICALMINLEVEL = 154;
        public const byte DALI_QUERY_POWERFAILURE = 155;
        public const byte DALI_QUERY_ACTUALLEVEL = 160;
        public const byte DALI_QUERY_MAXLEVEL = 161;
        public const byte DALI_QUERY_MINLEVEL = 162;
        public const byte DALI_QUERY_POWERONLEVEL = 163;
        public const byte DALI_QUERY_SYSTEMFAILURELEVEL = 164;
        public const byte DALI_QUERY_FADETIMEANDRATE = 165;
        public const byte DALI_QUERY_GROUPS0TO7 = 192;
        public const byte DALI_QUERY_GROUPS8TO15 = 193;
        public const byte DALI_QUERY_RANDOMADDRESSH = 194;
        public const byte DALI_QUERY_RANDOMADDRESSM = 195;
        public const byte DALI_QUERY_RANDOMADDRESSL = 196;
        public const byte DALI_READ_MEMORYLOCATION = 197;

        // Some class members need to be initialized only once in the whole lifetime of the program...
        private static bool m_IsInitialized = false;
        //Sending from CAN bus to DALI to PXA.
        //Free objct Used to block other threads to access daliin buffer.
        private static object m_daliin_locker = new object();
        private static bool m_isdaliinreceived = false;
        private static ushort m_daliin_recdata = 0;
        public static byte daliin_recdataoverflow = 0;

        //Sending to DALI:
        //Free objct Used to block other thread to acess daliout1 buffer
        private static object m_daliout1_locker = new object();
        private static byte m_isdaliout1received = 0;
        public static byte daliout1_recdataoverflow = 0;
        private static ushort[] m_daliout1_recdata = null;
        //Free objct Used to block the receive thread while the answers are read
        private static object m_daliout1rec_locker = new object();
        /// <summary>
        /// Nonzero while a withanswer frame waits for its reply; it holds the number of commands
        /// sent. Every send, test and check on this line is refused until daliout1recframe or
        /// daliout1_reinitflagpxa clears it.
        /// </summary>
        public static byte m_isdaliout1sendbusy = 0;
        private static byte[] m_daliout1_senddata_i2cbuffer = null;
        public static byte daliout1_linkdefault = 0;
        public static byte daliout1_linkcheck = 0;
        //Sending to DALI:
        //Free objct Used to block other thread to acess daliout2 buffer
        private static object m_daliout2_locker = new object();
        private static byte m_isdaliout2received = 0;
        public static byte daliout2_recdataoverflow = 0;
        private static ushort[] m_daliout2_recdata = null;
        //Free objct Used to block the receive thread while the answers are read
        private static object m_daliout2rec_locker = new object();
        public static byte m_isdaliout2sendbusy = 0;
        private static byte[] m_daliout2_senddata_i2cbuffer = null;
        public static byte daliout2_linkdefault = 0;
        public static byte daliout2_linkcheck = 0;

        //Functions:
        public Dali()
        {
            //Some class members need to be initialized only once in the whole lifetime of the program...
            if (!m_IsInitialized)
            {
                // The flag is set first so later instances never reallocate the buffers and lose
                // data already stored in them.
                m_IsInitialized = true;
                m_daliout1_recdata = new ushort[128];
                m_daliout2_recdata = new ushort[128];
                // One count byte plus 2 bytes per command gives 65 bytes. Since nbcmd stays below
                // 32, at most 1 + 2*31 = 63 bytes are used.
                m_daliout1_senddata_i2cbuffer = new byte[2 * DALI_CMDBUFFERSIZE + 1];
                m_daliout2_senddata_i2cbuffer = new byte[2 * DALI_CMDBUFFERSIZE + 1];
            }
        }


        //Receive from CAN bus to DALI bus to PXA
        public static void daliinrecframestore(byte[] frame, byte length)
        {
            // Only 4-byte frames are accepted. The value is the 16-bit word at bytes 2 and 3, and
            // any other length is dropped silently.
            if (length != 4) return;
            //Ask for exlusive access to variable.
            lock (m_daliin_locker)
            { 
                m_daliin_recdata = BitConverter.ToUInt16(frame, 2);
                m_isdaliinreceived = true;
            }
            
        }
        /// <summary>
        /// Returns true once per stored value and clears the flag, so a second call without new
        /// input returns false and leaves data unchanged.
        /// </summary>
        public static bool daliinrecframe(ref ushort data)
        {
            // The flag is read before taking the lock so the common case of no data avoids
            // locking; the copy and the clear happen together under the lock.
            if (!m_isdaliinreceived)
                return false;
        
            //Ask for exlusive access to variable.
            lock (m_daliin_locker) 
            {
                data = m_daliin_recdata;
                m_isdaliinreceived = false;
            }
            return true;
        }
        //Send values from PXA to daliout1

        public static byte daliout1sendconf(byte OnOff)
        {
            // Returns 1 when the helper accepted the setting, and 0 when busy or when the send
            // failed.
            lock (m_daliout1_locker)
            {
                if (m_isdaliout1sendbusy != 0) return 0;
                m_daliout1_senddata_i2cbuffer[0] = OnOff;

                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT1CNF, m_daliout1_senddata_i2cbuffer, sizeof(byte)))
                    return 1;
            }

            return 0;
        }

        /// <summary>
        /// Return codes: 0 link state reported (value 2 or less), 1 line busy, 2 send failed, 3 no
        /// report before the timeout. Polling sleeps 10 ms up to timeout_10ms + 1 times, so 10
        /// gives about 110 ms.
        /// </summary>
        public static byte daliout1_test(uint timeout_10ms)
        {
            uint j = 0;

            if (m_isdaliout1sendbusy != 0) return 1;

            // 255 marks the state as not yet reported. The wait ends only when something else
            // stores 2 or less here.
            daliout1_linkdefault = 255;
            if (!I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT1TEST, m_daliout1_senddata_i2cbuffer, 0)) return 2;
            while (daliout1_linkdefault > 2 && j++ <= timeout_10ms)
            {
                Thread.Sleep(10);
            }
            if (daliout1_linkdefault <= 2) return 0;

            return 3;
        }

        public static byte daliout1_check(uint timeout_10ms)
        {
            uint j = 0;

            if (m_isdaliout1sendbusy != 0) return 1;

            daliout1_linkcheck = 255;
            if (!I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT1CHECK, m_daliout1_senddata_i2cbuffer, 0)) return 2;
            while (daliout1_linkcheck > 2 && j++ <= timeout_10ms)
            {
                Thread.Sleep(10);
            }
            if (daliout1_linkcheck <= 2) return 0;

            return 3;
        }

        public static byte daliout1sendframe_noanswer(ushort[] cmd, byte nbcmd)
        {
            // nbcmd must be 1 to 31, which keeps the 1 + 2*nbcmd byte count within the buffer and
            // within a byte.
            if (nbcmd >= DALI_CMDBUFFERSIZE) return 0;
            if (nbcmd == 0) return 0;
            lock (m_daliout1_locker)
            {
                if (m_isdaliout1sendbusy != 0) return 0;

                m_daliout1_senddata_i2cbuffer[0] = nbcmd;
                // Copies nbcmd 16-bit commands as 2*nbcmd bytes after the count byte. For example, 3
                // commands send 7 bytes.
                Buffer.BlockCopy(cmd, 0, m_daliout1_senddata_i2cbuffer, 1, nbcmd * 2);
                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT1FRAME_NOANSWER, m_daliout1_senddata_i2cbuffer, (byte)(1 + 2 * nbcmd)))
                    return nbcmd;
            }

            return 0;
        }

        ///cmd table of 16 bits data: first bit =0, next 12 bits=address, next 1 bit =0 etc.
        ///4 bits are wether set to all 0 for a command, either set to a value for use of data for each device.
        ///cmd table are arrange in 2 byte  form of bit: 0 byte1.7.6.5.4.3.2.1.0.byte2.16.15.14.13...9.8.
        ///cmd values table for dali... can be a broadcast (=0xFF) a groupscast (0x80 or 0x81) or addresscast (0x00 to 0x7F).
        /// data table can be (by dali norm)... a command or one value either 8 or 16bits.
        ///
        /// nbcmd is a value from 0 to 32-1.
        public static byte daliout1sendframe_withanswer(ushort[] cmd, byte nbcmd)
        {
            if (nbcmd >= DALI_CMDBUFFERSIZE) return 0;
            if (nbcmd == 0) return 0;
            lock (m_daliout1_locker)
            {
                if (m_isdaliout1sendbusy != 0) return 0;

                m_daliout1_senddata_i2cbuffer[0] = nbcmd;
                Buffer.BlockCopy(cmd, 0, m_daliout1_senddata_i2cbuffer, 1, nbcmd * 2);
                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT1FRAME_ANSWER, m_daliout1_senddata_i2cbuffer, (byte)(1 + 2 * nbcmd)))
                {
                    // Marks the line busy until the answer is read or the flags are reset. Without
                    // that reset, every later send on this line returns 0.
                    m_isdaliout1sendbusy = nbcmd;
                    return nbcmd;
                }
            }

            return 0;
        }
        public static void daliout1recframestore(byte[] frame, byte length)
        {
            //Minimum is 1 command (2+3=5 bytes).
            if (length < 5) return;
            if (frame == null || frame.Length < length) return;

            //Length is nb commands (on 2 bytes).
            if (length != 3 + frame[2] + frame[2]) return;
            // Payload layout is byte 2 = command count n, then n 16-bit words from byte 3, so
            // length must equal 3 + 2n. For example, 2 answers give 7 bytes.
            if (frame[2] > m_daliout1_recdata.Length) return;
            //Overerflow, probably HF forget to treat the data...
            lock (m_daliout1rec_locker)
            {
                if (m_isdaliout1received != 0) daliout1_recdataoverflow++;


                for (byte i = 0; i < frame[2]; ++i) m_daliout1_recdata[i] = BitConverter.ToUInt16(frame, 3 + i + i);
                m_isdaliout1received = frame[2];
            }
        }
        /// <summary>
        /// Copies at most data.Length answers and returns how many were copied. Reading also clears
        /// the busy flag, which reenables sending on this line.
        /// </summary>
        public static byte daliout1recframe(ref ushort[] data)
        {
            lock (m_daliout1rec_locker)
            if (m_isdaliout1received != 0)
            {
                byte k = 0;

                 
    
                for (; k < m_isdaliout1received && k < data.Length; k++) data[k] = m_daliout1_recdata[k];

                m_isdaliout1received = 0;
                m_isdaliout1sendbusy = 0;

                return k;
            }
            return 0;
        }
        /// <summary>
        /// Used after a failed send or a missing answer so the line does not stay busy forever.
        /// </summary>
        public static void daliout1_reinitflagpxa()
        {
            m_isdaliout1received = 0;
            m_isdaliout1sendbusy = 0;
        }


        //DALI

        //Send values from PXA to dali
        public static byte daliout2sendconf(byte OnOff)
        {
            lock (m_daliout2_locker)
            {
                if (m_isdaliout2sendbusy != 0) return 0;
                m_daliout2_senddata_i2cbuffer[0] = OnOff;

                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT2CNF, m_daliout2_senddata_i2cbuffer, sizeof(byte)))
                    return 1;
            }

            return 0;
        }
        //Check linkdefault usaully at startup if PXA will be in "flicking mode" (cause the light line is open or overloaded).
        public static byte daliout2_test(uint timeout_10ms)
        {
            uint j = 0;

            if (m_isdaliout2sendbusy != 0) return 1;

            daliout2_linkdefault = 255;
            if (!I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT2TEST, m_daliout2_senddata_i2cbuffer, 0)) return 2;
            while (daliout2_linkdefault > 2 && j++ <= timeout_10ms)
            {
                Thread.Sleep(10);
            }
            if (daliout2_linkdefault <= 2) return 0;

            return 3;
        }
        //Check if light lines are well plugged in.
        public static byte daliout2_check(uint timeout_10ms)
        {
            uint j = 0;

            if (m_isdaliout2sendbusy != 0) return 1;

            // 255 means not reported yet. The wait ends when a value of 2 or less is stored here.
            daliout2_linkcheck = 255;
            if (!I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT2CHECK, m_daliout2_senddata_i2cbuffer, 0)) return 2;
            while (daliout2_linkcheck > 2 && j++ <= timeout_10ms)
            {
                Thread.Sleep(10);
            }
            if (daliout2_linkcheck <= 2) return 0;

            return 3;
        }
        public static byte daliout2sendframe_noanswer(ushort[] cmd, byte nbcmd)
        {
            if (nbcmd >= DALI_CMDBUFFERSIZE) return 0;
            if (nbcmd == 0) return 0;
            lock (m_daliout2_locker)
            {
                if (m_isdaliout2sendbusy != 0) return 0;

                m_daliout2_senddata_i2cbuffer[0] = nbcmd;
                Buffer.BlockCopy(cmd, 0, m_daliout2_senddata_i2cbuffer, 1, nbcmd * 2);
                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT2FRAME_NOANSWER, m_daliout2_senddata_i2cbuffer, (byte)(1 + 2 * nbcmd)))
                    return nbcmd;
            }

            return 0;
        }

        ///cmd table of 16 bits data: first bit =0, next 12 bits=address, next 1 bit =0 etc.
        ///4 bits are wether set to all 0 for a command, either set to a value for use of data for each device.
        ///cmd table are arrange in 2 byte form of bit: 0 byte1.7.6.5.4.3.2.1.0.byte2.16.15.14.13...9.8.
        ///cmd values table for dali... can be a broadcast (=0xFF) a groupscast (0x80 or 0x81) or addresscast (0x00 to 0x7F).
        ///data table can be (by dali norm) a command or one value either 8 or 16bits.
        ///nbcmd is a value from 0 to 32-1.
        public static byte daliout2sendframe_withanswer(ushort[] cmd, byte nbcmd)
        {
            // Same frame rules as daliout1sendframe_withanswer: nbcmd 1 to 31, and the line stays
            // busy until the answer is read or the flags are reset.
            if (nbcmd >= DALI_CMDBUFFERSIZE) return 0;
            if (nbcmd == 0) return 0;
            lock (m_daliout2_locker)
            {
                if (m_isdaliout2sendbusy != 0) return 0;

                m_daliout2_senddata_i2cbuffer[0] = nbcmd;
                Buffer.BlockCopy(cmd, 0, m_daliout2_senddata_i2cbuffer, 1, nbcmd * 2);
                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DALIOUT2FRAME_ANSWER, m_daliout2_senddata_i2cbuffer, (byte)(1 + 2 * nbcmd)))
                {
                    m_isdaliout2sendbusy = nbcmd;
                    return nbcmd;
                }
            }

            return 0;
        }
        public static void daliout2recframestore(byte[] frame, byte length)
        {
            //Minimum is 1 command (2+3=5 bytes).
            if (length < 5) return;
            if (frame == null || frame.Length < length) return;

            //Length is nb commands (on 2 bytes).
            if (length != 3 + frame[2] + frame[2]) return;
            if (frame[2] > m_daliout2_recdata.Length) return;
            //Overerflow, probably HF forget to treat the data...
            lock (m_daliout2rec_locker)
            {
                if (m_isdaliout2received != 0) daliout2_recdataoverflow++;


                for (byte i = 0; i < frame[2]; ++i) m_daliout2_recdata[i] = BitConverter.ToUInt16(frame, 3 + i + i);
                m_isdaliout2received = frame[2];
            }
        }

        //Get bytes received.
        //Return: 
        //        nb byte received or 0 if no byte received.  
        public static byte daliout2recframe(ref ushort[] data)
        {
            lock (m_daliout2rec_locker)
            if (m_isdaliout2received != 0)
            {
                byte k = 0;
                for (; k < m_isdaliout2received && k < data.Length; k++) data[k] = m_daliout2_recdata[k];

                m_isdaliout2received = 0;
                m_isdaliout2sendbusy = 0;

                return k;
            }
            return 0;
        }
        public static void daliout2_reinitflagpxa()
        {
            m_isdaliout2received = 0;
            m_isdaliout2sendbusy = 0;
        }


        public static void dalireset()
        {
            //Send C# data to the uC.
            I2C.UCsendcmd(I2C.I2C_UCCMD_DALIRESET, m_daliout1_senddata_i2cbuffer, 0);
        }
        //get nb of dali equipment on one output.
        public static ushort dali_recbalgrnb(byte daliadrcode, byte dalichannel)
        {
            byte j;
            ushort[] dalisendcmd = new ushort[2];
            ushort[] dalirec = new ushort[2];
            byte[] b = new byte[2];
            
            // The special command codes 0xA0 to 0xFD are rejected here; short, group and broadcast
            // addresses are asked.
            if (daliadrcode >= 0xA0 && daliadrcode <= 0xFD) return 0x100;

            // b[0] holds the query code and b[1] the address code with its lowest bit forced to 1.
            // Both queries go in one 2-command frame.
            b[1] = (byte)(daliadrcode | 0x01);
            b[0] = DALI_QUERY_GROUPS0TO7;
            dalisendcmd[0] = BitConverter.ToUInt16(b, 0);
            b[0] = DALI_QUERY_GROUPS8TO15;
            dalisendcmd[1] = BitConverter.ToUInt16(b, 0);
  

            if (dalichannel == 0)
                j = daliout1sendframe_withanswer(dalisendcmd, 2);
            else 
                j = daliout2sendframe_withanswer(dalisendcmd, 2);

            // When the send failed the flags are cleared so the line is not left busy.
            if (j == 0)
            {
                if (dalichannel == 0)
                    daliout1_reinitflagpxa();
                else
                    daliout2_reinitflagpxa();
                return 0x200;
            }//Send error

            ushort i = 0;
            do {
                if (dalichannel == 0)
                    j = daliout1recframe(ref dalirec);
                else
                    j = daliout2recframe(ref dalirec);
  
                
                // Polls up to 20 times with 10 ms sleeps, about 200 ms, until both answers arrive.
                if (j != 2) Thread.Sleep(10);

            } while (j != 2 && ++i < 2*10);

            if (j != 2)
            {
                if (dalichannel == 0)
                    daliout1_reinitflagpxa();
                else
                    daliout2_reinitflagpxa();
                return 0x300;
            }//didn't receive answer.

        
            // A valid answer word has 0xFF in its high byte and the group bits in its low byte.
            if ((dalirec[0]&0xFF00) != 0xFF00 || (dalirec[1] & 0xFF00) != 0xFF00)
                return 0x400;//Bad answer

            j = 0;
            byte adr = 0;

            // Bits 0 to 7 of the first answer are groups 1 to 8, and the second answer gives
            // groups 9 to 16. adr keeps the highest set group, so it is only returned when exactly
            // one bit is set.
            if ((dalirec[0] & 0x0001) != 0) { ++j; adr = 1; }
            if ((dalirec[0] & 0x0002) != 0) { ++j; adr = 2; }
            if ((dalirec[0] & 0x0004) != 0) { ++j; adr = 3; }
            if ((dalirec[0] & 0x0008) != 0) { ++j; adr = 4; }
            if ((dalirec[0] & 0x0010) != 0) { ++j; adr = 5; }
            if ((dalirec[0] & 0x0020) != 0) { ++j; adr = 6; }
            if ((dalirec[0] & 0x0040) != 0) { ++j; adr = 7; }
            if ((dalirec[0] & 0x0080) != 0) { ++j; adr = 8; }

            if ((dalirec[1] & 0x0001) != 0) { ++j; adr = 9; }
            if ((dalirec[1] & 0x0002) != 0) { ++j; adr = 10; }
            if ((dalirec[1] & 0x0004) != 0) { ++j; adr = 11; }
            if ((dalirec[1] & 0x0008) != 0) { ++j; adr = 12; }
            if ((dalirec[1] & 0x0010) != 0) { ++j; adr = 13; }
            if ((dalirec[1] & 0x0020) != 0) { ++j; adr = 14; }
            if ((dalirec[1] & 0x0040) != 0) { ++j; adr = 15; }
            if ((dalirec[1] & 0x0080) != 0) { ++j; adr = 16; }

            if (j == 0) return 0;//no dali device equipments

            if (j > 1) return 17;//device address are overlaping

            return adr;
        }
        //delegates:
        public delegate byte dalirecframe_delegate(ref ushort[] data);
        public delegate byte dalisendframe_delegate(ushort[] cmd, byte nbcmd);
    }
}
