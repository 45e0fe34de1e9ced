/*
 * Runs request-and-reply exchanges on one of two output channels: a channel number of 2 selects
 * the second set of Dali send and receive calls, and any other value selects the first. Each
 * exchange that expects replies sends a batch of 16-bit frames, waits, then polls the receive call
 * until it reports exactly the number of frames sent, giving up after a bounded number of tries.
 * dalinstalladd queries a given address and sends a fixed frame sequence. It then calls
 * dali_dichoadr, which binary-searches a 24-bit range through repeated dalisearchadr probes, and
 * assigns the new address if a device is found. dalicaptidentify and dalicaptversion read memory
 * bytes from a device at a given address, then check the replies or format them into caller
 * buffers.
 */
using Plant;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SelroVik
{
    /// <summary>
    /// Holds only static methods and no fields, so calls share no state in this class and every
    /// method takes the channel number as a parameter.
    /// </summary>
    public class Daliweb
    {
        /// <summary>
        /// Sends nbcmd frames on the chosen channel and fills dalidatarec with the replies; nothing
        /// is returned, so a caller can judge failure only from the reply contents. When the send
        /// reports zero, no receive call writes dalidatarec and it stays as cleared here.
        /// </summary>
        public static void readDALI_data(byte channelnb, ushort[] dalidatasend, ref ushort[] dalidatarec, byte nbcmd)
        {
            byte dans;
            if (channelnb == 2)
            {
                dans = Dali.daliout2sendframe_withanswer(dalidatasend, nbcmd);
            }
            else
            {
                dans = Dali.daliout1sendframe_withanswer(dalidatasend, nbcmd);
            }
            // Clears only the first nbcmd entries, so dalidatarec must hold at least nbcmd elements.
            for (int i = 0; i < nbcmd; i++)
            {
                dalidatarec[i] = 0;
            }
            if (dans != 0)
            {
                // Polling allows 30 + 6 * nbcmd tries with a 5 ms pause after each miss; for nbcmd
                // = 2 that is 42 tries, about 210 ms of sleeping at most.
                int timeout = 0;
                do
                {
                    if (channelnb == 2)
                    {
                        dans = Dali.daliout2recframe(ref dalidatarec);
                    }
                    else
                    {
                        dans = Dali.daliout1recframe(ref dalidatarec);
                    }
                    if (dans != nbcmd)
                    {
                        Thread.Sleep(5);
                    }
                    timeout++;
                }
                while ((dans != nbcmd) && (timeout < (30 + (nbcmd * 6))));
                // When the reply count never matched, the channel's reinit call runs and a 10 ms
                // pause follows, the same recovery used below when the send itself reports zero.
                if (dans != nbcmd)
                {
                    if (channelnb == 2)
                    {
                        Dali.daliout2_reinitflagpxa();
                    }
                    else
                    {
                        Dali.daliout1_reinitflagpxa();
                    }
                    Thread.Sleep(10);
                }
            }
            else
            {
                if (channelnb == 2)
                {
                    Dali.daliout2_reinitflagpxa();
                }
                else
                {
                    Dali.daliout1_reinitflagpxa();
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Returns 1 when the search finds a device and the new address is sent. Returns 0 when the
        /// address is out of range, when the first query gets no reply or a reply of 0xFFFF, or
        /// when the search fails. newadr must be below ControllerConfig.CPDALI_BAL_NB.
        /// </summary>
        public static byte dalinstalladd(byte dalioutnb, byte newadr)
        {
            Dali.dalisendframe_delegate dalisendwithanswer = null;
            Dali.dalisendframe_delegate dalisendnoanswer = null;
            Dali.dalirecframe_delegate dalirec = null;
            ushort[] dalidatasend = new ushort[4];
            ushort[] dalidatarec = new ushort[4];
            byte[] byte2Array = new byte[2];
            byte dans;
            int retour;
            if (newadr >= ControllerConfig.CPDALI_BAL_NB)
            {
                return 0;
            }
            if (dalioutnb == 2)
            {
                dalisendwithanswer = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer);
                dalisendnoanswer = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_noanswer);
                dalirec = new Dali.dalirecframe_delegate(Dali.daliout2recframe);
            }
            else
            {
                dalisendwithanswer = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer);
                dalisendnoanswer = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_noanswer);
                dalirec = new Dali.dalirecframe_delegate(Dali.daliout1recframe);
            }
            // On a little-endian machine this puts 2 * newadr + 1 in the frame's high byte and
            // DALI_QUERY_BALLAST in its low byte; for newadr = 5 the high byte is 0x0B.
            byte2Array[1] = (byte) ((newadr + newadr) + 1);
            byte2Array[0] = Dali.DALI_QUERY_BALLAST;
            dalidatasend[0] = BitConverter.ToUInt16(byte2Array, 0);
            dans = dalisendwithanswer(dalidatasend, 1);
            int timeout = 0;
            // The 20 ms pause runs even when the send reports zero, before the early return.
            Thread.Sleep(20);
            if (dans == 0)
            {
                return 0;
            }
            // Up to 20 receive tries with 5 ms between misses, roughly 100 ms, waiting for exactly
            // one reply.
            do
            {
                dans = dalirec(ref dalidatarec);
                if (dans != 1)
                {
                    Thread.Sleep(5);
                }
                timeout++;
            }
            while ((dans != 1) && (timeout < 20));
            if (dans != 1)
            {
                return 0;
            }
            // A reply of 0xFFFF ends the procedure with 0 before any of the fixed frames below are
            // sent.
            if (dalidatarec[0] == 0xffff)
            {
                return 0;
            }
            // The fixed four-frame sequence goes out without waiting for replies, and the 400 ms
            // pause follows before the search starts.
            dalidatasend[0] = 0xa5ff;
            dalidatasend[1] = 0xa5ff;
            dalidatasend[2] = 0xa700;
            dalidatasend[3] = 0xa700;
            dalisendnoanswer(dalidatasend, 4);
            Thread.Sleep(400);
            // The search starts with a lower bound of 0, so the full range up to 0xFFFFFF is
            // covered; the address it writes to adr is not used after the call, only whether the
            // result is 1.
            uint adr = 0;
            retour = dali_dichoadr(dalioutnb, ref adr);
            if (retour == 1)
            {
                // The byte order here is the reverse of the query above: 0xB7 goes in the high
                // byte and 2 * newadr + 1 in the low byte, so newadr = 5 gives 0xB70B.
                byte2Array[1] = 0xb7;
                byte2Array[0] = (byte) ((newadr + newadr) + 1);
                dalidatasend[0] = BitConverter.ToUInt16(byte2Array, 0);
                dalidatasend[1] = 0xab00;
                dalidatasend[2] = 0xa100;
                dalisendnoanswer(dalidatasend, 3);
                Thread.Sleep(100);
                dans = 1;
            }
            else
            {
                // Without a found device only the two closing frames go out, the same two that end
                // the success branch.
                dalidatasend[0] = 0xab00;
                dalidatasend[1] = 0xa100;
                dalisendnoanswer(dalidatasend, 2);
                Thread.Sleep(100);
                dans = 0;
            }
            return dans;
        }

        /// <summary>
        /// Probes whether any device answers for the 24-bit address adresse, returning 0, 1, 2 or 3
        /// as set out below; dali_dichoadr drives it and tells the codes apart. Bits above the
        /// lowest 24 are dropped, since adrbytes[3] is never sent.
        /// </summary>
        public static int dalisearchadr(byte dalioutnb, uint adresse)
        {
            Dali.dalisendframe_delegate dalisendwithanswer = null;
            Dali.dalirecframe_delegate dalirec = null;
            byte[] adrbytes = new byte[4];
            ushort[] dalidatasend = new ushort[4];
            ushort[] dalidatarec = new ushort[4];
            if (dalioutnb == 2)
            {
                dalisendwithanswer = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer);
                dalirec = new Dali.dalirecframe_delegate(Dali.daliout2recframe);
            }
            else
            {
                dalisendwithanswer = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer);
                dalirec = new Dali.dalirecframe_delegate(Dali.daliout1recframe);
            }
            // The address is split into little-endian bytes: adrbytes[2] is the high byte, adrbytes[1]
            // the middle and adrbytes[0] the low, each placed in the low byte of its own frame.
            // Example: 0x123456 gives 0xB112, 0xB334, 0xB556.
            Buffer.BlockCopy(BitConverter.GetBytes(adresse), 0, adrbytes, 0, 4);
            dalidatasend[0] = 0xb100;
            dalidatasend[0] = (ushort) (dalidatasend[0] + adrbytes[2]);
            dalidatasend[1] = 0xb300;
            dalidatasend[1] = (ushort) (dalidatasend[1] + adrbytes[1]);
            dalidatasend[2] = 0xb500;
            dalidatasend[2] = (ushort) (dalidatasend[2] + adrbytes[0]);
            dalidatasend[3] = 0xa900;
            // Four frames must be accepted; anything else returns 2. A receive timeout returns 3,
            // a reply in dalidatarec[3] of 0x100 or more returns 1, and a smaller one returns 0.
            byte dans = dalisendwithanswer(dalidatasend, 4);
            if (dans != 4)
            {
                return 2;
            }
            // The 80 ms pause comes before polling, which then tries up to 14 times with 10 ms
            // after each miss.
            Thread.Sleep(80);
            int timeout = 0;
            do
            {
                dans = dalirec(ref dalidatarec);
                if (dans != 4)
                {
                    Thread.Sleep(10);
                }
                timeout++;
            }
            while ((dans != 4) && (timeout < 14));
            if (dans != 4)
            {
                return 3;
            }
            if (dalidatarec[3] >= 0x100)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Finds the address at which dalisearchadr first answers 1, searching from adr up to
        /// 0xFFFFFF, and on success writes it to adr and returns 1. It returns 0 when nothing
        /// answers at the top of the range or at the final adjacent pair, and passes any other
        /// probe code, such as 2 or 3, straight back to the caller.
        /// </summary>
        public static int dali_dichoadr(byte dalioutnb, ref uint adr)
        {
            uint adrhigh = 0xffffff;
            uint adrlow = adr;
            // The first probe, at the top of the range, settles whether any device answers at all;
            // a 0 here ends the search without further probes.
            int retour = dalisearchadr(dalioutnb, adrhigh);
            if (retour != 1)
            {
                return retour;
            }
            // Binary search over the 24-bit range: adrhigh always answers 1 and adrlow is the lower
            // bound. Example: adrlow = 0, adrhigh = 0xFFFFFF gives a first probe at 0x7FFFFF.
            while (adrhigh != adrlow)
            {
                if ((adrhigh - adrlow) > 1)
                {
                    uint adrmid = (adrhigh + adrlow) / 2;
                    retour = dalisearchadr(dalioutnb, adrmid);
                    // Any code other than 0 or 1 stops the search at once, so a single send or
                    // receive failure aborts it.
                    if (retour == 0)
                    {
                        adrlow = adrmid;
                    }
                    else if (retour == 1)
                    {
                        adrhigh = adrmid;
                    }
                    else
                    {
                        return retour;
                    }
                }
                else
                {
                    // Once the bounds are adjacent, the lower one is probed first. With adrlow =
                    // 0x10 and adrhigh = 0x11, a 1 at 0x10 stores 0x10; a 0 leads to a probe at
                    // 0x11, which must answer 1 for a result of 1.
                    retour = dalisearchadr(dalioutnb, adrlow);
                    if (retour == 1)
                    {
                        adr = adrlow;
                        return 1;
                    }
                    if (retour == 0)
                    {
                        retour = dalisearchadr(dalioutnb, adrhigh);
                        switch (retour)
                        {
                            case 0:
                                return 0;

                            case 1:
                                adr = adrhigh;
                                return 1;
                        }
                        return retour;
                    }
                    return retour;
                }
            }
            // Each narrowing step keeps adrlow below adrhigh, so when adr starts below 0xFFFFFF
            // the loop leaves only through a return; 0xFE is returned when adr starts at 0xFFFFFF.
            return 0xfe;
        }

        /// <summary>
        /// Reads two blocks of memory bytes from the device at address adr. Returns 1 only when the
        /// first block matches identifystring and every byte of the second block passes
        /// IsvalidIdchar, with those five bytes copied into buffer. buffer must hold at least 6
        /// bytes, since buffer[5] is set to 0 after them.
        /// </summary>
        public static byte dalicaptidentify(byte dalioutnb, byte adr, ref byte[] buffer)
        {
            Dali.dalisendframe_delegate dalisendwithanswer = null;
            Dali.dalisendframe_delegate dalisendnoanswer = null;
            Dali.dalirecframe_delegate dalirec = null;
            ushort[] dalidatasend = new ushort[12];
            ushort[] dalidatarec = new ushort[12];
            byte[] byte2Array = new byte[2];
            byte[] identifystring = new byte[10];
            if (dalioutnb == 2)
            {
                dalisendwithanswer = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer);
                dalisendnoanswer = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_noanswer);
                dalirec = new Dali.dalirecframe_delegate(Dali.daliout2recframe);
            }
            else
            {
                dalisendwithanswer = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer);
                dalisendnoanswer = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_noanswer);
                dalirec = new Dali.dalirecframe_delegate(Dali.daliout1recframe);
            }
            // The expected ID answer bytes. Each of the 10 replies must have 0xFF as its high byte
            // and the matching byte here as its low byte; identifystring[9] stays 0.
            identifystring[0] = 0x41;
            identifystring[1] = 0x45;
            identifystring[2] = 0x4c;
            identifystring[3] = 0x53;
            identifystring[4] = 0x59;
            identifystring[5] = 0x53;
            identifystring[6] = 0x43;
            identifystring[7] = 0x50;
            identifystring[8] = 0x54;
            // The request is two setup frames followed by one read frame per byte, so the byte
            // replies start at dalidatarec[2] and the first two replies are not checked.
            dalidatasend[0] = 0xc300;
            dalidatasend[1] = (ushort)(0xA300 | Ihm.DALICAPT_OFFSETMEM0_IDENTIFYAELSYSCAPT);
            for (int i = 0; i < 10; i++)
            {
                byte2Array[1] = (byte) ((adr + adr) + 1);
                byte2Array[0] = Dali.DALI_READ_MEMORYLOCATION;
                dalidatasend[2 + i] = BitConverter.ToUInt16(byte2Array, 0);
            }
            // Twelve frames go out; after a 180 ms pause, polling allows 46 tries (0x2E) with 10
            // ms after each miss.
            byte dans = dalisendwithanswer(dalidatasend, 12);
            if (dans == 0)
            {
                // The reinit targets the channel of dalioutnb.
                if (dalioutnb == 2) Dali.daliout2_reinitflagpxa(); else Dali.daliout1_reinitflagpxa();
                Thread.Sleep(10);
                return 0;
            }
            Thread.Sleep(180);
            int timeout = 0;
            do
            {
                dans = dalirec(ref dalidatarec);
                if (dans != 12)
                {
                    Thread.Sleep(10);
                }
                timeout++;
            }
            while ((dans != 12) && (timeout < 0x2e));
            if (dans != 12)
            {
                return 0;
            }
            // A mismatch in either byte of any of the ten replies returns 0 without reading the
            // second block.
            for (int j = 0; j < 10; j++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[2 + j]), 0, byte2Array, 0, 2);
                if ((byte2Array[1] != 0xff) || (byte2Array[0] != identifystring[j]))
                {
                    return 0;
                }
            }
            // dalidatasend still holds 12 frames, but only the first 7 are sent, so the read
            // frames left at positions 7 to 11 go unused.
            dalidatasend[0] = 0xc300;
            dalidatasend[1] = (ushort)(0xA300 | Ihm.DALICAPT_OFFSETMEM0_IDENTIFYSRT);
            for (int k = 0; k < 5; k++)
            {
                byte2Array[1] = (byte) ((adr + adr) + 1);
                byte2Array[0] = Dali.DALI_READ_MEMORYLOCATION;
                dalidatasend[2 + k] = BitConverter.ToUInt16(byte2Array, 0);
            }
            // Seven frames go out; after a 105 ms (0x69) pause, polling allows 31 tries (0x1F).
            dans = dalisendwithanswer(dalidatasend, 7);
            if (dans == 0)
            {
                if (dalioutnb == 2) Dali.daliout2_reinitflagpxa(); else Dali.daliout1_reinitflagpxa();
                Thread.Sleep(10);
                return 0;
            }
            Thread.Sleep(0x69);
            timeout = 0;
            do
            {
                dans = dalirec(ref dalidatarec);
                if (dans != 7)
                {
                    Thread.Sleep(10);
                }
                timeout++;
            }
            while ((dans != 7) && (timeout < 0x1f));
            if (dans != 7)
            {
                return 0;
            }
            // Bytes are written to buffer as they pass, so if a later reply fails, buffer may
            // already hold the earlier bytes.
            for (int m = 0; m < 5; m++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[2 + m]), 0, byte2Array, 0, 2);
                if ((byte2Array[1] != 0xff) || (IsvalidIdchar(byte2Array[0]) == 0))
                {
                    return 0;
                }
                buffer[m] = byte2Array[0];
            }
            buffer[5] = 0;
            return 1;
        }

        /// <summary>
        /// Returns 1 for ASCII letters A to Z and a to z, digits 0 to 9, and the bytes 0x20, 0x2E
        /// and 0x5F; any other byte gives 0.
        /// </summary>
        private static byte IsvalidIdchar(byte data)
        {
            if ((((data < 0x41) || (data > 90)) && ((data < 0x61) || (data > 0x7a))) && ((data < 0x30) || (data > 0x39)))
            {
                switch (data)
                {
                    case 0x20:
                    case 0x2e:
                    case 0x5f:
                        break;

                    default:
                        return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// Reads one memory byte from the device at address adr into version and formats it as two
        /// lowercase hex digits in buffer[0] and buffer[2], leaving buffer[1] and buffer[3] as
        /// preset. Returns 1 on success; on failure version is untouched and buffer keeps the
        /// preset bytes. buffer needs at least 4 elements.
        /// </summary>
        public static byte dalicaptversion(byte dalioutnb, byte adr, ref byte version, ref byte[] buffer)
        {
            Dali.dalisendframe_delegate dalisendwithanswer = null;
            Dali.dalisendframe_delegate dalisendnoanswer = null;
            Dali.dalirecframe_delegate dalirec = null;
            ushort[] dalidatasend = new ushort[3];
            ushort[] dalidatarec = new ushort[3];
            byte[] byte2Array = new byte[2];
            if (dalioutnb == 2)
            {
                dalisendwithanswer = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer);
                dalisendnoanswer = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_noanswer);
                dalirec = new Dali.dalirecframe_delegate(Dali.daliout2recframe);
            }
            else
            {
                dalisendwithanswer = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer);
                dalisendnoanswer = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_noanswer);
                dalirec = new Dali.dalirecframe_delegate(Dali.daliout1recframe);
            }
            int timeout = 0;
            // The preset is written before any bus traffic, so every failure path leaves the same
            // placeholder in buffer.
            buffer[0] = 45;
            buffer[1] = 0x2e;
            buffer[2] = 45;
            buffer[3] = 0;
            dalidatasend[0] = 0xc300;
            dalidatasend[1] = (ushort)(0xA300 | Ihm.DALICAPT_OFFSETMEM0_CAPTVERSION);
            byte2Array[1] = (byte) ((adr + adr) + 1);
            byte2Array[0] = Dali.DALI_READ_MEMORYLOCATION;
            dalidatasend[2] = BitConverter.ToUInt16(byte2Array, 0);
            byte dans = dalisendwithanswer(dalidatasend, 3);
            // The 100 ms pause runs even when the send reports zero.
            Thread.Sleep(100);
            if (dans != 0)
            {
                do
                {
                    dans = dalirec(ref dalidatarec);
                    if (dans != 3)
                    {
                        Thread.Sleep(10);
                    }
                    timeout++;
                }
                while ((dans != 3) && (timeout < 40));
                // A reply below 0xFF00 has a high byte other than 0xFF and is rejected, the same
                // check dalicaptidentify makes for each reply.
                if ((dans != 3) || (dalidatarec[2] < 0xff00))
                {
                    return 0;
                }
                Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[2]), 0, byte2Array, 0, 2);
                version = byte2Array[0];
                // Each nibble maps to 0x30 + n for 0 to 9 and to 0x61 + n - 10 for 10 to 15; a
                // version byte of 0x1C gives buffer[0] = '1' and buffer[2] = 'c'.
                byte nibble = (byte) ((byte2Array[0] & 240) / 0x10);
                if (nibble < 10)
                {
                    buffer[0] = (byte) (nibble + 0x30);
                }
                else
                {
                    buffer[0] = (byte) ((nibble + 0x61) - 10);
                }
                nibble = (byte) (byte2Array[0] & 15);
                if (nibble < 10)
                {
                    buffer[2] = (byte) (nibble + 0x30);
                }
                else
                {
                    buffer[2] = (byte) ((nibble + 0x61) - 10);
                }
                return 1;
            }
            return 0;
        }
    }
}
