using Plant;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SelroVik
{
    public class Daliweb
    {
        public static void readDALI_data(byte channelnb, ushort[] dalidatasend, ref ushort[] dalidatarec, byte i1)
        {
            byte num3;
            if (channelnb == 2)
            {
                num3 = Dali.daliout2sendframe_withanswer(dalidatasend, i1);
            }
            else
            {
                num3 = Dali.daliout1sendframe_withanswer(dalidatasend, i1);
            }
            // Clears only the first i1 entries, so dalidatarec must hold at least i1 elements.
            for (int i = 0; i < i1; i = (ushort) (i + 1))
            {
                dalidatarec[i] = 0;
            }
            if (num3 != 0)
            {
                int num2 = 0;
                do
                {
                    if (channelnb == 2)
                    {
                        num3 = Dali.daliout2recframe(ref dalidatarec);
                    }
                    else
                    {
                        num3 = Dali.daliout1recframe(ref dalidatarec);
                    }
                    if (num3 != i1)
                    {
                        Thread.Sleep(5);
                    }
                    num2++;
                }
                while ((num3 != i1) && (num2 < (30 + (i1 * 6))));
                // After a failed send or an incomplete reply, the channel flag is reinitialised
                // before the next use; callers must rely on the zeroed entries.
                if (num3 != i1)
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

        public static byte dalinstalladd(byte dalioutnb, byte newadr)
        {
            Dali.dalisendframe_delegate delegate2 = null;
            Dali.dalisendframe_delegate delegate3 = null;
            Dali.dalirecframe_delegate delegate4 = null;
            ushort[] dalidatasend = new ushort[4];
            ushort[] dalidatarec = new ushort[4];
            byte[] destinationArray = new byte[2];
            byte num3;
            int num4;
            // Short addresses are limited to 0..63; anything higher is refused with 0.
            if (newadr >= 0x40)
            {
                return 0;
            }
            if (dalioutnb == 2)
            {
                delegate2 = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer);
                delegate3 = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_noanswer);
                delegate4 = new Dali.dalirecframe_delegate(Dali.daliout2recframe);
            }
            else
            {
                delegate2 = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer);
                delegate3 = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_noanswer);
                delegate4 = new Dali.dalirecframe_delegate(Dali.daliout1recframe);
            }
            // Builds the query byte (2 * newadr + 1), giving the odd form of the address. Example:
            // newadr = 5 gives 0x0B. It is sent with 0x91 to check whether that address is already
            // in use.
            destinationArray[1] = (byte) ((newadr + newadr) + 1);
            destinationArray[0] = 0x91;
            dalidatasend[0] = BitConverter.ToUInt16(destinationArray, 0);
            num3 = delegate2(dalidatasend, 1);
            int num2 = 0;
            Thread.Sleep(20);
            if (num3 == 0)
            {
                return 0;
            }
            do
            {
                num3 = delegate4(ref dalidatarec);
                if (num3 != 1)
                {
                    Thread.Sleep(5);
                }
                num2++;
            }
            while ((num3 != 1) && (num2 < 20));
            if (num3 != 1)
            {
                return 0;
            }
            // 0xFFFF is read as an answer from a device already holding newadr, so nothing is
            // assigned.
            if (dalidatarec[0] == 0xffff)
            {
                return 0;
            }
            // Each of these frames is sent twice, in the order given; the 400 ms pause gives the
            // bus time to settle before the search starts.
            dalidatasend[0] = 0xa5ff;
            dalidatasend[1] = 0xa5ff;
            dalidatasend[2] = 0xa700;
            dalidatasend[3] = 0xa700;
            delegate3(dalidatasend, 4);
            Thread.Sleep(400);
            uint adr = 0;
            // The search starts from lower bound 0. Only a found address (1) leads to programming
            // the new short address; every other result just sends the closing frames and returns
            // 0.
            num4 = dali_dichoadr(dalioutnb, ref adr);
            if (num4 == 1)
            {
                // Byte order is swapped from the earlier query: the address byte is now low and
                // 0xB7 high. Example: newadr = 5 gives 0xB70B.
                destinationArray[1] = 0xb7;
                destinationArray[0] = (byte) ((newadr + newadr) + 1);
                dalidatasend[0] = BitConverter.ToUInt16(destinationArray, 0);
                dalidatasend[1] = 0xab00;
                dalidatasend[2] = 0xa100;
                delegate3(dalidatasend, (byte) 3);
                Thread.Sleep(100);
                num3 = 1;
            }
            else
            {
                dalidatasend[0] = 0xab00;
                dalidatasend[1] = 0xa100;
                delegate3(dalidatasend, (byte) 2);
                Thread.Sleep(100);
                num3 = 0;
            }
            return num3;
        }

        public static int dalisearchadr(byte dalioutnb, uint adresse)
        {
            Dali.dalisendframe_delegate delegate2 = null;
            Dali.dalirecframe_delegate delegate3 = null;
            byte[] source = new byte[4];
            ushort[] dalidatasend = new ushort[4];
            ushort[] buffer = new ushort[4];
            if (dalioutnb == 2)
            {
                delegate2 = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer);
                delegate3 = new Dali.dalirecframe_delegate(Dali.daliout2recframe);
            }
            else
            {
                delegate2 = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer);
                delegate3 = new Dali.dalirecframe_delegate(Dali.daliout1recframe);
            }
            // The address is split into little-endian bytes: source[2] is the high byte, source[1]
            // the middle and source[0] the low, each placed in the low byte of its own frame.
            // Example: 0x123456 gives 0xB112, 0xB334, 0xB556.
            Buffer.BlockCopy(BitConverter.GetBytes(adresse), 0, source, 0, 4);
            dalidatasend[0] = 0xb100;
            dalidatasend[0] = (ushort) (dalidatasend[0] + source[2]);
            dalidatasend[1] = 0xb300;
            dalidatasend[1] = (ushort) (dalidatasend[1] + source[1]);
            dalidatasend[2] = 0xb500;
            dalidatasend[2] = (ushort) (dalidatasend[2] + source[0]);
            dalidatasend[3] = 0xa900;
            // Four frames must be accepted; anything else returns 2. A receive timeout returns 3,
            // a reply in buffer[3] of 0x100 or more returns 1, and a smaller one returns 0.
            byte num4 = delegate2(dalidatasend, 4);
            if (num4 != 4)
            {
                return 2;
            }
            Thread.Sleep(80);
            int num2 = 0;
            do
            {
                num4 = delegate3(ref buffer);
                if (num4 != 4)
                {
                    Thread.Sleep(10);
                }
                num2++;
            }
            while ((num4 != 4) && (num2 < 14));
            if (num4 != 4)
            {
                return 3;
            }
            // The fourth reply carries the answer to the 0xA900 frame; any value from 0x100 upward
            // counts as a device answering.
            if (buffer[3] >= 0x100)
            {
                return 1;
            }
            return 0;
        }

        public static int dali_dichoadr(byte dalioutnb, ref uint adr)
        {
            // The upper bound starts at 0xFFFFFF, the largest 24-bit search address; if no device
            // answers there, no unaddressed device remains and the result code is returned as is.
            uint num = 0xffffff;
            uint num2 = adr;
            int num3 = dalisearchadr(dalioutnb, num);
            if (num3 != 1)
            {
                return num3;
            }
            // Binary search over the 24-bit range: num always answers 1 and num2 is the lower
            // bound. Example: num2 = 0, num = 0xFFFFFF gives a first probe at 0x7FFFFF.
            while (num != num2)
            {
                // While the bounds differ by more than one, halve the range: a yes answer lowers
                // the upper bound, a no answer raises the lower bound.
                if ((num - num2) > 1)
                {
                    uint i = (num + num2) / 2;
                    num3 = dalisearchadr(dalioutnb, i);
                    if (num3 == 0)
                    {
                        num2 = i;
                    }
                    else if (num3 == 1)
                    {
                        num = i;
                    }
                    else
                    {
                        // Codes 2 and 3 are send and receive failures from dalisearchadr and are
                        // passed up unchanged.
                        return num3;
                    }
                }
                else
                {
                    // With the bounds adjacent, the lower one is checked first so that the
                    // smallest matching address wins; the upper one is tried only if the lower
                    // gets no answer.
                    num3 = dalisearchadr(dalioutnb, num2);
                    if (num3 == 1)
                    {
                        adr = num2;
                        return 1;
                    }
                    if (num3 == 0)
                    {
                        num3 = dalisearchadr(dalioutnb, num);
                        switch (num3)
                        {
                            case 0:
                                return 0;

                            case 1:
                                adr = num;
                                return 1;
                        }
                        return num3;
                    }
                    return num3;
                }
            }
            // Only reached if the loop ends with the bounds equal, which the adjacent-bounds
            // branch normally prevents.
            return 0xfe;
        }

        public static byte dalicaptidentify(byte dalioutnb, byte adr, ref byte[] buffer)
        {
            Dali.dalisendframe_delegate delegate2 = null;
            Dali.dalisendframe_delegate delegate3 = null;
            Dali.dalirecframe_delegate delegate4 = null;
            ushort[] dalidatasend = new ushort[12];
            ushort[] dalidatarec = new ushort[12];
            byte[] destinationArray = new byte[2];
            byte[] buffer3 = new byte[10];
            if (dalioutnb == 2)
            {
                delegate2 = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer);
                delegate3 = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_noanswer);
                delegate4 = new Dali.dalirecframe_delegate(Dali.daliout2recframe);
            }
            else
            {
                delegate2 = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer);
                delegate3 = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_noanswer);
                delegate4 = new Dali.dalirecframe_delegate(Dali.daliout1recframe);
            }
            // The expected ID answer bytes. Each of the 10 replies must have 0xFF as its high byte
            // and the matching byte here as its low byte; buffer3[9] stays 0.
            buffer3[0] = 0x41;
            buffer3[1] = 0x45;
            buffer3[2] = 0x4c;
            buffer3[3] = 0x53;
            buffer3[4] = 0x59;
            buffer3[5] = 0x53;
            buffer3[6] = 0x43;
            buffer3[7] = 0x50;
            buffer3[8] = 0x54;
            dalidatasend[0] = 0xc300;
            dalidatasend[1] = 0xa310;
            // Ten identical query frames follow the two setup frames, giving one reply per
            // identity byte, 12 frames in all.
            for (int i = 0; i < 10; i = (ushort) (i + 1))
            {
                destinationArray[1] = (byte) ((adr + adr) + 1);
                destinationArray[0] = 0xc5;
                dalidatasend[2 + i] = BitConverter.ToUInt16(destinationArray, 0);
            }
            byte num4 = delegate2(dalidatasend, 12);
            if (num4 == 0)
            {
                // The reinit targets the channel of dalioutnb.
                if (dalioutnb == 2) Dali.daliout2_reinitflagpxa(); else Dali.daliout1_reinitflagpxa();
                Thread.Sleep(10);
                return 0;
            }
            Thread.Sleep(180);
            int num2 = 0;
            do
            {
                num4 = delegate4(ref dalidatarec);
                if (num4 != 12)
                {
                    Thread.Sleep(10);
                }
                num2++;
            }
            while ((num4 != 12) && (num2 < 0x2e));
            if (num4 != 12)
            {
                return 0;
            }
            for (int j = 0; j < 10; j = (ushort) (j + 1))
            {
                Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[2 + j]), 0, destinationArray, 0, 2);
                if ((destinationArray[1] != 0xff) || (destinationArray[0] != buffer3[j]))
                {
                    return 0;
                }
            }
            dalidatasend[0] = 0xc300;
            dalidatasend[1] = 0xa31a;
            // The second read fetches five characters, each checked by IsvalidIdchar; buffer must
            // hold at least 6 bytes because a terminating 0 is written at index 5.
            for (int k = 0; k < 5; k = (ushort) (k + 1))
            {
                destinationArray[1] = (byte) ((adr + adr) + 1);
                destinationArray[0] = 0xc5;
                dalidatasend[2 + k] = BitConverter.ToUInt16(destinationArray, 0);
            }
            num4 = delegate2(dalidatasend, 7);
            if (num4 == 0)
            {
                if (dalioutnb == 2) Dali.daliout2_reinitflagpxa(); else Dali.daliout1_reinitflagpxa();
                Thread.Sleep(10);
                return 0;
            }
            Thread.Sleep(0x69);
            num2 = 0;
            do
            {
                num4 = delegate4(ref dalidatarec);
                if (num4 != 7)
                {
                    Thread.Sleep(10);
                }
                num2++;
            }
            while ((num4 != 7) && (num2 < 0x1f));
            if (num4 != 7)
            {
                return 0;
            }
            for (int m = 0; m < 5; m = (ushort) (m + 1))
            {
                Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[2 + m]), 0, destinationArray, 0, 2);
                if ((destinationArray[1] != 0xff) || (IsvalidIdchar(destinationArray[0]) == 0))
                {
                    return 0;
                }
                buffer[m] = destinationArray[0];
            }
            buffer[5] = 0;
            return 1;
        }

        /// <summary>
        /// Accepts ASCII letters, digits, space, '.' and '_'; returns 1 for valid and 0 otherwise.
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

        public static byte dalicaptversion(byte dalioutnb, byte adr, ref byte version, ref byte[] buffer)
        {
            Dali.dalisendframe_delegate delegate2 = null;
            Dali.dalisendframe_delegate delegate3 = null;
            Dali.dalirecframe_delegate delegate4 = null;
            ushort[] dalidatasend = new ushort[3];
            ushort[] dalidatarec = new ushort[3];
            byte[] destinationArray = new byte[2];
            if (dalioutnb == 2)
            {
                delegate2 = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer);
                delegate3 = new Dali.dalisendframe_delegate(Dali.daliout2sendframe_noanswer);
                delegate4 = new Dali.dalirecframe_delegate(Dali.daliout2recframe);
            }
            else
            {
                delegate2 = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer);
                delegate3 = new Dali.dalisendframe_delegate(Dali.daliout1sendframe_noanswer);
                delegate4 = new Dali.dalirecframe_delegate(Dali.daliout1recframe);
            }
            int num2 = 0;
            // buffer defaults to "-.-" with a 0 terminator, so callers see that text when the read
            // fails; it needs at least 4 bytes.
            buffer[0] = 45;
            buffer[1] = 0x2e;
            buffer[2] = 45;
            buffer[3] = 0;
            dalidatasend[0] = 0xc300;
            dalidatasend[1] = 0xa320;
            destinationArray[1] = (byte) ((adr + adr) + 1);
            destinationArray[0] = 0xc5;
            dalidatasend[2] = BitConverter.ToUInt16(destinationArray, 0);
            byte num3 = delegate2(dalidatasend, 3);
            Thread.Sleep(100);
            if (num3 != 0)
            {
                do
                {
                    num3 = delegate4(ref dalidatarec);
                    if (num3 != 3)
                    {
                        Thread.Sleep(10);
                    }
                    num2++;
                }
                while ((num3 != 3) && (num2 < 40));
                // A valid reply has 0xFF in the high byte, so anything below 0xFF00 is rejected.
                if ((num3 != 3) || (dalidatarec[2] < 0xff00))
                {
                    return 0;
                }
                Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[2]), 0, destinationArray, 0, 2);
                version = destinationArray[0];
                // Each nibble of the version byte becomes one lowercase hex digit around the dot.
                // Example: 0x1A gives "1.a".
                byte num4 = (byte) ((destinationArray[0] & 240) / 0x10);
                if (num4 < 10)
                {
                    buffer[0] = (byte) (num4 + 0x30);
                }
                else
                {
                    buffer[0] = (byte) ((num4 + 0x61) - 10);
                }
                num4 = (byte) (destinationArray[0] & 15);
                if (num4 < 10)
                {
                    buffer[2] = (byte) (num4 + 0x30);
                }
                else
                {
                    buffer[2] = (byte) ((num4 + 0x61) - 10);
                }
                return 1;
            }
            return 0;
        }
    }
}
