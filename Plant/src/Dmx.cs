/*
 * Dmx sends DMX setup data and frame data to a microcontroller over I2C, using a static send
 * buffer that every instance shares. The constructor allocates the buffers only on the first
 * construction, so at least one Dmx must be created before any send method runs. Each send method
 * takes m_dmx_locker, returns 0 if m_isdmxsendbusy is nonzero, fills the buffer and passes it to
 * I2C.UCsendcmd. The busy flag is public, and this class only clears it, in dmx_reinitflagpxa.
 */
using System;
using FenvoVik;

namespace Plant
{
    public class Dmx
    {
        //Protocol dmx wirin:
        public const byte DMX_CMDBUFFERSIZE = 244;
        public const byte DMX_CHANNELSNB = 216;
        public const byte DMX_GROUPSNB = 90;

        private static bool m_IsInitialized = false;

        //Sending PXA to DMX:
        //Free object Used to block other thread to acess dmxout buffers.
        private static object m_dmx_locker = new object();

        private static byte m_isdmxreceived = 0;
        public static byte dmx_recdataoverflow = 0;
        private static ushort[] m_dmx_recdata = null;
        public static byte m_isdmxsendbusy = 0;
        private static byte[] m_dmx_senddata_i2cbuffer = null;
        public static byte dmx_linkdefault = 0;
        public static byte dmx_linkcheck = 0;

        //Functions:
        public Dmx()
        {
            //Some class members need to be initialized only once in the whole lifetime of the program...
            if (!m_IsInitialized)
            {
                m_IsInitialized = true;
                m_dmx_recdata = new ushort[DMX_CMDBUFFERSIZE];
                // The largest payload is the channel frame: 1 start code + 27 program bytes + 216
                // channels = 244 bytes. The buffer holds one byte more than that.
                m_dmx_senddata_i2cbuffer = new byte[1 + DMX_CMDBUFFERSIZE];
            }
        }


        //Send values PXA to dmx.
        public static byte dmxsend_defaultvalues(byte index, byte[] data, byte datanb)
        {
            // The sum is computed as an int, so a datanb of 255 gives 257 and is rejected rather
            // than wrapping. The largest accepted datanb is 242, which sends 244 bytes.
            if (datanb + 2 > DMX_CMDBUFFERSIZE) return 0;
            lock (m_dmx_locker)
            {
                if (m_isdmxsendbusy != 0) return 0;

                // Payload layout: [index][count][count data bytes].
                m_dmx_senddata_i2cbuffer[0] = index;
                m_dmx_senddata_i2cbuffer[1] = datanb;
                Buffer.BlockCopy(data, 0, m_dmx_senddata_i2cbuffer, 2, datanb);
                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DMXCHANNELSDEFAULTVALUES, m_dmx_senddata_i2cbuffer, (byte)(datanb + 2)))
                    return datanb;
            }

            // A busy flag, an oversized count or a failed I2C send all give 0. A successful send
            // with datanb 0 also returns 0.
            return 0;
        }

        public static byte dmxsend_confgroups(byte index, byte[] data, byte datanb)
        {
            if (datanb + 2 > DMX_CMDBUFFERSIZE) return 0;
            lock (m_dmx_locker)
            {
                if (m_isdmxsendbusy != 0) return 0;

                m_dmx_senddata_i2cbuffer[0] = index;
                m_dmx_senddata_i2cbuffer[1] = datanb;
                Buffer.BlockCopy(data, 0, m_dmx_senddata_i2cbuffer, 2, datanb);
                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DMXCHANNELSGROUPS, m_dmx_senddata_i2cbuffer, (byte)(datanb + 2)))
                    return datanb;
            }

            return 0;

        }

        public static byte dmxsend_groupsvalues(byte[] dataprog, byte[] groupsvalue)
        {
            lock (m_dmx_locker)
            {
                if (m_isdmxsendbusy != 0) return 0;

                // Payload is 12 program bytes followed by 90 group values, 102 bytes in all. Sizes
                // are not checked, so shorter arrays make Buffer.BlockCopy throw while the lock is
                // held.
                Buffer.BlockCopy(dataprog, 0, m_dmx_senddata_i2cbuffer, 0, 12);
                Buffer.BlockCopy(groupsvalue, 0, m_dmx_senddata_i2cbuffer, 12, DMX_GROUPSNB);
                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DMXGROUPSVALUES, m_dmx_senddata_i2cbuffer, (byte)( 12 + DMX_GROUPSNB)))
                        return 1;
            }
            return 0;
        }

        public static byte dmxsend_channelsvalues(byte startcode, byte[] dataprog, byte[] channelsvalue)
        {
            lock (m_dmx_locker)
            {
                if (m_isdmxsendbusy != 0) return 0;

                // Start code at offset 0, 27 program bytes at offsets 1 to 27, and 216 channel
                // values at offsets 28 to 243.
                m_dmx_senddata_i2cbuffer[0] = startcode;
                Buffer.BlockCopy(dataprog, 0, m_dmx_senddata_i2cbuffer, 1, 27);
                Buffer.BlockCopy(channelsvalue, 0, m_dmx_senddata_i2cbuffer, 28, DMX_CHANNELSNB);
                if (I2C.UCsendcmd(I2C.I2C_UCCMD_DMXFRAME216VALUES, m_dmx_senddata_i2cbuffer, (byte)(28 + DMX_CHANNELSNB)))
                    return 1;
            }
            return 0;
        }


        //Rearm after a timeout from waiting for an answer.
        public static void dmx_reinitflagpxa()
        {
    
            // Both flags are cleared without taking m_dmx_locker.
            m_isdmxreceived = 0;
            m_isdmxsendbusy = 0;
    
        }

        /// <summary>
        /// A zero-length payload is sent, so the buffer contents are ignored.
        /// </summary>
        public static void dmxreset()
        {
            //Send C# data to the uC.
            I2C.UCsendcmd(I2C.I2C_UCCMD_DMXRESET, m_dmx_senddata_i2cbuffer, 0);
        }

        //delegates:
        public delegate byte dmxrecframe_delegate(ref ushort[] data);
        public delegate byte dmxsendframe_delegate(ushort[] cmd, byte nbcmd);
    }


}
