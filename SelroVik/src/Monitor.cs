/*
 * Runs the lighting state machine for every proj slot. It polls DALI detector levels and ballast
 * status over the bus, turns calendar steps and condition rules into runs, steps dynamic scene
 * programs, and computes each proj's per-channel output with fades, modifiers and detector
 * regulation. All state sits in static fields of MONIdata and MONITORshare that these static
 * methods read and write directly, so what a call does depends on what earlier calls left there.
 * moni_calminhandle picks today's calday and calls moni_runcmd for each due step that is not
 * unassigned. moni_runcmd, moni_condhandle and the scene stepper moni_majdatascndynprojs set
 * rundata and start transitions through moni_ambdynnew. moni_calcvalues then advances one proj's
 * values per call, and moni_calcgrvalues maps those values through group calibration into
 * valinstcal for the DALI and DMX groups.
 */
using System;
using System.Text;
using FenvoVik;
using Plant;
using System.Net.Sockets;
using System.Threading;

namespace SelroVik
{
#region Monitor partie Gestion electrique
    /// <summary>
    /// Holds no instance state of its own; everything lives in the nested static classes. The
    /// static field data exists so that the MONIdata constructor runs and allocates the per-proj
    /// objects in projdata and scndata.
    /// </summary>
    public class Monitor
    {
        /// <summary>
        /// Depth of each proj's scene return stack (scnreturn and pasreturn). The arrays are sized
        /// by SequenceProgram.MONI_SEQCTSDEPTH, while the pop and reset loops here count with this
        /// constant, so the two values have to stay equal.
        /// </summary>
        public const UInt16 MONI_SEQCTSDEPTH = 3;

        /// <summary>
        /// Shared generator used by the random amb-list step of moni_majdatascndynprojs to pick one
        /// entry from the list.
        /// </summary>
        public static Random rnd = new Random();
        /// <summary>
        /// projdata and scndata are arrays of class instances, so their entries stay null until
        /// this MONIdata instance is built. Its constructor also fills the DivideByThree table that
        /// moni_calcvalues relies on.
        /// </summary>
        public static Monitor.MONIdata data = new Monitor.MONIdata();

        /// <summary>
        /// Aliases of the ControllerConfig run type codes, so a run type can be named through
        /// Monitor with the same values that rundata and CPRUN.type hold.
        /// </summary>
        public class MONIRUNTYPE_SEN
        {
            public const byte OFF = ControllerConfig.CPRUN_UNAFF;
            public const byte CALYEAR = ControllerConfig.CPRUN_CALYEAR;
            public const byte CALMONTH = ControllerConfig.CPRUN_CALMONTH;
            public const byte CALWEEK = ControllerConfig.CPRUN_CALWEEK;
            public const byte CALDAY = ControllerConfig.CPRUN_CALDAY;
            public const byte AMB_ACTIVE = ControllerConfig.CPRUN_AMB;
            public const byte AMBLIST_FOLLOW = ControllerConfig.CPRUN_AMBLIST;
            public const byte SCNDYN_ACTIVE = ControllerConfig.CPRUN_SCNDYN;
            public const byte cond_ACTIVE = ControllerConfig.CPRUN_COND;
            public const byte condlist_FOLLOW = ControllerConfig.CPRUN_CONDLIST;
            public const byte AMBCW_ACTIVE = ControllerConfig.CPRUN_AMBCW;
        }

        
        /// <summary>
        /// Polls the DALI detectors on the first DALI output for their actual level in one batched
        /// send. It stores each valid reply in captvalue and sets that slot's bit in
        /// capdalivalenable. Send frames and replies are packed in the order of the configured
        /// detector slots, skipping unused ones, so the second loop recounts ctf the same way to
        /// pair reply k with slot i. On a failed send or an incomplete set of replies it resets the
        /// output flag, sleeps and returns, leaving captvalue and capdalivalenable as they were.
        /// </summary>
        public static void moni_readDALIdetectors()
        {
            int i;
            // ctf counts the configured detectors seen so far. It is both the number of frames
            // sent and, minus one, the index of the current frame in dalidatasend.
            int ctf = 0;



            for (i = 0; i < ControllerConfig.CPDALI_CAPT_NB; i++)
            {
                byte adr;
                adr = Program.Config.data.CPdalicaptarray.cpdalicapt[i].adr;
                // Config addresses are 1-based. An address of 0 marks an unused slot, and values
                // above CPDALI_BAL_NB are skipped, so such slots get no frame and never have their
                // enable bit set.
                if ((adr != 0) && (adr <= ControllerConfig.CPDALI_BAL_NB))
                {
                    // The address is made 0-based and then encoded as 2 × address + 1, the DALI
                    // form for a command (low bit set) to a short address; config address 5
                    // becomes 4 and then 9. ctf is advanced first, so ctf-1 below is this frame's
                    // position.
                    adr--;
                    ctf++;
                    //Init send
                    MONITORshare.byte2array[1] = (byte)(adr + adr + 1);
                    //commands for single address
                    MONITORshare.byte2array[0] = Plant.Dali.DALI_QUERY_ACTUALLEVEL;  // query level for detectors


                    // BitConverter reads byte2array in host byte order. On a little-endian host
                    // byte 1 becomes the high byte, so the frame word is (address byte << 8) |
                    // query opcode.
                    MONITORshare.dalidatasend[ctf-1] = BitConverter.ToUInt16(MONITORshare.byte2array, 0);
                }
            }
            // Sends the ctf frames and returns a result that is checked below; 0 is treated as a
            // failed send.
            byte dans = Plant.Dali.daliout1sendframe_withanswer(MONITORshare.dalidatasend, (byte)ctf);
            // Replies are cleared first, so a slot that gets no fresh reply reads 0, which is
            // below the 0xFF00 mark that the parse loop requires.
            for (i = 0; i < ctf; i++)
            {
                MONITORshare.dalidatarec[i] = 0x0000;
            }
            if (dans == 0)
            {
                Plant.Dali.daliout1_reinitflagpxa();
                Thread.Sleep(10);
                return;
            }

            // Polls for replies until exactly ctf have arrived, sleeping 5 ms between tries, with
            // a limit of 20 + 6 × ctf tries. With 3 detectors that is up to 38 tries and about 190
            // ms of sleep.
            ushort pas = 0;
            do
            {
                dans = Plant.Dali.daliout1recframe(ref MONITORshare.dalidatarec);
                if (dans != ctf)
                {
                    Thread.Sleep(5);
                }
                pas++;
            }
            while ((dans != ctf) && (pas < 20+ctf*6));
            // A partial set of replies is not parsed at all: the output is reset and the earlier
            // readings and enable bits stay as they were.
            if (dans != ctf)
            {
                Plant.Dali.daliout1_reinitflagpxa();
                Thread.Sleep(10);
                return;
            }

            // Restarts the counter so the parse loop walks the slots in the same order the frames
            // were packed.
            ctf = 0;

            // The enable mask is cleared only once a full set of replies has arrived. From here on
            // a slot counts as valid only if its own reply carried the marker.
            MONIdata.capdalivalenable = 0;
            for (i = 0; i < ControllerConfig.CPDALI_CAPT_NB; i++)
            {
                byte adr;
                adr = Program.Config.data.CPdalicaptarray.cpdalicapt[i].adr;
                if ((adr != 0) && (adr <= ControllerConfig.CPDALI_BAL_NB))
                {
                    
                    //reply status for single address
                    ctf++;

                    // A reply at or above 0xFF00 is taken as a valid answer, with the level in the
                    // low byte; for 0xFF7F the stored level is 0x7F, which is 127.
                    if (MONITORshare.dalidatarec[ctf-1] >= 0xFF00)
                    {
                        // GetBytes yields host order, so byte2array[0] is the low byte on a
                        // little-endian host; that byte is the level copied into captvalue.
                        Buffer.BlockCopy(BitConverter.GetBytes(MONITORshare.dalidatarec[ctf-1]), 0, MONITORshare.byte2array, 0, 2);
                        MONIdata.captvalue[i] = MONITORshare.byte2array[0];
                        MONIdata.capdalivalenable |= ControllerConfig.CP_mask8bitsOn[i];
                    }

                }
            }
        }

        /// <summary>
        /// Does one combined bus cycle. It reads any pending frame from the DALI input, then
        /// queries the status of ballast balstatusnb and the level of every configured detector on
        /// the first output in one send. The status query is frame 0 and the detectors follow from
        /// frame 1, so the reply parse starts its counter at 1. Returns the number of frames sent
        /// on every path, failures included, so the caller gets the same count whether or not
        /// replies came back.
        /// </summary>
        public static byte moni_readDALIdetectors(byte balstatusnb)
        {
            int i;
            int ctf = 0;
            UInt16 daliinframe = 0;
            byte nbtorec = 0;

            // The enable flag always reflects the latest input read. captdaliinvalue changes only
            // for the two frame patterns below and otherwise keeps its previous value.
            MONIdata.captdaliinvalenable = Plant.Dali.daliinrecframe(ref daliinframe);

            if (MONIdata.captdaliinvalenable == true)
            {
                // A frame of the form 0xFF5x stores its low nibble plus one, so 0xFF50 gives 1 and
                // 0xFF5F gives 16, while exactly 0xFF00 stores 17. Any other frame leaves the
                // value unchanged.
                if ((daliinframe & 0xFFF0) == 0xFF50)
                {
                    MONIdata.captdaliinvalue = (byte)((daliinframe & 0x000F) + 1);
                }
                else if ((daliinframe & 0xFFFF) == 0xFF00)
                {
                    MONIdata.captdaliinvalue = 17;
                }
            }





            // The status query goes first in slot 0, and ctf becomes 1 so the detector frames that
            // follow start at index 1.
            MONITORshare.byte2array[1] = (byte)(balstatusnb + balstatusnb + 1);
            MONITORshare.byte2array[0] = Plant.Dali.DALI_QUERY_STATUS;  // query status
            MONITORshare.dalidatasend[ctf] = BitConverter.ToUInt16(MONITORshare.byte2array, 0);
            ctf++;

            // Same packing as the parameterless overload, shifted by one frame. The status frame
            // plus the detector frames have to fit in the DALI_CMDBUFFERSIZE buffers.
            for (i = 0; i < ControllerConfig.CPDALI_CAPT_NB; i++)
            {
                byte adr;
                adr = Program.Config.data.CPdalicaptarray.cpdalicapt[i].adr;
                if ((adr != 0) && (adr <= ControllerConfig.CPDALI_BAL_NB))
                {
                    adr--;
                    ctf++;
                    //Init send
                    MONITORshare.byte2array[1] = (byte)(adr + adr + 1);
                    //commands for single address
                    MONITORshare.byte2array[0] = Plant.Dali.DALI_QUERY_ACTUALLEVEL;  // query level for detectors


                    MONITORshare.dalidatasend[ctf - 1] = BitConverter.ToUInt16(MONITORshare.byte2array, 0);
                }
            }

            byte dans = Plant.Dali.daliout1sendframe_withanswer(MONITORshare.dalidatasend, (byte)ctf);
            // The count is captured before the send result is checked, so the failure paths can
            // return it too.
            nbtorec = (byte)ctf;

            for (i = 0; i < ctf; i++)
            {
                MONITORshare.dalidatarec[i] = 0x0000;
            }
            if (dans == 0)
            {
                Plant.Dali.daliout1_reinitflagpxa();
                Thread.Sleep(5);
                return nbtorec;
            }
            // The retry window is larger here, 30 + 6 × ctf tries. With a status query and two
            // detectors (ctf 3) that is up to 48 tries, about 240 ms of sleep.
            int pas = 0;
            do
            {
                dans = Plant.Dali.daliout1recframe(ref MONITORshare.dalidatarec);
                if (dans != ctf)
                {
                    Thread.Sleep(5);
                }
                pas++;
            }
            while ((dans != ctf) && (pas < 30 + ctf * 6));
            // On timeout neither balstatus nor the detector readings are touched.
            if (dans != ctf)
            {
                Plant.Dali.daliout1_reinitflagpxa();
                Thread.Sleep(5);
                return nbtorec;
            }


            // Reply 0 answers the status query. Only its two low bits are kept, giving 0 to 3. The
            // switch swaps 1 and 2, so a raw 1 is stored as 2 and a raw 2 as 1, while 0 and 3 pass
            // through. A raw 3 is therefore stored as the same value that a reply without the
            // marker gets below.
            if (MONITORshare.dalidatarec[0] >= 0xFF00)
            {
                MONIdata.balstatus[balstatusnb] = (UInt16)(MONITORshare.dalidatarec[0] & 3);
                switch (MONIdata.balstatus[balstatusnb])
                {
                    case 1:
                        //Circuit open treat as internal missing power
                        MONIdata.balstatus[balstatusnb] = 2;
                        break;
                    case 2:
                        //Circuit fail treat as device missing power
                        MONIdata.balstatus[balstatusnb] = 1;
                        break;
                    default:
                        break;
                }



            }
            else
            {
                MONIdata.balstatus[balstatusnb] = 3; // communication fail
            }



            // Detector replies begin at index 1 because index 0 held the status reply. ctf is
            // pre-incremented in the loop, so the first detector reads dalidatarec[1].
            ctf = 1;
            MONIdata.capdalivalenable = 0;
            for (i = 0; i < ControllerConfig.CPDALI_CAPT_NB; i++)
            {
                byte adr;
                adr = Program.Config.data.CPdalicaptarray.cpdalicapt[i].adr;
                if ((adr != 0) && (adr <= ControllerConfig.CPDALI_BAL_NB))
                {
                    
                    //reply status for single address
                    ctf++;

                    if (MONITORshare.dalidatarec[ctf-1] >= 0xFF00)
                    {
                        Buffer.BlockCopy(BitConverter.GetBytes(MONITORshare.dalidatarec[ctf-1]), 0, MONITORshare.byte2array, 0, 2);
                        MONIdata.captvalue[i] = MONITORshare.byte2array[0];
                        MONIdata.capdalivalenable |= ControllerConfig.CP_mask8bitsOn[i];
                    }

                }
            }
            return nbtorec;
        }

        /// <summary>
        /// Queries the status of one ballast on the first DALI output and stores it in balstatus
        /// with the same 1/2 swap used by the combined poll. It waits up to 40 tries of 5 ms for
        /// the single reply. If the send fails or no reply comes, balstatus keeps its old value.
        /// </summary>
        public static void moni_readDALI1status(byte balstatusnb)
        {
            

            // Same address encoding as the detector queries, 2 × balstatusnb + 1 in the high byte,
            // so balstatusnb is already 0-based here.
            MONITORshare.byte2array[1] = (byte)(balstatusnb + balstatusnb + 1);
            MONITORshare.byte2array[0] = Plant.Dali.DALI_QUERY_STATUS;  // query status
            MONITORshare.dalidatasend[0] = BitConverter.ToUInt16(MONITORshare.byte2array, 0);

            
            byte dans = Plant.Dali.daliout1sendframe_withanswer(MONITORshare.dalidatasend, 1);
            
            // Only frame 0 is cleared because only one reply is expected.
            MONITORshare.dalidatarec[0] = 0x0000;
            if (dans == 0)
            {
                Plant.Dali.daliout1_reinitflagpxa();
                Thread.Sleep(5);
                return;
            }
            int pas = 0;
            do
            {
                dans = Plant.Dali.daliout1recframe(ref MONITORshare.dalidatarec);
                if (dans != 1)
                {
                    Thread.Sleep(5);
                }
                pas++;
            }
            while ((dans != 1) && (pas <  40));
            if (dans != 1)
            {
                Plant.Dali.daliout1_reinitflagpxa();
                Thread.Sleep(5);
                return;
            }


            // The reply word needs the 0xFF00 mark. Its two low bits are then kept and remapped,
            // so a raw 1 becomes 2 and a raw 2 becomes 1.
            if (MONITORshare.dalidatarec[0] >= 0xFF00)
            {
                MONIdata.balstatus[balstatusnb] = (UInt16)(MONITORshare.dalidatarec[0] & 3);
                switch (MONIdata.balstatus[balstatusnb])
                {
                    case 1:
                        //Circuit open treat as internal missing power
                        MONIdata.balstatus[balstatusnb] = 2;
                        break;
                    case 2:
                        //Circuit fail treat as device missing power
                        MONIdata.balstatus[balstatusnb] = 1;
                        break;
                    default:
                        break;
                }

            }
            else
            {
                MONIdata.balstatus[balstatusnb] = 3; // communication fail
            }


        }


        /// <summary>
        /// Second-output twin of moni_readDALI1status. It uses the daliout2 send, receive and reset
        /// calls and writes balstatus2, with the same retry limit and the same 1/2 swap.
        /// </summary>
        public static void moni_readDALI2status(byte balstatusnb)
        {
           
            MONITORshare.byte2array[1] = (byte)(balstatusnb + balstatusnb + 1);
            MONITORshare.byte2array[0] = Plant.Dali.DALI_QUERY_STATUS;  // query status
            MONITORshare.dalidatasend[0] = BitConverter.ToUInt16(MONITORshare.byte2array, 0);

            // The two outputs share the dalidatasend, dalidatarec and byte2array buffers, so a
            // poll of either output overwrites the frames of the other.
            byte dans = Plant.Dali.daliout2sendframe_withanswer(MONITORshare.dalidatasend, 1);

            MONITORshare.dalidatarec[0] = 0x0000;
            if (dans == 0)
            {
                Plant.Dali.daliout2_reinitflagpxa();
                Thread.Sleep(5);
                return;
            }
            int pas = 0;
            do
            {
                dans = Plant.Dali.daliout2recframe(ref MONITORshare.dalidatarec);
                if (dans != 1)
                {
                    Thread.Sleep(5);
                }
                pas++;
            }
            while ((dans != 1) && (pas <  40));
            if (dans != 1)
            {
                Plant.Dali.daliout2_reinitflagpxa();
                Thread.Sleep(5);
                return;
            }


            if (MONITORshare.dalidatarec[0] >= 0xFF00)
            {
                MONIdata.balstatus2[balstatusnb] = (UInt16)(MONITORshare.dalidatarec[0] & 3);
                switch (MONIdata.balstatus2[balstatusnb])
                {
                    case 1:
                        //Circuit open treat as internal missing power
                        MONIdata.balstatus2[balstatusnb] = 2;
                        break;
                    case 2:
                        //Circuit fail treat as device missing power
                        MONIdata.balstatus2[balstatusnb] = 1;
                        break;
                    default:
                        break;
                }

            }
            else
            {
                MONIdata.balstatus2[balstatusnb] = 3; // communication fail
            }


        }


        /// <summary>
        /// Resolves configured detector detectnb to a byte reading. The top three bits of its id
        /// choose the source and the lower bits an index within it. The method writes value and
        /// returns 1 when the reading is usable, 0 when not. moni_calcvalues calls it with detector
        /// numbers taken from amb and ambcw settings.
        /// </summary>
        public static byte moni_getdetectvalue(byte detectnb, ref byte value)
        {
            byte tempb;

            // 0x00 covers ids 0–31, 0x20 ids 32–63, 0x40 ids 64–95, 0x60 ids 96–127, and the
            // default ids 128–255.
            switch (Program.Config.data.CPcaptarray.cpcapt[detectnb].id & 0xE0)
            {
                case (0x00):   // 0-31 0-31
                    // In this range only ids 1 and 2 are handled; any other id here reports
                    // unusable with value 0.
                    switch (Program.Config.data.CPcaptarray.cpcapt[detectnb].id)
                    {
                        // Id 1 returns the last stored input value even when the latest input read
                        // failed, and it is reported usable in both cases.
                        case 1:
                            //presence detection at init 
                            value = MONIdata.captdaliinvalue;
                            return 1;
                        // Id 2 gives 0 when the latest input read failed, but it still reports the
                        // reading as usable.
                        case 2:
                            //presence detection
                            if (MONIdata.captdaliinvalenable == true)
                            {
                                value = MONIdata.captdaliinvalue;
                            }
                            else
                            {
                                value = 0;
                            }
                            return 1;
                        default:
                            value = 0; // not handled id
                            return 0;
                    }
                case (0x20):   // 32-39 0-7
                    // Only the low three bits pick one of the eight DALI detector slots, so id
                    // 0x23 reads slot 3. The configured mask is applied to the stored level.
                    tempb = (byte)(Program.Config.data.CPcaptarray.cpcapt[detectnb].id & 0x07);
                    byte adr = Program.Config.data.CPdalicaptarray.cpdalicapt[tempb].adr;
                    value = (byte)(MONIdata.captvalue[tempb] & Program.Config.data.CPcaptarray.cpcapt[detectnb].mask);
                    // value is written before the check. The reading counts as usable only when
                    // the slot has an address and its bit was set by the last complete poll.
                    if ((adr != 0) && ((MONIdata.capdalivalenable & ControllerConfig.CP_mask8bitsOn[tempb]) != 0))
                    {
                        return 1;
                    }
                    return 0;
                case (0x40):    // 64-95 0-31
                    // Reads captvalue[8 + low five bits] through the mask and reports usable
                    // without any validity check; id 0x45 reads captvalue[13].
                    value = (byte)(MONIdata.captvalue[8 + (Program.Config.data.CPcaptarray.cpcapt[detectnb].id & 0x1F)] & Program.Config.data.CPcaptarray.cpcapt[detectnb].mask);
                    return 1;

                case (0x60):    // 96-127 0-31
                    // Reads captvalue[24 + low five bits] with no mask and no validity check. Id
                    // 0x61 reads captvalue[25], and id 0x7F reaches index 55, the last of the 56
                    // entries.
                    value = (MONIdata.captvalue[24 + (Program.Config.data.CPcaptarray.cpcapt[detectnb].id & 0x1F)]);
                    return 1;

                default:        //    128-255    0-127
                    // For ids 128–255 the low seven bits encode a proj and a channel: bits 2–6 are
                    // the proj and bits 0–1 the channel. Id 0x8D gives 0x0D, which is proj 3,
                    // channel 1.
                    tempb = (byte)(Program.Config.data.CPcaptarray.cpcapt[detectnb].id & 0x7F);

                    // The channel must be below the channel count of the proj's type, so a
                    // two-channel proj rejects channels 2 and 3 with value 0.
                    if((tempb & 0x3) >= Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[(tempb >> 2)]])
                    {
                        //no corresponding channel exist.
                        value = 0;
                        return 0;
                    }
                    else
                    {
                        // Returns the proj's output after modifiers, so one proj's computed level
                        // can serve as a detector reading for regulation or conditions.
                        value = MONIdata.projdata[(tempb >> 2)].valinstaftermodify[(tempb & 3)];
                        return 1;
                    }
            }
        }


        /// <summary>
        /// Compares value against consigne with operator code op and returns 1 when the comparison
        /// holds, 0 otherwise. Both sides are unsigned bytes, and an op code matching none of the
        /// cases returns 0.
        /// </summary>
        public static byte lmoni_getcondvalue(byte value, byte op, byte consigne)
        {

            switch (op)
            {
                case ControllerConfig.CPCOND_OPEQUAL:   // = ==
                    if (value == consigne)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPCOND_OPDIFF:   // != <>
                    if (value != consigne)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPCOND_OPSUP:   // >
                    if (value > consigne)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPCOND_OPINF:   // < 
                    if (value < consigne)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPCOND_OPSUPEQ:   // >= =>
                    if (value >= consigne)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPCOND_OPINFEQ:   // <= =<
                    if (value <= consigne)
                    {
                        return 1;
                    }
                    break;                    
            }

            return 0;
        }

        /// <summary>
        /// Evaluates the bases of condition condnb against current detector values. When a chain of
        /// bases holds, it forces the run of the chain's last base onto projnb, or onto each proj
        /// the condition is valid for when projnb is CP_MAXPROJNB or more. Bits 7–6 of capt1 equal
        /// to 01 start a chain and 10 continue it. A chain holds when each base in it passes and
        /// its filter has run out. Forcing sets rundata, ModifCommand and timeforce directly and
        /// does not call moni_ambdynnew.
        /// </summary>
        public static void moni_condhandle(byte condnb, byte projnb)
        {
            Int32 i;
            byte stepok = 0;
            // loopcond is the running AND of the current chain. A chain-start base sets it to 1,
            // and a failed or still-filtering base clears it.
            byte loopcond = 0;
            byte detectid;


            for (i = 0; i < ControllerConfig.CPCOND_BASENB; i++)
            {
                // Bases whose capt1 top bits are 00 or 11 are skipped entirely, without touching
                // stepok, loopcond or the filter counter.
                switch (Program.Config.data.CPcond[condnb].cbase[i].capt1 & 0xC0)
                {
                    case (0x00):
                        continue;
                    case (0xC0):
                        continue;
                }

                // A chain start resets stepok and arms loopcond. At the first used base, a
                // continuation without a chain start finds loopcond at its initial 0, so that
                // chain cannot fire.
                if ((Program.Config.data.CPcond[condnb].cbase[i].capt1 & 0xC0) == 0x40)
                {
                    stepok = 0;
                    loopcond = 1;
                }

                // A base with detector field 0 is ignored as a whole, including the end-of-chain
                // test below.
                if ((Program.Config.data.CPcond[condnb].cbase[i].capt1 & 0x3F) != 0)
                {
                    // Detector ids in capt1 and capt2 are 1-based in their low six bits, giving
                    // detectvalue indexes 0 to 62.
                    detectid = (byte)((Program.Config.data.CPcond[condnb].cbase[i].capt1 & 0x3F) - 1);
                    // When the detector is not marked valid, stepok keeps its previous value: 0 at
                    // a chain start, or the previous base's result inside a chain.
                    if (MONITORshare.detectvaluevalid[detectid] != 0)
                    {
                        // The high nibble of opnum is the operator for the first detector, and the
                        // low nibble is the operator for the second.
                        stepok = lmoni_getcondvalue(
                            MONITORshare.detectvalue[detectid],
                            (byte)((Program.Config.data.CPcond[condnb].cbase[i].opnum >> 4) & 0x0F),
                            Program.Config.data.CPcond[condnb].cbase[i].consigne1
                        );
                    }                    

                    if (stepok != 0)
                    {
                        // The second test runs only when the first passed and capt2 has top bits
                        // 10 and a nonzero detector field. A base is thus an AND of up to two
                        // comparisons.
                        if (((Program.Config.data.CPcond[condnb].cbase[i].capt2 & 0xC0) == 0x80)
                            &&
                            ((Program.Config.data.CPcond[condnb].cbase[i].capt2 & 0x3F) != 0))
                        {
                            detectid = (byte)((Program.Config.data.CPcond[condnb].cbase[i].capt2 & 0x3F) - 1);
                            if (MONITORshare.detectvaluevalid[detectid] != 0)
                            {
                                stepok = lmoni_getcondvalue(
                                    MONITORshare.detectvalue[detectid],
                                    (byte)(Program.Config.data.CPcond[condnb].cbase[i].opnum & 0x0F),
                                    Program.Config.data.CPcond[condnb].cbase[i].consigne2
                                );
                            }
                        }
                    }

                    // A failure reloads the counter to tfiltrage + 1, and each passing call counts
                    // it down. With tfiltrage 2 the counter goes 3, then 2, 1, 0 over three
                    // passing calls, and only the third lets the chain hold. A counter already at
                    // 0, as after a reset, lets the first passing call count at once.
                    if(stepok == 0)
                    {
                        MONIdata.conddata.timefiltre[condnb, i] = (byte)(Program.Config.data.CPcond[condnb].cbase[i].tfiltrage + 1);
                    }
                    else if (MONIdata.conddata.timefiltre[condnb, i] > 0)
                    {
                        (MONIdata.conddata.timefiltre[condnb, i])--;
                    }


                    // loopcond stays 1 only while every base of the chain so far has passed with
                    // its filter at 0.
                    if ((loopcond != 0) && (stepok != 0) && (MONIdata.conddata.timefiltre[condnb, i] == 0))
                    {
                        loopcond = 1;
                    }
                    else
                    {
                        loopcond = 0;
                    }

                    // The chain ends here when the next base is not a continuation. The test i >=
                    // 5 stops the look-ahead at cbase[i + 1] once i reaches 5, which treats base 5
                    // as the last one.
                    if ((i >= 5) || ((Program.Config.data.CPcond[condnb].cbase[i + 1].capt1 & 0xC0) != 0x80))
                    {
                        if (loopcond != 0)
                        {
                            // A projnb at or above CP_MAXPROJNB selects each proj whose bit is set
                            // in the condition's projvalid. A lower projnb handles only that proj
                            // and still requires its bit.
                            if (projnb >= ControllerConfig.CP_MAXPROJNB)
                            {
                                for (byte j = 0; j < ControllerConfig.CP_MAXPROJNB; j++)
                                {
                                    if (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPcond[condnb].projvalid)
                                        , j) != 0)
                                    {
                                        // If the proj already runs exactly this run type, number
                                        // and modifier, the forcing is only renewed by reloading
                                        // timeforce with tforcage.
                                        if ((MONIdata.rundata[j].type == Program.Config.data.CPcond[condnb].cbase[i].run.type)
                                             &&
                                             (MONIdata.rundata[j].nb == Program.Config.data.CPcond[condnb].cbase[i].run.nb)
                                             &&
                                             (MONIdata.projdata[j].ModifCommand == (Program.Config.data.CPcond[condnb].cbase[i].modif))

                                           )
                                        {
                                            MONIdata.timeforce[j] = Program.Config.data.CPcond[condnb].tforcage;
                                        }
                                        else
                                        {
                                            // A different run can take the proj only while its
                                            // timeforce is 0, so a hold still in force keeps this
                                            // chain from switching it.
                                            if (MONIdata.timeforce[j] == 0)
                                            {
                                                // The run is accepted only when it fits the proj: an
                                                // amb or scndyn whose projvalid includes it, or an
                                                // ambcw whose 1-based projnb names it. Other run
                                                // types are not forced.
                                                if (
                                                    (
                                                    (Program.Config.data.CPcond[condnb].cbase[i].run.type == ControllerConfig.CPRUN_AMB)
                                                    &&
                                                    (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPamb[Program.Config.data.CPcond[condnb].cbase[i].run.nb].projvalid)
                                                    , j) != 0)
                                                    )
                                                    ||
                                                    (
                                                    (Program.Config.data.CPcond[condnb].cbase[i].run.type == ControllerConfig.CPRUN_AMBCW)
                                                    &&
                                                    (Program.Config.data.CPambcw[Program.Config.data.CPcond[condnb].cbase[i].run.nb].projnb == (j + 1))
                                                    )
                                                    ||
                                                    (
                                                    (Program.Config.data.CPcond[condnb].cbase[i].run.type == ControllerConfig.CPRUN_SCNDYN)
                                                    &&
                                                    (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPscndyn[Program.Config.data.CPcond[condnb].cbase[i].run.nb].projvalid)
                                                    , j) != 0)
                                                    )
                                                    )
                                                {
                                                    // The run is written straight into rundata, together
                                                    // with the modifier and a fresh hold time. No
                                                    // transition is started here.
                                                    MONIdata.rundata[j] = Program.Config.data.CPcond[condnb].cbase[i].run;
                                                    MONIdata.projdata[j].ModifCommand = Program.Config.data.CPcond[condnb].cbase[i].modif;
                                                    MONIdata.timeforce[j] = Program.Config.data.CPcond[condnb].tforcage;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            else
                            {
                                // Single-proj path, applying the same rules as the loop above to
                                // projnb alone.
                                if (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPcond[condnb].projvalid)
                                    , projnb) != 0)
                                {
                                    if ((MONIdata.rundata[projnb].type == Program.Config.data.CPcond[condnb].cbase[i].run.type)
                                         &&
                                         (MONIdata.rundata[projnb].nb == Program.Config.data.CPcond[condnb].cbase[i].run.nb)
                                         &&
                                         (MONIdata.projdata[projnb].ModifCommand == Program.Config.data.CPcond[condnb].cbase[i].modif)

                                       )
                                    {
                                        MONIdata.timeforce[projnb] = Program.Config.data.CPcond[condnb].tforcage;
                                    }
                                    else
                                    {
                                        if (MONIdata.timeforce[projnb] == 0)
                                        {
                                            if (
                                                (
                                                (Program.Config.data.CPcond[condnb].cbase[i].run.type == ControllerConfig.CPRUN_AMB)
                                                &&
                                                (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPamb[Program.Config.data.CPcond[condnb].cbase[i].run.nb].projvalid)
                                                , projnb) != 0)
                                                )
                                                ||
                                                (
                                                (Program.Config.data.CPcond[condnb].cbase[i].run.type == ControllerConfig.CPRUN_AMBCW)
                                                &&
                                                (Program.Config.data.CPambcw[Program.Config.data.CPcond[condnb].cbase[i].run.nb].projnb == (projnb + 1))
                                                )
                                                ||
                                                (
                                                (Program.Config.data.CPcond[condnb].cbase[i].run.type == ControllerConfig.CPRUN_SCNDYN)
                                                &&
                                                (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPscndyn[Program.Config.data.CPcond[condnb].cbase[i].run.nb].projvalid)
                                                , projnb) != 0)
                                                )
                                                )
                                            {
                                                MONIdata.rundata[projnb] = Program.Config.data.CPcond[condnb].cbase[i].run;
                                                MONIdata.projdata[projnb].ModifCommand = Program.Config.data.CPcond[condnb].cbase[i].modif;
                                                MONIdata.timeforce[projnb] = Program.Config.data.CPcond[condnb].tforcage;
                                            }
                                        }
                                    }
                                    
                                }

                            }
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Advances one proj's scene step and wraps to 0 at CPSCNDYN_STEPNB, so the last step is
        /// followed by step 0. Callers copy the new step to the followers of a group themselves.
        /// </summary>
        public static void moni_incpas(byte projnb)
        {
            if ((++MONIdata.scndata[projnb].Step) >= ControllerConfig.CPSCNDYN_STEPNB)
            {
                MONIdata.scndata[projnb].Step = 0;
            }
        }

        /// <summary>
        /// Advances the dynamic scene program of each proj running scndyn. Projs at the same scene,
        /// step and nexttime are grouped: majcmd_handled[j] holds the 1-based index of the group's
        /// leader, or 0 when j does not run scndyn. The leader's program is executed once and each
        /// change is copied to the followers so they stay in step. Commands are read and run in a
        /// loop until a wait or stop ends this call's turn. They may start ambs through
        /// moni_ambdynnew, change rundata or queue DALI scenes.
        /// </summary>
        public static void moni_majdatascndynprojs()
        {
            byte i, j, k;
            UInt16 cmd;
            byte tempbyte, cont;
            ControllerConfig.CPRUN tempRUN;

            // tempRUN is reused for each amb started from a step; only its nb changes, and its
            // type stays amb.
            tempRUN.type = ControllerConfig.CPRUN_AMB;


            // Each scndyn proj starts as its own leader with value i + 1; other projs get 0 and
            // take no part.
            for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
            {
                if (MONIdata.rundata[i].type == ControllerConfig.CPRUN_SCNDYN)
                {
                    MONITORshare.majcmd_handled[i] = (byte)(i + 1);
                }
                else
                {
                    MONITORshare.majcmd_handled[i] = 0;
                }
            }

            // A later proj j joins leader i when its entry is still above i, meaning no earlier
            // leader has claimed it, and it matches i's scene, step and nexttime. With projs 0, 2
            // and 3 in scndyn and only 0 and 3 matching, the table ends as [1, 0, 3, 1]: proj 3
            // follows 0 and proj 2 leads itself.
            for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
            {
                if (MONITORshare.majcmd_handled[i] != 0)
                {
                    for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                    {
                        if (
                            (MONITORshare.majcmd_handled[j] > i)
                            &&
                            (MONIdata.scndata[j].SceneNumber == MONIdata.scndata[i].SceneNumber)
                            &&
                            (MONIdata.scndata[j].Step == MONIdata.scndata[i].Step)
                            &&
                            (MONIdata.scndata[j].nexttime == MONIdata.scndata[i].nexttime)
                            )
                        {
                            MONITORshare.majcmd_handled[j] = (byte)(i + 1);
                        }
                    }
                }
            }

            // Only leaders, whose entry equals their own index + 1, execute commands; followers
            // change only through the copies below.
            for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
            {
                if (MONITORshare.majcmd_handled[i] == (i + 1))
                {
                    // A pending wait counts down for the leader and its followers, and no command
                    // runs on this call.
                    if (MONIdata.scndata[i].nexttime > 0)
                    {
                        (MONIdata.scndata[i].nexttime)--;
                        for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                        {
                            if (MONITORshare.majcmd_handled[j] == (i + 1))
                            {
                                (MONIdata.scndata[j].nexttime)--;
                            }
                        }
                    }
                    else
                    {

                        // cont is a byte. Each command that lets the program go on increments it,
                        // and 0 stops the loop. Incrementing from 255 wraps to 0 in the default
                        // unchecked context, which bounds the loop to 255 commands per call and
                        // lets the goto-to-self case below stop at once.
                        cont = 1;
                        while (cont > 0)
                        {
                            // The command word is read from the leader's current scene and step,
                            // and the bits under CP_SCN_PRGTYPE_MASK choose the command.
                            cmd = Program.Config.data.CPscndyn[MONIdata.scndata[i].SceneNumber].cmd[MONIdata.scndata[i].Step];
                            switch (cmd &ControllerConfig.CP_SCN_PRGTYPE_MASK)
                            {
                                case ControllerConfig.CP_SCNCMD_STOPORRETURN:    // end or return of seq
                                    // Return entries hold scene + 1, so 0 means the stack is
                                    // empty. In that case the stop ends the program, and the
                                    // leader and followers drop to unassigned.
                                    if (MONIdata.scndata[i].scnreturn[0] == 0)
                                    {   //end of seq
                                        cont = 0;
                                        for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                        {
                                            if (MONITORshare.majcmd_handled[j] == (i + 1))
                                            {
                                                MONIdata.rundata[j].type = ControllerConfig.CPRUN_UNAFF;
                                            }
                                        }

                                    }
                                    else
                                    {   //return of seq
                                        // Pops one return. The scene goes back to the stored value
                                        // minus one at the stored step, the remaining entries
                                        // shift down and the top is cleared. Execution then goes
                                        // on in the resumed scene.
                                        for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                        {
                                            if (MONITORshare.majcmd_handled[j] == (i + 1))
                                            {
                                                MONIdata.scndata[j].SceneNumber = (byte)(MONIdata.scndata[j].scnreturn[0] - 1);
                                                MONIdata.scndata[j].Step = MONIdata.scndata[j].pasreturn[0];
                                                for (k = 0; k < (MONI_SEQCTSDEPTH - 1); k++)
                                                {
                                                    MONIdata.scndata[j].scnreturn[k] = MONIdata.scndata[j].scnreturn[k + 1];
                                                    MONIdata.scndata[j].pasreturn[k] = MONIdata.scndata[j].pasreturn[k + 1];
                                                }
                                                MONIdata.scndata[j].scnreturn[MONI_SEQCTSDEPTH - 1] = 0;
                                                MONIdata.scndata[j].pasreturn[MONI_SEQCTSDEPTH - 1] = 0;
                                            }
                                        }
                                        cont++;
                                    }
                                    break;
                                // Stores the time field as timeprog, which later amb starts use as
                                // their fade time; this command does not wait by itself.
                                case ControllerConfig.CP_SCNCMD_WAITTIME:   //time
                                    MONIdata.scndata[i].timeprog = (UInt16)(cmd & ControllerConfig.CP_SCNCMD_TIMEMASK);
                                    moni_incpas(i);
                                    for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if(MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            MONIdata.scndata[j].timeprog = MONIdata.scndata[i].timeprog;
                                            MONIdata.scndata[j].Step = MONIdata.scndata[i].Step;
                                        }
                                    }
                                    cont++;
                                    break;
                                case ControllerConfig.CP_SCNCMD_ACTAMB:      //amb
                                    // After masking, 0 and CP_SCNCMD_ACTAMB_SWITCH do nothing.
                                    // Values below CP_SCNCMD_ACTAMB_LIST name amb value − 1, so 3
                                    // starts amb 2. Higher values name amb list value −
                                    // (CP_SCNCMD_ACTAMB_LIST + 1).
                                    cmd &= ControllerConfig.CP_SCN_ACTAMB_MASK;
                                    switch (cmd)
                                    {
                                        case 0:    //nothing 
                                            break;
                                        case ControllerConfig.CP_SCNCMD_ACTAMB_SWITCH:   //curnextamb 
                                            break;
                                        default:
                                            if (cmd < ControllerConfig.CP_SCNCMD_ACTAMB_LIST)
                                            {
                                                tempRUN.nb = (byte)(cmd - 1);
                                                for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                                {
                                                    if ((MONITORshare.majcmd_handled[j] == (i + 1))
                                                            &&
                                                            (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPamb[tempRUN.nb].projvalid)
                                                            , j) != 0)
                                                        )
                                                    {
                                                        // The amb transition starts with the step's timeprog
                                                        // as fade time, overriding the amb's own prog.
                                                        // rundata is not changed, so the proj stays in
                                                        // scndyn while it fades.
                                                        moni_ambdynnew(j, tempRUN);
                                                        MONIdata.projdata[j].timestop = MONIdata.scndata[i].timeprog;
                                                        MONIdata.projdata[j].timelength = MONIdata.scndata[i].timeprog;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Each nonzero list entry is started on each group
                                                // member it is valid for. When several entries fit
                                                // the same proj, the later entry's call overwrites
                                                // the earlier one's targets.
                                                for (k = 0; k < ControllerConfig.CP_SCNAMBLIST_MAXAMBLIST; k++)
                                                {
                                                    tempRUN.nb = Program.Config.data.CPamblist[cmd - (ControllerConfig.CP_SCNCMD_ACTAMB_LIST + 1)].amb[k];
                                                    if (tempRUN.nb != 0)
                                                    {
                                                        tempRUN.nb = (byte)(tempRUN.nb - 1);
                                                        for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                                        {
                                                            if ((MONITORshare.majcmd_handled[j] == (i + 1))
                                                                    &&
                                                                    (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPamb[tempRUN.nb].projvalid)
                                                                    , j) != 0)
                                                                )
                                                            {
                                                                moni_ambdynnew(j, tempRUN);
                                                                MONIdata.projdata[j].timestop = MONIdata.scndata[i].timeprog;
                                                                MONIdata.projdata[j].timelength = MONIdata.scndata[i].timeprog;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            break;
                                    }
                                    // After an amb command the step advances, and the loop goes on
                                    // to the next command in the same call.
                                    moni_incpas(i);
                                    for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if (MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            MONIdata.scndata[j].Step = MONIdata.scndata[i].Step;
                                        }
                                    }
                                    cont++;
                                    break;
                                case ControllerConfig.CP_SCNCMD_WAITRND:   //rndtime
                                    // A time field of 0 clears nexttime and goes straight on. A
                                    // nonzero field loads nexttime with field − 1 and ends this
                                    // call. With field 5, nexttime is 4, the next four calls count
                                    // it down to 0, and the fifth call resumes at the following
                                    // step. No random number is drawn here.
                                    if ((cmd & ControllerConfig.CP_SCNCMD_TIMEMASK) == 0)
                                    {
                                        for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                        {
                                            if (MONITORshare.majcmd_handled[j] == (i + 1))
                                            {
                                                MONIdata.scndata[j].nexttime = 0;
                                            }
                                        }
                                        cont++;
                                    }
                                    else
                                    {
                                        for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                        {
                                            if (MONITORshare.majcmd_handled[j] == (i + 1))
                                            {
                                                MONIdata.scndata[j].nexttime = (ushort)((cmd & ControllerConfig.CP_SCNCMD_TIMEMASK) - 1);
                                            }
                                        }
                                        cont = 0;
                                    }
                                    // The step advances before the wait, so the program resumes
                                    // after this command.
                                    moni_incpas(i);
                                    for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if (MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            MONIdata.scndata[j].Step = MONIdata.scndata[i].Step;
                                        }
                                    }
                                    break;
                                // The low six bits give the target step. When the group is already
                                // at that step, cont is set to 255 so the increment below wraps it
                                // to 0 and the loop ends, instead of re-reading the same goto
                                // until the counter wraps.
                                case ControllerConfig.CP_SCNCMD_GOTOSTEP:   //goto step
                                    for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if (MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            if (MONIdata.scndata[j].Step != (cmd & 63))
                                            {
                                                MONIdata.scndata[j].Step = (byte)(cmd & 63);
                                            }
                                            else
                                            {
                                                cont = 255;
                                            }
                                        }
                                    }
                                    cont++;
                                    break;
                                // Repeat loop kept on the leader. The first time the command is
                                // met, RepeatCount is 0: it loads the count from bits 0–5 and the
                                // target step from bits 6–11 without moving, and the loop re-reads
                                // the same command. Each later pass decrements the count and jumps
                                // back while it is nonzero, then moves on. With a count of 3, the
                                // section before the command runs three times in all.
                                case ControllerConfig.CP_SCNCMD_NXGOTOSTEP:   //goto step Nx
                                    if (MONIdata.scndata[i].RepeatCount != 0)
                                    {
                                        MONIdata.scndata[i].RepeatCount--;
                                        if (MONIdata.scndata[i].RepeatCount != 0)
                                        {
                                            MONIdata.scndata[i].Step = MONIdata.scndata[i].RepeatStep;
                                        }
                                        else
                                        {
                                            moni_incpas(i);
                                        }
                                        cont++;
                                    }
                                    else
                                    {
                                        MONIdata.scndata[i].RepeatCount = (byte)(cmd & 63);
                                        MONIdata.scndata[i].RepeatStep = (byte)((cmd & 4032) >> 6);
                                        cont++;
                                    }
                                    // The repeat state and step are copied to the followers after
                                    // either branch, so the group stays identical.
                                    for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if (MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            MONIdata.scndata[j].RepeatCount = MONIdata.scndata[i].RepeatCount;
                                            MONIdata.scndata[j].RepeatStep = MONIdata.scndata[i].RepeatStep;
                                            MONIdata.scndata[j].Step = MONIdata.scndata[i].Step;
                                        }
                                    }
                                    break;
                                // Jumps to scene cmd & 255 at step 0 without touching the return
                                // stack.
                                case ControllerConfig.CP_SCNCMD_GOTOSEQ:   //goto seq
                                    for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if (MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            MONIdata.scndata[j].SceneNumber = (byte)(cmd & 255);
                                            MONIdata.scndata[j].Step = 0;
                                        }
                                    }
                                    cont++;
                                    break;
                                // Counts the used return entries. A sub-scene call is pushed only
                                // while fewer than CP_SCNRETURN_MAXRETURN − 1 are in use;
                                // otherwise the command is skipped and the program moves to the
                                // next step.
                                case ControllerConfig.CP_SCNCMD_GOSUBSEQ:   //go sub seq
                                    for (j = 0; (j < ControllerConfig.CP_SCNRETURN_MAXRETURN) && (MONIdata.scndata[i].scnreturn[j] != 0); j++) ;
                                    if (j >= (ControllerConfig.CP_SCNRETURN_MAXRETURN - 1))
                                    {
                                        moni_incpas(i);
                                        for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                                        {
                                            if (MONITORshare.majcmd_handled[j] == (i + 1))
                                            {
                                                MONIdata.scndata[j].Step = MONIdata.scndata[i].Step;
                                            }
                                        }
                                        cont++;
                                    }
                                    else
                                    {
                                        // Pushes by shifting each entry up one slot and copying
                                        // each shifted slot to the followers. It then stores scene
                                        // + 1 and the step after this command as the return point,
                                        // and jumps to the sub-scene at step 0.
                                        for (j = (byte)(ControllerConfig.CP_SCNRETURN_MAXRETURN - 1); j != 0; j--)
                                        {
                                            MONIdata.scndata[i].scnreturn[j] = MONIdata.scndata[i].scnreturn[j - 1];
                                            MONIdata.scndata[i].pasreturn[j] = MONIdata.scndata[i].pasreturn[j - 1];
                                            for (k = (byte)(i + 1); k < ControllerConfig.CP_MAXPROJNB; k++)
                                            {
                                                if (MONITORshare.majcmd_handled[k] == (i + 1))
                                                {
                                                    MONIdata.scndata[k].scnreturn[j] = MONIdata.scndata[i].scnreturn[j];
                                                    MONIdata.scndata[k].pasreturn[j] = MONIdata.scndata[i].pasreturn[j];
                                                }
                                            }
                                        }
                                        MONIdata.scndata[i].scnreturn[0] = (byte)(MONIdata.scndata[i].SceneNumber + 1);
                                        // The step is advanced before it is saved, so a later
                                        // return resumes after the call instead of repeating it.
                                        moni_incpas(i);
                                        MONIdata.scndata[i].pasreturn[0] = MONIdata.scndata[i].Step;
                                        MONIdata.scndata[i].SceneNumber = (byte)(cmd & 255);
                                        MONIdata.scndata[i].Step = 0;
                                        for (k = (byte)(i + 1); k < ControllerConfig.CP_MAXPROJNB; k++)
                                        {
                                            if (MONITORshare.majcmd_handled[k] == (i + 1))
                                            {
                                                MONIdata.scndata[k].scnreturn[0] = MONIdata.scndata[i].scnreturn[0];
                                                MONIdata.scndata[k].pasreturn[0] = MONIdata.scndata[i].pasreturn[0];
                                                MONIdata.scndata[k].SceneNumber = MONIdata.scndata[i].SceneNumber;
                                                MONIdata.scndata[k].Step = 0;
                                            }
                                        }
                                        cont++;
                                    }
                                    break;
                                case ControllerConfig.CP_SCNCMD_RNDGOTOAMBLIST:     //rnd amblist
                                    // A zero low byte does nothing but advance. Otherwise
                                    // (byte)(cmd − 1) equals that low byte minus one, since
                                    // subtracting 1 from a nonzero low byte borrows nothing, so a
                                    // low byte of 4 picks amb list 3.
                                    if ((cmd & 0xFF) != 0)
                                    {
                                        // k ends as the number of leading nonzero entries in the
                                        // list. A list whose first entry is empty gives k 0 and
                                        // starts nothing.
                                        for (k = 0; k < ControllerConfig.CP_SCNAMBLIST_MAXAMBLIST; k++)
                                        {
                                            if (Program.Config.data.CPamblist[(byte)(cmd - 1)].amb[k] == 0)
                                            {
                                                break;
                                            }
                                        }
                                        if (k != 0)
                                        {

                                            // rnd.Next(0, k) returns a value from 0 to k − 1,
                                            // which picks one of the k filled entries.
                                            tempbyte = (byte)(rnd.Next(0, k));
                                            while (tempbyte >= k)
                                            {
                                                tempbyte -= k;
                                            }

                                            tempRUN.nb = (byte)(Program.Config.data.CPamblist[(byte)(cmd - 1)].amb[tempbyte] - 1);
                                            for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                            {
                                                if ((MONITORshare.majcmd_handled[j] == (i + 1))
                                                        &&
                                                        (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPamb[tempRUN.nb].projvalid)
                                                        , j) != 0)
                                                    )
                                                {
                                                    // Starts the picked amb on each group member it is
                                                    // valid for, with the step's timeprog as fade time
                                                    // and fade reset to 0.
                                                    moni_ambdynnew(j, tempRUN);
                                                    MONIdata.projdata[j].timestop = MONIdata.scndata[i].timeprog;
                                                    MONIdata.projdata[j].timelength = MONIdata.scndata[i].timeprog;
                                                    MONIdata.projdata[j].fade = 0;
                                                }
                                            }
                                        }

                                    }
                                    moni_incpas(i);
                                    for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if (MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            MONIdata.scndata[j].Step = MONIdata.scndata[i].Step;
                                        }
                                    }
                                    cont++;
                                    break;
                                case ControllerConfig.CP_SCNCMD_DALI_SCENE:
                                    for (j = i; j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if (MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            // Stores the full command and marks a pending scene
                                            // with the low nibble plus one. The marker is thus 1
                                            // to 16, and 0 means none; moni_ambdynnew clears it
                                            // when an amb or ambcw starts.
                                            MONIdata.daliscenecommand[j] = cmd;
                                            MONIdata.dalisceneprocessing[j] = (byte)((cmd & 15) + 1);

                                        }
                                    }
                                    moni_incpas(i);
                                    for (j = (byte)(i + 1); j < ControllerConfig.CP_MAXPROJNB; j++)
                                    {
                                        if (MONITORshare.majcmd_handled[j] == (i + 1))
                                        {
                                            MONIdata.scndata[j].Step = MONIdata.scndata[i].Step;
                                        }
                                    }
                                    cont++;
                                    break;
                                // An unknown command ends the loop without advancing, so the same
                                // command is read again on the next call.
                                default:
                                    cont = 0;
                                    break;
                            }

                            
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Returns 1 when run.nb indexes an existing entry of its type, counted from CPinfodata;
        /// with amb.nb equal to 4, amb numbers 0 to 3 pass. Unassigned and year-calendar runs
        /// always pass, and any type not listed returns 0. moni_runcmd does nothing for a run that
        /// gets 0.
        /// </summary>
        public static byte moni_runcmdenable(ref ControllerConfig.CPRUN run)
        {
            switch (run.type)
            {
                case ControllerConfig.CPRUN_AMB:
                    if (run.nb < Program.Config.data.CPinfodata.amb.nb)
                    {
                        return 1;
                    }
                    break;
                case ControllerConfig.CPRUN_AMBLIST:
                    if (run.nb < Program.Config.data.CPinfodata.amblist4.nb)
                    {
                        return 1;
                    }
                    break;
                case ControllerConfig.CPRUN_AMBCW:
                    if (run.nb < Program.Config.data.CPinfodata.ambcw.nb)
                    {
                        return 1;
                    }
                    break;
                case ControllerConfig.CPRUN_SCNDYN:
                    if (run.nb < Program.Config.data.CPinfodata.scndyn.nb)
                    {
                        return 1;
                    }
                    break;
                case ControllerConfig.CPRUN_COND:
                    if (run.nb < Program.Config.data.CPinfodata.cond.nb)
                    {
                        return 1;
                    }
                    break;
                case ControllerConfig.CPRUN_CONDLIST:
                    if (run.nb < Program.Config.data.CPinfodata.condlist4.nb)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPRUN_CALMONTH:
                    if (run.nb < Program.Config.data.CPinfodata.calmonth.nb)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPRUN_CALWEEK:
                    if (run.nb < Program.Config.data.CPinfodata.calweek.nb)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPRUN_CALDAY:
                    if (run.nb < Program.Config.data.CPinfodata.calday.nb)
                    {
                        return 1;
                    }
                    break;

                case ControllerConfig.CPRUN_UNAFF:
                case ControllerConfig.CPRUN_CALYEAR:
                     return 1;
            }
            return 0;
        }


        /// <summary>
        /// Starts a transition of proj projnb toward a new run without touching rundata. An amb
        /// sets the channel start values to the current ones and the stop values to the amb's
        /// colour, over the amb's prog time. An ambcw does the same in normal mode, or sets
        /// detector setpoints in its regulation modes. A scndyn resets the proj's scene program to
        /// step 0 of scene nb. Other run types change nothing.
        /// </summary>
        public static void moni_ambdynnew(byte projnb, ControllerConfig.CPRUN rundata)
        {
            byte i, k;
            UInt16 j;


            switch (rundata.type)
            {
                case ControllerConfig.CPRUN_AMB:    //amb

                    MONIdata.dalisceneprocessing[projnb] = 0;

                    // proj_getindexcolor resolves the colour the amb sets for this proj into a row
                    // of CPprojcolor, whose values become the stop levels.
                    j = Program.Config.proj_getindexcolor(projnb, Program.Config.data.CPamb[rundata.nb].proj[projnb]);

                    // Only the channels of the proj's type are set; the rest of the four-entry
                    // arrays keep their older values.
                    for (i = 0; i < Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[projnb]]; i++)
                    {
                        MONIdata.projdata[projnb].valstart[i] = MONIdata.projdata[projnb].valinst[i];
                        MONIdata.projdata[projnb].valstop[i] = Program.Config.data.CPprojcolor[j].value[i];
                    }
                    // The low 15 bits of prog give the fade length. Bit 15 of timestop is kept
                    // free because moni_calcvalues treats 0x8000 and above as regulation states.
                    MONIdata.projdata[projnb].timestop = (ushort)(Program.Config.data.CPamb[rundata.nb].prog & 32767);
                    MONIdata.projdata[projnb].timelength = MONIdata.projdata[projnb].timestop;
                    
                    MONIdata.projdata[projnb].fade = 0;
                    // A detector number set (pasv_detect nonzero) with bit 7 clear switches the
                    // proj to detector regulation by setting timestop to 0x8000, which
                    // moni_calcvalues starts from. With bit 7 set the normal fade runs instead,
                    // and moni_runcmdamb_1 may catch it up.
                    if (((Program.Config.data.CPamb[rundata.nb].pasv_detect & 128) == 0) && (Program.Config.data.CPamb[rundata.nb].pasv_detect != 0))
                    {
                        MONIdata.projdata[projnb].timestop = 0x8000;
                    }

                    MONIdata.projdata[projnb].detecttimelength = 0;
                    MONIdata.projdata[projnb].detecttimestop = 0;

                    break;
                case ControllerConfig.CPRUN_AMBCW:    //ambcw

                    // Ambcw works on two channels. A proj with any other channel count is left as
                    // it was, pending DALI scene included.
                    if (Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[projnb]] != 2)   // must have 2
                    {
                        break;//do nothing colorwatch amb requier a projnb & projset of 2 channels
                    }


                    MONIdata.dalisceneprocessing[projnb] = 0;

                    switch (Program.Config.data.CPambcw[rundata.nb].mode)
                    {
                        default:
                            break;
                        case ControllerConfig.CPAMBCW.NORMAL_MODE:
                            for (k = 0; k < 2; k++)
                            {
                                MONIdata.projdata[projnb].valstart[k] = MONIdata.projdata[projnb].valinst[k];
                                MONIdata.projdata[projnb].valstop[k] = Program.Config.data.CPambcw[rundata.nb].projvalue[k];
                            }
                            MONIdata.projdata[projnb].timestop = (ushort)(Program.Config.data.CPambcw[rundata.nb].progtime & 32767);
                            MONIdata.projdata[projnb].timelength = MONIdata.projdata[projnb].timestop;
                            
                            MONIdata.projdata[projnb].fade = 0;
                            MONIdata.projdata[projnb].detecttimelength = 0;
                            MONIdata.projdata[projnb].detecttimestop = 0;
                            break;
                        // The regulation modes take effect only when their needed detector numbers
                        // are set. Then timestop becomes 0x8000 and the setpoints fade from the
                        // current detectvalinst to Luxref and CTref over progtime. Channel values
                        // are not set here, so regulation starts from the proj's present output.
                        case ControllerConfig.CPAMBCW.ASV_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRLUXMODE:
                            if (Program.Config.data.CPambcw[rundata.nb].detect_Lux != 0)
                            {
                                MONIdata.projdata[projnb].timestop = 0x8000;

                                MONIdata.projdata[projnb].detecttimelength = Program.Config.data.CPambcw[rundata.nb].progtime;
                                MONIdata.projdata[projnb].detecttimestop = Program.Config.data.CPambcw[rundata.nb].progtime;

                                MONIdata.projdata[projnb].detectvalstart[0] = MONIdata.projdata[projnb].detectvalinst[0];
                                MONIdata.projdata[projnb].detectvalstart[1] = MONIdata.projdata[projnb].detectvalinst[1];
                                MONIdata.projdata[projnb].detectvalstop[0] = Program.Config.data.CPambcw[rundata.nb].Luxref;
                                MONIdata.projdata[projnb].detectvalstop[1] = Program.Config.data.CPambcw[rundata.nb].CTref;
                            }
                            break;
                        case ControllerConfig.CPAMBCW.ASV_PRCTMODE:
                        case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRCTMODE:
                            if (Program.Config.data.CPambcw[rundata.nb].detect_CT != 0)
                            {
                                MONIdata.projdata[projnb].timestop = 0x8000;

                                MONIdata.projdata[projnb].detecttimelength = Program.Config.data.CPambcw[rundata.nb].progtime;
                                MONIdata.projdata[projnb].detecttimestop = Program.Config.data.CPambcw[rundata.nb].progtime;

                                MONIdata.projdata[projnb].detectvalstart[0] = MONIdata.projdata[projnb].detectvalinst[0];
                                MONIdata.projdata[projnb].detectvalstart[1] = MONIdata.projdata[projnb].detectvalinst[1];
                                MONIdata.projdata[projnb].detectvalstop[0] = Program.Config.data.CPambcw[rundata.nb].Luxref;
                                MONIdata.projdata[projnb].detectvalstop[1] = Program.Config.data.CPambcw[rundata.nb].CTref;
                            }
                            break;
                        case ControllerConfig.CPAMBCW.CNT_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRLUXMODE:
                            // These modes use a difference of two lux readings, so both lux
                            // detector numbers must be set; the CT-based pair below needs both CT
                            // numbers in the same way.
                            if ((Program.Config.data.CPambcw[rundata.nb].detect_Lux != 0) && (Program.Config.data.CPambcw[rundata.nb].detect_Lux2 != 0))
                            {
                                MONIdata.projdata[projnb].timestop = 0x8000;

                                MONIdata.projdata[projnb].detecttimelength = Program.Config.data.CPambcw[rundata.nb].progtime;
                                MONIdata.projdata[projnb].detecttimestop = Program.Config.data.CPambcw[rundata.nb].progtime;

                                MONIdata.projdata[projnb].detectvalstart[0] = MONIdata.projdata[projnb].detectvalinst[0];
                                MONIdata.projdata[projnb].detectvalstart[1] = MONIdata.projdata[projnb].detectvalinst[1];
                                MONIdata.projdata[projnb].detectvalstop[0] = Program.Config.data.CPambcw[rundata.nb].Luxref;
                                MONIdata.projdata[projnb].detectvalstop[1] = Program.Config.data.CPambcw[rundata.nb].CTref;
                            }
                            break;
                        case ControllerConfig.CPAMBCW.CNT_PRCTMODE:
                        case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRCTMODE:
                            if ((Program.Config.data.CPambcw[rundata.nb].detect_CT != 0) && (Program.Config.data.CPambcw[rundata.nb].detect_CT2 != 0))
                            {
                                MONIdata.projdata[projnb].timestop = 0x8000;

                                MONIdata.projdata[projnb].detecttimelength = Program.Config.data.CPambcw[rundata.nb].progtime;
                                MONIdata.projdata[projnb].detecttimestop = Program.Config.data.CPambcw[rundata.nb].progtime;

                                MONIdata.projdata[projnb].detectvalstart[0] = MONIdata.projdata[projnb].detectvalinst[0];
                                MONIdata.projdata[projnb].detectvalstart[1] = MONIdata.projdata[projnb].detectvalinst[1];
                                MONIdata.projdata[projnb].detectvalstop[0] = Program.Config.data.CPambcw[rundata.nb].Luxref;
                                MONIdata.projdata[projnb].detectvalstop[1] = Program.Config.data.CPambcw[rundata.nb].CTref;
                            }
                            break;
                    }

                    break;

                case ControllerConfig.CPRUN_SCNDYN:    // scndyn
                    
                    // Resets the scene program fully: step 0, no wait, an empty return stack and
                    // no repeat in progress. Projs started together thus share scene, step and
                    // nexttime, and the next moni_majdatascndynprojs call groups them.
                    MONIdata.scndata[projnb].SceneNumber = rundata.nb;
                    MONIdata.scndata[projnb].Step = 0;
                    MONIdata.scndata[projnb].nexttime = 0;
                    for (k = 0; k < MONI_SEQCTSDEPTH; k++)
                    {
                        MONIdata.scndata[projnb].scnreturn[k] = 0;
                        MONIdata.scndata[projnb].pasreturn[k] = 0;
                    }
                    MONIdata.scndata[projnb].RepeatCount = 0;
                    MONIdata.scndata[projnb].RepeatStep = 0;
                    MONIdata.projdata[projnb].detecttimelength = 0;
                    MONIdata.projdata[projnb].detecttimestop = 0;
                    break;
            }
        }

        /// <summary>
        /// Applies an amb step from the day calendar to one proj. It starts the transition if the
        /// proj is not already on this amb and records the run. When the step time has already
        /// passed (dayflg set and the clock not at the step's minute) and the amb's pasv_detect has
        /// bit 7 set, it moves the fade to where it would be now. Without bit 7 the fade starts
        /// from its beginning whatever the delay.
        /// </summary>
        public static void moni_runcmdamb_1(ref ControllerConfig.CPRUN run, ref ControllerConfig.TimeSlot daystep, byte projnb, bool dayflg)
        {
            UInt32 ctemp;
            byte btemp;
            ushort lowtime;
            ushort nowtime;

            // A proj already on the same amb keeps its current fade, so repeating the step does
            // not restart it.
            if ((MONIdata.rundata[projnb].type != ControllerConfig.CPRUN_AMB)
                || (run.nb != MONIdata.rundata[projnb].nb))
            {
                moni_ambdynnew(projnb, run);
            }

            MONIdata.rundata[projnb].type = run.type;
            MONIdata.rundata[projnb].nb = run.nb;

            if ((!dayflg)
                ||
                ((daystep.h == Station.datesys.Hour) && (daystep.min == Station.datesys.Minute)))
            {
                return;
            }

            if ((Program.Config.data.CPamb[run.nb].pasv_detect & 128) != 0)
            {
                // Both times are minutes since midnight. When the step time is later than now, as
                // after midnight, the catch-up is skipped.
                lowtime = (ushort)((daystep.h) * 60 + daystep.min);
                nowtime = (ushort)(Station.datesys.Hour * 60 + Station.datesys.Minute);
                if (nowtime > lowtime)    // return at 00h00
                {

                    // Elapsed minutes times 60 are compared with prog, so prog counts in the same
                    // unit as seconds. At 7200 or more, or at or past prog, the fade is treated as
                    // finished and the channels jump to their stop values.
                    lowtime = (ushort)((nowtime - lowtime) * 60);
                    if ((lowtime >= 7200) || (Program.Config.data.CPamb[run.nb].prog <= lowtime))
                    {
                        MONIdata.projdata[projnb].timestop = 0;
                        for (btemp = 0; btemp < Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[projnb]]; btemp++)
                        {
                            MONIdata.projdata[projnb].valinst[btemp] = MONIdata.projdata[projnb].valstop[btemp];
                        }
                    }
                    else
                    {
                        // Otherwise the remaining time is prog − elapsed, and each channel moves
                        // by diff × elapsed / prog. With the step at 18:00 and now 18:02, elapsed
                        // is 120. With prog 600, valinst 20 and valstop 80, the move is 60 × 120 /
                        // 600 = 12, so valinst becomes 32 and timestop 480.
                        MONIdata.projdata[projnb].timestop =(ushort)( Program.Config.data.CPamb[run.nb].prog - lowtime);

                        for (btemp = 0; btemp < Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[projnb]]; btemp++)
                        {
                            if (MONIdata.projdata[projnb].valstop[btemp] >= MONIdata.projdata[projnb].valinst[btemp])
                            {
                                ctemp = (UInt32)(MONIdata.projdata[projnb].valstop[btemp] - MONIdata.projdata[projnb].valinst[btemp]);
                            }
                            else
                            {
                                ctemp = (UInt32)(MONIdata.projdata[projnb].valinst[btemp] - MONIdata.projdata[projnb].valstop[btemp]);
                            }
                            ctemp = ctemp * lowtime;

                            
                            ctemp = (byte)(ctemp / Program.Config.data.CPamb[run.nb].prog);

                            if (MONIdata.projdata[projnb].valstop[btemp] >= MONIdata.projdata[projnb].valinst[btemp])
                            {
                                MONIdata.projdata[projnb].valinst[btemp] += (byte)ctemp;
                            }
                            else
                            {
                                MONIdata.projdata[projnb].valinst[btemp] -= (byte)ctemp;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Ambcw counterpart of moni_runcmdamb_1. It starts the transition and records the run only
        /// when the proj is not already on this ambcw, then moves the fade forward for a step whose
        /// time has passed. In normal mode the channel values and timestop move; in the regulation
        /// modes the setpoints detectvalinst and detecttimestop move instead. No pasv_detect bit is
        /// tested here.
        /// </summary>
        public static void moni_runcmdambcw_1(ref ControllerConfig.CPRUN run, ref ControllerConfig.TimeSlot daystep, byte projnb, bool dayflg)
        {
            UInt32 ctemp;
            byte btemp;
            ushort lowtime;
            ushort nowtime;

            if ((MONIdata.rundata[projnb].type != ControllerConfig.CPRUN_AMBCW)
                || (run.nb != MONIdata.rundata[projnb].nb))
            {
                moni_ambdynnew(projnb, run);
                MONIdata.rundata[projnb].type = run.type;
                MONIdata.rundata[projnb].nb = run.nb;
            }

            if ((!dayflg)
                ||
                ((daystep.h == Station.datesys.Hour) && (daystep.min == Station.datesys.Minute)))
            {
                return;
            }

            switch (Program.Config.data.CPambcw[run.nb].mode)
            {
                default:
                    break;
                case ControllerConfig.CPAMBCW.NORMAL_MODE:
                    lowtime = (ushort)((daystep.h) * 60 + daystep.min);
                    nowtime = (ushort)(Station.datesys.Hour * 60 + Station.datesys.Minute);
                    if (nowtime > lowtime)    // return at 00h00
                    {

                        // Same catch-up rule as the amb version: elapsed minutes times 60 against
                        // progtime, treated as finished at 7200 or more.
                        lowtime = (ushort)((nowtime - lowtime) * 60);
                        if ((lowtime >= 7200) || (Program.Config.data.CPambcw[run.nb].progtime <= lowtime))
                        {
                            MONIdata.projdata[projnb].timestop = 0;
                            for (btemp = 0; btemp < 2; btemp++)
                            {
                                MONIdata.projdata[projnb].valinst[btemp] = MONIdata.projdata[projnb].valstop[btemp];
                            }
                        }
                        else
                        {
                            MONIdata.projdata[projnb].timestop = (ushort)(Program.Config.data.CPambcw[run.nb].progtime - lowtime);

                            for (btemp = 0; btemp < 2; btemp++)
                            {
                                if (MONIdata.projdata[projnb].valstop[btemp] >= MONIdata.projdata[projnb].valinst[btemp])
                                {
                                    ctemp = (UInt32)(MONIdata.projdata[projnb].valstop[btemp] - MONIdata.projdata[projnb].valinst[btemp]);
                                }
                                else
                                {
                                    ctemp = (UInt32)(MONIdata.projdata[projnb].valinst[btemp] - MONIdata.projdata[projnb].valstop[btemp]);
                                }
                                ctemp = ctemp * lowtime;
                                

                                ctemp = (byte)(ctemp / Program.Config.data.CPambcw[run.nb].progtime);

                                if (MONIdata.projdata[projnb].valstop[btemp] >= MONIdata.projdata[projnb].valinst[btemp])
                                {
                                    MONIdata.projdata[projnb].valinst[btemp] += (byte)ctemp;
                                }
                                else
                                {
                                    MONIdata.projdata[projnb].valinst[btemp] -= (byte)ctemp;
                                }
                            }
                        }
                    }
                    break;
                case ControllerConfig.CPAMBCW.ASV_PRLUXMODE:
                case ControllerConfig.CPAMBCW.ASV_PRCTMODE:
                case ControllerConfig.CPAMBCW.CNT_PRLUXMODE:
                case ControllerConfig.CPAMBCW.CNT_PRCTMODE:
                case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRLUXMODE:
                case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRCTMODE:
                case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRLUXMODE:
                case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRCTMODE:
                    lowtime = (ushort)((daystep.h) * 60 + daystep.min);
                    nowtime = (ushort)(Station.datesys.Hour * 60 + Station.datesys.Minute);
                    if (nowtime > lowtime)    // return at 00h00
                    {

                        // Regulation modes catch up the setpoints toward Luxref and CTref rather
                        // than the channel levels.
                        lowtime = (ushort)((nowtime - lowtime) * 60);
                        if ((lowtime >= 7200) || (Program.Config.data.CPambcw[run.nb].progtime <= lowtime))
                        {
                            MONIdata.projdata[projnb].detecttimestop = 0;
                            for (btemp = 0; btemp < 2; btemp++)
                            {
                                MONIdata.projdata[projnb].detectvalinst[btemp] = MONIdata.projdata[projnb].detectvalstop[btemp];
                            }
                        }
                        else
                        {
                            MONIdata.projdata[projnb].detecttimestop = (ushort)(Program.Config.data.CPambcw[run.nb].progtime - lowtime);

                            for (btemp = 0; btemp < 2; btemp++)
                            {
                                if (MONIdata.projdata[projnb].detectvalstop[btemp] >= MONIdata.projdata[projnb].detectvalinst[btemp])
                                {
                                    ctemp = (UInt32)(MONIdata.projdata[projnb].detectvalstop[btemp] - MONIdata.projdata[projnb].detectvalinst[btemp]);
                                }
                                else
                                {
                                    ctemp = (UInt32)(MONIdata.projdata[projnb].detectvalinst[btemp] - MONIdata.projdata[projnb].detectvalstop[btemp]);
                                }
                                ctemp = ctemp * lowtime;
                                

                                ctemp = (byte)(ctemp / Program.Config.data.CPambcw[run.nb].progtime);

                                if (MONIdata.projdata[projnb].detectvalstop[btemp] >= MONIdata.projdata[projnb].detectvalinst[btemp])
                                {
                                    MONIdata.projdata[projnb].detectvalinst[btemp] += (byte)ctemp;
                                }
                                else
                                {
                                    MONIdata.projdata[projnb].detectvalinst[btemp] -= (byte)ctemp;
                                }
                            }
                        }
                    }
                    break;
            }
        }


        /// <summary>
        /// Carries out one run command after checking it with moni_runcmdenable. A condition list
        /// only becomes the global run, and it clears each hold and filter when the list changes.
        /// Any other type clears the global run and all holds, then applies the run to each proj it
        /// concerns. Per-proj runs are also stored in the eeprom monirun table, which is written to
        /// file once at the end if any entry changed.
        /// </summary>
        public static void moni_runcmd(ref ControllerConfig.CPRUN run, ref ControllerConfig.TimeSlot daystep, bool dayflg)
        {
            byte i, j;
            ControllerConfig.CPRUN rtemp;
            byte monirunchanged = 0;

            if (moni_runcmdenable(ref run) == 0)
            {
                return;
            }

            if (run.type == ControllerConfig.CPRUN_CONDLIST)
            {
                // The reset happens only when the list changes, so repeating the same
                // condition-list step keeps the running filters and holds.
                if ((MONIdata.globalrun.type != ControllerConfig.CPRUN_CONDLIST)
                    || (MONIdata.globalrun.nb != run.nb))
                {
                    for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
                    {
                        MONIdata.timeforce[i] = 0;
                    }

                    for (i = 0; i < ControllerConfig.CPCOND_NB; i++)
                    {
                        for (j = 0; j < ControllerConfig.CPCOND_BASENB; j++)
                        {
                            MONIdata.conddata.timefiltre[i, j] = 0;
                        }
                    }

                    MONIdata.globalrun = run;
                }
            }
            else
            {
                // A direct run ends condition-list mode and drops every hold, so no earlier
                // forcing from conditions can block it.
                MONIdata.globalrun.type = ControllerConfig.CPRUN_UNAFF;

                for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
                {
                    MONIdata.timeforce[i] = 0;
                }


                // le reste c'est pour bouger les projecteurs suivant ce qu on a dans le run
                for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
                {
                    switch (run.type)
                    {
                        case ControllerConfig.CPRUN_AMB:    // run un amb
                            if (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPamb[run.nb].projvalid)
                                     , i) == 0)
                            {
                                continue;
                            }
                            // monirun keeps the last run of each fixture, so it can be restored
                            // after a restart. monirunchanged marks that the file must be rewritten.
                            if ((Program.Config.eeprom.monirun[i].type != run.type) || (Program.Config.eeprom.monirun[i].nb != run.nb)
                                )
                            {
                                Program.Config.eeprom.monirun[i].type = run.type;
                                Program.Config.eeprom.monirun[i].nb = run.nb;
                                monirunchanged = 1;
                            }

                            moni_runcmdamb_1(ref run, ref daystep, i, dayflg);
                            // Resets the modifier to mode 0x80 with amount 0, which
                            // moni_calcvalues turns into modifused = CP_HALTERMIDDLE × 3. This
                            // drops any modifier set by a condition.
                            MONIdata.projdata[i].ModifCommand = 128;
                            break;
                        case ControllerConfig.CPRUN_AMBLIST:    // run un amb16
                            rtemp.type = ControllerConfig.CPRUN_UNAFF;
                            rtemp.nb = 0;

                            // Scans the whole list and keeps the last amb valid for this proj, so
                            // when several fit, the later entry wins. A proj that no entry fits is
                            // skipped.
                            for (j = 0; j < ControllerConfig.CP_SCNAMBLIST_MAXAMBLIST; j++)
                            {
                                if((Program.Config.data.CPamblist[run.nb].amb[j] != 0)
                                    && (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPamb[Program.Config.data.CPamblist[run.nb].amb[j]-1].projvalid)
                                 , i) != 0) )
                                {
                                    rtemp.type = ControllerConfig.CPRUN_AMB;
                                    rtemp.nb = (byte)(Program.Config.data.CPamblist[run.nb].amb[j] - 1);
                                }
                            } 
                            if (rtemp.type != ControllerConfig.CPRUN_AMB)
                            {
                                continue;
                            }

                            if ((Program.Config.eeprom.monirun[i].type != rtemp.type) || (Program.Config.eeprom.monirun[i].nb != rtemp.nb)
                                )
                            {
                                Program.Config.eeprom.monirun[i].type = rtemp.type;
                                Program.Config.eeprom.monirun[i].nb = rtemp.nb;
                                monirunchanged = 1;
                            }

                            moni_runcmdamb_1(ref rtemp, ref daystep, i, dayflg);
                            MONIdata.projdata[i].ModifCommand = 128;
                            break;
                        case ControllerConfig.CPRUN_AMBCW:    // ambcw
                            // An ambcw names one proj by a 1-based number, so only proj i = projnb
                            // − 1 is driven.
                            if (Program.Config.data.CPambcw[run.nb].projnb != (i + 1))
                            {
                                continue;
                            }
                            if ((Program.Config.eeprom.monirun[i].type != run.type) || (Program.Config.eeprom.monirun[i].nb != run.nb)
                                )
                            {
                                Program.Config.eeprom.monirun[i].type = run.type;
                                Program.Config.eeprom.monirun[i].nb = run.nb;
                                monirunchanged = 1;

                                // A newly stored ambcw clears the recorded last changes that
                                // moni_calcvalues uses to limit the step size on a change of
                                // direction.
                                for (j = 0; j < 2; j++)
                                {
                                    MONIdata.projdata[i].valmodified[j] = 0;
                                }

                            }

                            moni_runcmdambcw_1(ref run, ref daystep, i, dayflg);
                            MONIdata.projdata[i].ModifCommand = 128;
                            break;
                        case ControllerConfig.CPRUN_SCNDYN:    // seqdyn
                            if (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPscndyn[run.nb].projvalid)
                                     , i) == 0)
                            {
                                continue;
                            }

                            if ((Program.Config.eeprom.monirun[i].type != run.type) || (Program.Config.eeprom.monirun[i].nb != run.nb)
                                )
                            {
                                Program.Config.eeprom.monirun[i].type = run.type;
                                Program.Config.eeprom.monirun[i].nb = run.nb;
                                monirunchanged = 1;
                            }

                            // A proj already running this scndyn keeps its place in the program.
                            if ((MONIdata.rundata[i].type == ControllerConfig.CPRUN_SCNDYN) && (run.nb == MONIdata.rundata[i].nb))
                            {   // already running, do nothing.
                                break;
                            }
                            MONIdata.rundata[i].type = run.type;
                            MONIdata.rundata[i].nb = run.nb;
                            moni_ambdynnew(i, run);
                            MONIdata.projdata[i].ModifCommand = 128;
                            break;
                        // A condition run is only recorded in monirun here; rundata is not
                        // changed.
                        case ControllerConfig.CPRUN_COND:    // cond
                            if (ControllerConfig.CP_romisprojvalid(ref (Program.Config.data.CPcond[run.nb].projvalid)
                                     , i) == 0)
                            {
                                continue;
                            }

                            if ((Program.Config.eeprom.monirun[i].type != run.type) || (Program.Config.eeprom.monirun[i].nb != run.nb)
                                )
                            {
                                Program.Config.eeprom.monirun[i].type = run.type;
                                Program.Config.eeprom.monirun[i].nb = run.nb;
                                monirunchanged = 1;
                            }


                            break;
                        // Stop resets rundata for every proj, whatever its projvalid.
                        case ControllerConfig.CPRUN_UNAFF:    // 0 stop
                            MONIdata.rundata[i].type = ControllerConfig.CPRUN_UNAFF;
                            MONIdata.rundata[i].nb = 0;
                            if ((Program.Config.eeprom.monirun[i].type != ControllerConfig.CPRUN_UNAFF) )
                            {
                                Program.Config.eeprom.monirun[i].type = ControllerConfig.CPRUN_UNAFF;
                                Program.Config.eeprom.monirun[i].nb = 0;
                                monirunchanged = 1;
                            }

                            break;
                        default:
                            break;
                    }
                }

                if (monirunchanged != 0)
                {
                    Program.Config.eeprom.writetofile();
                }

            }
        }


        /// <summary>
        /// Picks today's calday from the run type, loads it when the day changes or at 00:00, and
        /// runs its steps whose time has come, in order. daynbrunning holds the calday index plus
        /// one, with 0 meaning no day program, so a run type without a calendar clears it and the
        /// method returns.
        /// </summary>
        public static void moni_calminhandle(ref ControllerConfig.CPRUN run)
        {
            byte tempb;
            byte olddaynbrunning = MONIdata.daynbrunning;
            ControllerConfig.CPRUN rtemp;


            switch (run.type)
            {
                case ControllerConfig.CPRUN_CALYEAR:     //caldefault
                    byte tempyear;
                    // Years outside 2000–2099 fall back to year entry 0. Inside that span the year
                    // index wraps at CPCAL_YEAR_NB.
                    if ((Station.datesys.Year < 2000) || (Station.datesys.Year > 2099))
                    {
                        tempyear = 0;
                    }
                    else
                    {
                        tempyear = (byte)((Station.datesys.Year - 2000) % ControllerConfig.CPCAL_YEAR_NB);
                    }

                    byte tempmonth = (byte)(Station.datesys.Month - 1);


                    // Month and day are turned into 0-based indexes into the year entry's monthday
                    // table.
                    tempb = Program.Config.data_se.calyear[tempyear].monthday[tempmonth, (Station.datesys.Day - 1)];
                    // A year entry with bit 7 clear is the calday index itself. With bits 7 and 6
                    // set, the low six bits pick a month calendar, read at position days-from-date
                    // modulo 28. With bit 7 alone, they pick a week calendar.
                    if ((tempb & 0x80) == 0x80)
                    {   //override
                        if ((tempb & 0xC0) == 0xC0)
                        {
                            MONIdata.daynbrunning = Program.Config.data_se.calmonth[(tempb & 0x3F)].dayinmonth[Plant.astro.date_daysfromdataactualize(Station.datesys) % 28];
                        }
                        else
                        {
                            if (Station.datesys.DayOfWeek != DayOfWeek.Sunday)
                            {
                                // DayOfWeek counts Sunday as 0, so subtracting 1 gives Monday 0 to
                                // Saturday 5, and Sunday is mapped to 6 separately.
                                tempmonth = (byte)(Station.datesys.DayOfWeek - 1);
                            }
                            else
                            {
                                tempmonth = 6;
                            }
                            MONIdata.daynbrunning = Program.Config.data_se.calweek[(tempb & 0x3F)].day[tempmonth];
                        }
                    }
                    else
                    {   // normal
                        MONIdata.daynbrunning = tempb;
                    }
                    // Converts the calday index to the 1-based form in which 0 means none, so a
                    // stored index of 0 means calday 0.
                    MONIdata.daynbrunning++;
                    break;

                case ControllerConfig.CPRUN_CALMONTH:     // mois
                    
                    MONIdata.daynbrunning = Program.Config.data_se.calmonth[run.nb].dayinmonth[Plant.astro.date_daysfromdataactualize(Station.datesys) % 28];
                    MONIdata.daynbrunning++;
                    break;
                case ControllerConfig.CPRUN_CALWEEK:    // semaine

                    if (Station.datesys.DayOfWeek != DayOfWeek.Sunday)
                    {
                        tempmonth = (byte)(Station.datesys.DayOfWeek - 1);
                    }
                    else
                    {
                        tempmonth = 6;
                    }
                    MONIdata.daynbrunning = Program.Config.data_se.calweek[run.nb].day[tempmonth];
                    MONIdata.daynbrunning++;
                    break;


                case ControllerConfig.CPRUN_CALDAY:    // day
                    // For a day run, run.nb is the calday index directly.
                    MONIdata.daynbrunning = (byte)(run.nb+1);
                    break;

                default:
                    MONIdata.daynbrunning = 0;
                    break;


            }
            if (MONIdata.daynbrunning == 0)
            {
                return; // no day cal running
            }

            // The calday is reloaded when today's number differs from the one at entry, and during
            // the minute 00:00. The reload restarts at step 0, so the new day's steps are replayed
            // from the beginning.
            if((MONIdata.daynbrunning != olddaynbrunning)
                || ((Station.datesys.Hour == 0) && (Station.datesys.Minute == 0)))
            {
                // copy fills MONIdata.dayrunning from the config entry, and
                // cal_dayrunning_astrorange and cal_stepmax then work on that copy.
                ControllerConfig.CPCALDAY_SE.copy(ref Program.Config.data_se.calday[(MONIdata.daynbrunning-1)],ref MONIdata.dayrunning);
                DayCalendar.cal_dayrunning_astrorange();
                MONIdata.dayrunningstepmax = DayCalendar.cal_stepmax(ref MONIdata.dayrunning);

                MONIdata.daynextsteptorun = 0;
                
            }

            // Runs each step up to dayrunningstepmax whose h:min is not later than now, and stops
            // at the first one still in the future, so steps must be in time order. After a reload
            // mid-day, the earlier steps run one after another in this call, each with dayflg true
            // so amb steps can catch up.
            while((MONIdata.daynextsteptorun <= MONIdata.dayrunningstepmax)
                &&
                ((MONIdata.dayrunning.def[MONIdata.daynextsteptorun].h < Station.datesys.Hour)          
                ||
                ((MONIdata.dayrunning.def[MONIdata.daynextsteptorun].h == Station.datesys.Hour)
                &&
                (MONIdata.dayrunning.def[MONIdata.daynextsteptorun].min <= Station.datesys.Minute))
                ))
            {
                // the step h:min get above atm, so act !
                rtemp = MONIdata.dayrunning.def[MONIdata.daynextsteptorun].run;
                // Steps set to unassigned are passed over without stopping anything.
                if(rtemp.type!= ControllerConfig.CPRUN_UNAFF)
                {
                    // The step itself is passed as daystep, so the run can compare its time with
                    // the clock.
                    moni_runcmd(ref rtemp, ref MONIdata.dayrunning.def[MONIdata.daynextsteptorun], true);
                }
                MONIdata.daynextsteptorun ++;
            }

        }


        /// <summary>
        /// Advances proj projnb by one tick and sets its outputs. Scndyn, plain amb fades and
        /// normal-mode ambcw use a linear fade plus a modifier. An amb with timestop at 0x8000 or
        /// above regulates toward a detector setpoint, and the ambcw regulation modes correct two
        /// channels from lux and CT readings. Regulation runs a three-call cycle through timestop
        /// 0x8000, 0x8002 and 0x8001, taking a new reading only on the first call.
        /// </summary>
        public static void moni_calcvalues(byte projnb)
        {
            if (MONIdata.rundata[projnb].type == ControllerConfig.CPRUN_UNAFF)
            {
                return;
            }

            

            byte i, j, k, temp8;
            byte temp8valinst;
            UInt32 temp32;
            UInt16 temp16;

            byte projchannelnb = Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[projnb]];

            // A proj type with no channels has nothing to drive, so the method stops here.
            if (projchannelnb == 0)
            {
                return;// colordyn amb prog muste got save at least one channel
            }



            byte luxdetectid, lux2detectid, ctdetectid, ct2detectid;
            bool luxenable, lux2enable, ctenable, ct2enable;
            byte detect_Lux, detect_Lux2, detect_CT, detect_CT2;
            Int32 luxdiff, ctdiff, newval0, delta0, delta1, newval1;
            Int32 luxcorr, ctcorr;



           
            // Linear path: scndyn, an amb without the 0x8000 regulation flag, and an ambcw in
            // normal mode.
            if ((MONIdata.rundata[projnb].type == ControllerConfig.CPRUN_SCNDYN)
                ||
                ((MONIdata.rundata[projnb].type == ControllerConfig.CPRUN_AMB)
                &&
                ((MONIdata.projdata[projnb].timestop & 0x8000) == 0)
                )
                ||
                ((MONIdata.rundata[projnb].type == ControllerConfig.CPRUN_AMBCW) && (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.NORMAL_MODE))
                )
            {
                

                // While time remains, each channel is set to valstart plus (timelength − timestop
                // + 1) / timelength of the full distance, and then timestop drops by one. With
                // start 10, stop 70 and timelength 6, timestop 6 gives 10 + 60 × 1 / 6 = 20 and
                // timestop 1 gives 70. The next call then takes the finished branch.
                if ((MONIdata.projdata[projnb].timestop != 0) && (MONIdata.projdata[projnb].timelength != 0))
                {
                    // calcul pour les changements de projs
                    for (j = 0; j < Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[projnb]]; j++)
                    {
                        temp8=MONIdata.projdata[projnb].valstart[j];
                        if (MONIdata.projdata[projnb].valstop[j] >= temp8)
                        {
                            temp8valinst = (byte)(MONIdata.projdata[projnb].valstop[j] - temp8);
                        }
                        else
                        {
                            temp8valinst = (byte)(temp8 - MONIdata.projdata[projnb].valstop[j]);
                        }
                        temp32 = (UInt32)(MONIdata.projdata[projnb].timelength - MONIdata.projdata[projnb].timestop + 1);
                        temp32 *= temp8valinst;

                        // timelength is nonzero in this branch, so the division is defined.
                        temp32 /= MONIdata.projdata[projnb].timelength;
                        
                        if (MONIdata.projdata[projnb].valstop[j] >= temp8)
                        {
                            MONIdata.projdata[projnb].valinst[j] = (byte)(MONIdata.projdata[projnb].valstart[j] + temp32);
                        }
                        else
                        {
                            MONIdata.projdata[projnb].valinst[j] = (byte)(MONIdata.projdata[projnb].valstart[j] - temp32);
                        }
                    }
                    MONIdata.projdata[projnb].timestop -= 1;
                    MONIdata.projdata[projnb].fade = 17;
                }
                else
                {
                    // A finished or zero-length fade snaps straight to the stop values.
                    MONIdata.projdata[projnb].fade = 0;
                    for (j = 0; j < Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[projnb]]; j++)
                    {
                        MONIdata.projdata[projnb].valinst[j] = MONIdata.projdata[projnb].valstop[j];
                    }
                }

                // calcul pour les modifcmd
                // ambmodifier value need a special treatment
                k = (byte)(MONIdata.projdata[projnb].ModifCommand & 0x3F);
                // Bits 7–6 of ModifCommand choose how modifused is formed, with k the low six
                // bits. 10 sets CP_HALTERMIDDLE × 3 − k, 00 sets CP_HALTERMIDDLE − k and 01 sets
                // CP_HALTERMIDDLE × 3 + k. 11 steps the present value on each call instead.
                switch (MONIdata.projdata[projnb].ModifCommand & 0xC0)
                {
                    case (0x80):    // = value
                        MONIdata.projdata[projnb].modifused = (byte)((ControllerConfig.CP_HALTERMIDDLE*3)- k);
                        break;
                    case (0):    // - value
                        MONIdata.projdata[projnb].modifused = (byte)(ControllerConfig.CP_HALTERMIDDLE-k);
                        break;
                    case (0x40):    // + value
                        MONIdata.projdata[projnb].modifused = (byte)((ControllerConfig.CP_HALTERMIDDLE*3)+k);
                        break;
                    case (0xC0):    // * value
                        MONIdata.projdata[projnb].modifused &= 0x7F;
                        // In step mode, bit 4 chooses up (1) or down (0) by the low four bits, and
                        // bit 5 sets bit 7 of modifused. A step that would go below 0 or above 127
                        // is not made, so the value stays where it is.
                        k = (byte)(MONIdata.projdata[projnb].ModifCommand & 0x0F);
                        switch (MONIdata.projdata[projnb].ModifCommand & 0x30)
                        {
                            case (0x20) :
                                if (MONIdata.projdata[projnb].modifused >= k)
                                {
                                    MONIdata.projdata[projnb].modifused -= k;
                                }  
                                MONIdata.projdata[projnb].modifused |= 0x80;
                                break;
                            case (0x00):
                                if (MONIdata.projdata[projnb].modifused >= k)
                                {
                                    MONIdata.projdata[projnb].modifused -= k;
                                }      
                                break;
                            case (0x30) :
                                if ((MONIdata.projdata[projnb].modifused + k) <= 127)
                                {
                                    MONIdata.projdata[projnb].modifused += k;
                                }      
                                MONIdata.projdata[projnb].modifused |= 0x80;
                                break;
                            default :
                                if ((MONIdata.projdata[projnb].modifused + k) <= 127)
                                {
                                    MONIdata.projdata[projnb].modifused += k;
                                } 
                                break;
                        }
                        break;
                }

                // The low seven bits of modifused are an offset with CP_HALTERMIDDLE as zero.
                // Writing M for that constant, modifused M + 5 and valinst 40 give 45. A sum above
                // CP_HALTERPLUSMIDDLE gives 100. A sum at or below M gives 1, or 0 when bit 7 of
                // modifused is set.
                for (j = 0; j < projchannelnb; j++)
                {
                    temp16 = (UInt16)(MONIdata.projdata[projnb].valinst[j] + (MONIdata.projdata[projnb].modifused & 0x7F));
                    if (temp16 > (ControllerConfig.CP_HALTERPLUSMIDDLE))
                    {
                        MONIdata.projdata[projnb].valinstaftermodify[j] = 100;
                    }
                    else if (temp16 <= (ControllerConfig.CP_HALTERMIDDLE))
                    {
                        if ((MONIdata.projdata[projnb].modifused & 0x80) == 0)
                        {
                            MONIdata.projdata[projnb].valinstaftermodify[j] = 1;
                        }
                        else
                        {
                            MONIdata.projdata[projnb].valinstaftermodify[j] = 0;
                        }
                    }
                    else
                    {
                        MONIdata.projdata[projnb].valinstaftermodify[j] = (byte)(temp16 - (ControllerConfig.CP_HALTERMIDDLE));
                    }
                }

            }
            else if ((MONIdata.rundata[projnb].type == ControllerConfig.CPRUN_AMB)
                    && ((MONIdata.projdata[projnb].timestop & 0x8000) != 0))
            {



                // Regulation path for an amb. pasv_detect holds the detector number plus one, and
                // k counts the leading nonzero stop values, the channels that take part.
                j = Program.Config.data.CPamb[MONIdata.rundata[projnb].nb].pasv_detect;
                k = 0;
                for (i = 0; (i < projchannelnb) && (MONIdata.projdata[projnb].valstop[i] != 0); i++)
                {
                    k++;
                }

                // With no detector or no channel taking part, all three outputs take the stop
                // values and regulation is skipped.
                if ((j==0)||(k == 0))   // no detect 
                {
                    
                    for (i = 0; i < projchannelnb; i++)
                    {
                        MONIdata.projdata[projnb].valinst[i] = MONIdata.projdata[projnb].valstop[i];
                        MONIdata.projdata[projnb].valinstaftermodify[i] = MONIdata.projdata[projnb].valstop[i];
                        MONIdata.projdata[projnb].valinstaftermodifyandfade[i] = MONIdata.projdata[projnb].valstop[i];
                    }

                    return;
                }

                j--;




                // State 0x8000 takes a reading, computes new targets and moves to 0x8002. The
                // 0x8002 and 0x8001 states below move the output toward those targets on the next
                // two calls.
                if (MONIdata.projdata[projnb].timestop == 0x8000)
                {

                    MONIdata.projdata[projnb].timestop = 0x8002;
                    MONIdata.projdata[projnb].fade = 51;


                    temp8valinst = 0;
                    // The low six bits of the detector number select the detector. If its reading
                    // is unusable, only the state advances and the old targets stay.
                    if (moni_getdetectvalue((byte)(j & 0x3F), ref temp8valinst) != 0)
                    {
                        temp8 = Program.Config.data.CPamb[MONIdata.rundata[projnb].nb].asvsensitivity;

                        MONIdata.projdata[projnb].modifused &= 0x7F;

                        temp16 = Program.Config.data.CPamb[MONIdata.rundata[projnb].nb].asvvalue;


                        // The step size starts at asvsensitivity. It halves when the reading is
                        // within that distance of asvvalue, halves again when within the new size,
                        // and is at least 1. With sensitivity 8 and setpoint 50, reading 80 steps
                        // by 8, 55 by 4, 52 by 2 and 51 by 1.
                        if (temp8valinst > temp16)
                        {//hi inc
                            if ((temp8valinst - temp16) <= temp8)
                            {//unit inc
                                temp8 >>= 1;
                            }

                            if ((temp8valinst - temp16) <= temp8)
                            {//unit inc
                                temp8 >>= 1;
                            }

                            if ((temp8 == 0) || (temp8valinst - temp16) == 1)
                            {//last unit inc
                                temp8 = 1;
                            }



                            // A reading above the setpoint lowers modifused and one below raises
                            // it. A step that would go below 0 or reach 127 is not made.
                            if (MONIdata.projdata[projnb].modifused >= temp8)
                            {
                                MONIdata.projdata[projnb].modifused -= temp8;
                            }
                            

                            
                        }

                        if (temp8valinst < temp16)
                        {//hi Decr
                            if ((temp16 - temp8valinst) <= temp8)
                            {//unit Decr
                                temp8 >>= 1;
                            }

                            if ((temp16 - temp8valinst) <= temp8)
                            {//unit Decr
                                temp8 >>= 1;
                            }

                            if ((temp8 == 0) || (temp16 - temp8valinst) == 1)
                            {//last unit Decr
                                temp8 = 1;
                            }


                            if ((MONIdata.projdata[projnb].modifused + temp8) < 127)
                            {
                                MONIdata.projdata[projnb].modifused += temp8;
                            }
                            
                        }
                        MONIdata.projdata[projnb].modifused &= 0x7F;

                        // not to dark or not overcut ! (backup)
                        do
                        {
                            temp8 = 0;
                            temp8valinst = 0;
                            k = 0;
                            // Among the channels taking part, this loop counts those that would go
                            // above CP_HALTERPLUSMIDDLE and those that would go below
                            // CP_HALTERMIDDLE. If all would be low it steps modifused up by one,
                            // and if all would be high it steps down. It stops as soon as at least
                            // one channel is in range, or when modifused reaches 0 or 127.
                            for (i = 0; (i < projchannelnb) && (MONIdata.projdata[projnb].valstop[i] != 0); i++)
                            {
                                temp16 = (UInt16)(MONIdata.projdata[projnb].valstop[i] + MONIdata.projdata[projnb].modifused);
                                if (temp16 > ControllerConfig.CP_HALTERPLUSMIDDLE)
                                {
                                    temp8++;
                                }
                                if (temp16 < ControllerConfig.CP_HALTERMIDDLE)
                                {
                                    temp8valinst++;
                                }
                                k++;
                            }

                            if ((temp8valinst >= k) && (MONIdata.projdata[projnb].modifused < 127))
                            {
                                MONIdata.projdata[projnb].modifused++;
                            }
                            if ((temp8 >= k) && (MONIdata.projdata[projnb].modifused != 0))
                            {
                                MONIdata.projdata[projnb].modifused--;
                            }

                            if ((temp8 < k) && (temp8valinst < k))
                            {
                                break;  // dont break for no reason !!!!
                            }


                        } while ((MONIdata.projdata[projnb].modifused != 0) && (MONIdata.projdata[projnb].modifused < 127));

                        // Bit 7 makes low outputs go to 0 rather than 1, and it is set whenever
                        // the modifier command is not 0.
                        if (MONIdata.projdata[projnb].ModifCommand == 0)
                        {
                            MONIdata.projdata[projnb].modifused &= 0x7F;
                        }
                        else
                        {
                            MONIdata.projdata[projnb].modifused |= 0x80;
                        }
                        // calc value

                        for (i = 0; i < projchannelnb; i++)
                        {
                            // Computes each channel's target with the same offset rule as the
                            // linear path, plus a cut to 0 at or below hysteresysonoff above
                            // CP_HALTERMIDDLE.
                            temp16 = (UInt16)(MONIdata.projdata[projnb].valstop[i] + (MONIdata.projdata[projnb].modifused & 0x7F));
                            if (temp16 > (ControllerConfig.CP_HALTERPLUSMIDDLE))
                            {
                                MONIdata.projdata[projnb].valinstaftermodifyandfade[i] = 100;
                            }
                            else if (temp16 <= (Program.Config.data.CPamb[MONIdata.rundata[projnb].nb].hysteresysonoff + ControllerConfig.CP_HALTERMIDDLE))
                            {
                                MONIdata.projdata[projnb].valinstaftermodifyandfade[i] = 0;
                            }
                            else if (temp16 <= (ControllerConfig.CP_HALTERMIDDLE))
                            {
                                if ((MONIdata.projdata[projnb].modifused & 0x80) == 0)
                                {
                                    MONIdata.projdata[projnb].valinstaftermodifyandfade[i] = 1;
                                }
                                else
                                {
                                    MONIdata.projdata[projnb].valinstaftermodifyandfade[i] = 0;
                                }
                            }
                            else
                            {
                                MONIdata.projdata[projnb].valinstaftermodifyandfade[i] = (byte)(temp16 - (ControllerConfig.CP_HALTERMIDDLE));

                                // The running output moves a third of the way toward the target
                                // through DivideByThree; from 30 toward 60 it moves by 10, to 40.
                                if (MONIdata.projdata[projnb].valinstaftermodifyandfade[i] >= MONIdata.projdata[projnb].valinstaftermodify[i])
                                {
                                    temp8 = (byte)(MONIdata.projdata[projnb].valinstaftermodifyandfade[i] - MONIdata.projdata[projnb].valinstaftermodify[i]);
                                    temp8 = MONIdata.DivideByThree[temp8];
                                    MONIdata.projdata[projnb].valinstaftermodify[i] += temp8;
                                }
                                else
                                {
                                    temp8 = (byte)(MONIdata.projdata[projnb].valinstaftermodify[i] - MONIdata.projdata[projnb].valinstaftermodifyandfade[i]);
                                    temp8 = MONIdata.DivideByThree[temp8];
                                    MONIdata.projdata[projnb].valinstaftermodify[i] -= temp8;
                                }

                                
                            }
                        }

                        return;
                    }


                }
                else
                {
                    switch (MONIdata.projdata[projnb].timestop)
                    {
                        default:
                            //do not alter
                            break;

                        // Second call of the cycle: the output moves half the remaining distance,
                        // so from 40 toward 60 it becomes 50.
                        case (0x8002):
                            // wait motion start
                            MONIdata.projdata[projnb].timestop = 0x8001;
                            MONIdata.projdata[projnb].fade = 50;

                            for (i = 0; i < projchannelnb; i++)
                            {
                                if (MONIdata.projdata[projnb].valinstaftermodifyandfade[i] >= MONIdata.projdata[projnb].valinstaftermodify[i])
                                {
                                    temp8 = (byte)(MONIdata.projdata[projnb].valinstaftermodifyandfade[i] - MONIdata.projdata[projnb].valinstaftermodify[i]);
                                    temp8 >>= 1;
                                    MONIdata.projdata[projnb].valinstaftermodify[i] += temp8;
                                }
                                else
                                {
                                    temp8 = (byte)(MONIdata.projdata[projnb].valinstaftermodify[i] - MONIdata.projdata[projnb].valinstaftermodifyandfade[i]);
                                    temp8 >>= 1;
                                    MONIdata.projdata[projnb].valinstaftermodify[i] -= temp8;
                                }
                            }

                            break;

                        // Third call: the output reaches the target, and the state returns to
                        // 0x8000 for the next reading.
                        case (0x8001):
                            // wait motion matching! 
                            MONIdata.projdata[projnb].timestop = 0x8000;
                            MONIdata.projdata[projnb].fade = 49;


                            for (i = 0; i < projchannelnb; i++)
                            {
                                MONIdata.projdata[projnb].valinstaftermodify[i] = MONIdata.projdata[projnb].valinstaftermodifyandfade[i];
                            }
                            break;

                    }
                }

            }
            else if (MONIdata.rundata[projnb].type == ControllerConfig.CPRUN_AMBCW
                    )
            {
                // Detector numbers in the ambcw entry are 1-based, with 0 meaning unset; the
                // enable flags record which ones are set.
                luxdetectid = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].detect_Lux;
                if (luxdetectid == 0)
                {
                    luxenable = false;
                }
                else
                {
                    luxenable = true;
                    luxdetectid--;
                }
                lux2detectid = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].detect_Lux2;
                if (lux2detectid == 0)
                {
                    lux2enable = false;
                }
                else
                {
                    lux2enable = true;
                    lux2detectid--;
                }
                ctdetectid = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].detect_CT;
                if (ctdetectid == 0)
                {
                    ctenable = false;
                }
                else
                {
                    ctenable = true;
                    ctdetectid--;
                }
                ct2detectid = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].detect_CT2;
                if (ct2detectid == 0)
                {
                    ct2enable = false;
                }
                else
                {
                    ct2enable = true;
                    ct2detectid--;
                }


                // Each mode needs the detector or pair named at the end of its mode name. Without
                // it the method returns and leaves the proj as it is.
                switch (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode)
                {
                    case ControllerConfig.CPAMBCW.ASV_PRLUXMODE:
                    case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRLUXMODE:
                        if (luxenable == false)
                        {
                            return;
                        }
                        break;
                    case ControllerConfig.CPAMBCW.ASV_PRCTMODE:
                    case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRCTMODE:
                        if (ctenable == false)
                        {
                            return;
                        }
                        break;
                    case ControllerConfig.CPAMBCW.CNT_PRLUXMODE:
                    case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRLUXMODE:
                        if ((luxenable == false) || (lux2enable == false))
                        {
                            return;
                        }
                        break;
                    case ControllerConfig.CPAMBCW.CNT_PRCTMODE:
                    case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRCTMODE:
                        if ((ctenable == false) || (ct2enable == false))
                        {
                            return;
                        }
                        break;
                }


                // Same three-call cycle as the amb regulation, but the first call also advances
                // the setpoint fade.
                if (MONIdata.projdata[projnb].timestop == 0x8000)
                {
                    MONIdata.projdata[projnb].timestop = 0x8002;
                    // The setpoints fade from detectvalstart to detectvalstop like the channel
                    // fade. detecttimestop drops by 3 because this runs once per three calls, and
                    // it goes to 0 when below 3.
                    if ((MONIdata.projdata[projnb].detecttimestop != 0) && (MONIdata.projdata[projnb].detecttimelength != 0))
                    {
                        // calcul pour les changements de projs
                        for (j = 0; j < 2; j++)
                        {
                            temp8 = (byte)MONIdata.projdata[projnb].detectvalstart[j];
                            if (MONIdata.projdata[projnb].detectvalstop[j] >= temp8)
                            {
                                temp8valinst = (byte)(MONIdata.projdata[projnb].detectvalstop[j] - temp8);
                            }
                            else
                            {
                                temp8valinst = (byte)(temp8 - MONIdata.projdata[projnb].detectvalstop[j]);
                            }
                            temp32 = (UInt32)(MONIdata.projdata[projnb].detecttimelength - MONIdata.projdata[projnb].detecttimestop + 1);
                            temp32 *= temp8valinst;

                            temp32 /= MONIdata.projdata[projnb].detecttimelength;
                            
                            if (MONIdata.projdata[projnb].detectvalstop[j] >= temp8)
                            {
                                MONIdata.projdata[projnb].detectvalinst[j] = (byte)(MONIdata.projdata[projnb].detectvalstart[j] + temp32);
                            }
                            else
                            {
                                MONIdata.projdata[projnb].detectvalinst[j] = (byte)(MONIdata.projdata[projnb].detectvalstart[j] - temp32);
                            }
                        }
                        if (MONIdata.projdata[projnb].detecttimestop > 3)
                        {
                            MONIdata.projdata[projnb].detecttimestop-=3;
                        }
                        else
                        {
                            MONIdata.projdata[projnb].detecttimestop = 0;
                        }
                    }
                    else
                    {
                        for (j = 0; j < 2; j++)
                        {
                            MONIdata.projdata[projnb].detectvalinst[j] = MONIdata.projdata[projnb].detectvalstop[j];
                        }
                    }

                    // RecherchePosition
                    MONIdata.projdata[projnb].fade = 51;


                    detect_Lux = 0;
                    detect_Lux2 = 0;
                    detect_CT = 0;
                    detect_CT2 = 0;
                    luxcorr = ctcorr = 0;

                    switch (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode)
                    {
                        // luxcorr is the level correction from the light reading and ctcorr the
                        // colour correction. Each is -1 or +1 for any difference, or plus or minus
                        // sensitivity once the reading is 3 or more away from the setpoint. A
                        // reading above the setpoint gives a negative correction.
                        case ControllerConfig.CPAMBCW.ASV_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.ASV_PRCTMODE:
                            detect_Lux = 0;
                            // An ASV reading is compared directly with the setpoint. When the lux
                            // reading is unusable, the method returns only in ASV_PRLUXMODE; in
                            // the CT-named mode the lux correction stays 0 and the CT reading is
                            // still applied. The CT block below mirrors this for ASV_PRCTMODE.
                            if (moni_getdetectvalue(luxdetectid, ref detect_Lux) != 0)
                            {
                                if (detect_Lux != ((byte)MONIdata.projdata[projnb].detectvalinst[0]))
                                {
                                    if (detect_Lux > ((byte)MONIdata.projdata[projnb].detectvalinst[0]))
                                    {
                                        luxcorr = -1;
                                        if ((detect_Lux - ((byte)MONIdata.projdata[projnb].detectvalinst[0])) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                luxcorr = -Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        luxcorr = 1;
                                        if ((((byte)MONIdata.projdata[projnb].detectvalinst[0]) - detect_Lux) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                luxcorr = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.ASV_PRLUXMODE)
                                {
                                    return;
                                }
                            }
                            detect_CT = 0;
                            if (moni_getdetectvalue(ctdetectid, ref detect_CT) != 0)
                            {
                                if (detect_CT != ((byte)MONIdata.projdata[projnb].detectvalinst[1]))
                                {
                                    if (detect_CT > ((byte)MONIdata.projdata[projnb].detectvalinst[1]))
                                    {
                                        ctcorr = -1;
                                        if ((detect_CT - ((byte)MONIdata.projdata[projnb].detectvalinst[1])) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                ctcorr = -Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ctcorr = 1;
                                        if ((((byte)MONIdata.projdata[projnb].detectvalinst[1]) - detect_CT) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                ctcorr = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.ASV_PRCTMODE)
                                {
                                    return;
                                }
                            }
                            break;
                        case ControllerConfig.CPAMBCW.CNT_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.CNT_PRCTMODE:
                            detect_Lux = 0;
                            detect_Lux2 = 0;
                            luxdiff = 0;
                            // CNT readings use the difference between the two detectors, compared
                            // with the setpoint, and both readings must be usable for a
                            // correction.
                            if ((moni_getdetectvalue(luxdetectid, ref detect_Lux) != 0) && (moni_getdetectvalue(lux2detectid, ref detect_Lux2) != 0))
                            {
                                luxdiff = detect_Lux - detect_Lux2;
                                if (luxdiff != ((byte)MONIdata.projdata[projnb].detectvalinst[0]))
                                {
                                    if (luxdiff > ((byte)MONIdata.projdata[projnb].detectvalinst[0]))
                                    {
                                        luxcorr = -1;
                                        if ((luxdiff - ((byte)MONIdata.projdata[projnb].detectvalinst[0])) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                luxcorr = -Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        luxcorr = 1;
                                        if ((luxdiff - ((byte)MONIdata.projdata[projnb].detectvalinst[0])) <= -3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                luxcorr = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.CNT_PRLUXMODE)
                                {
                                    return;
                                }
                            }
                            detect_CT = 0;
                            detect_CT2 = 0;
                            ctdiff = 0;
                            if ((moni_getdetectvalue(ctdetectid, ref detect_CT) != 0) && (moni_getdetectvalue(ct2detectid, ref detect_CT2) != 0))
                            {
                                ctdiff =  detect_CT - detect_CT2;
                                if (ctdiff != ((byte)MONIdata.projdata[projnb].detectvalinst[1]))
                                {
                                    if (ctdiff > ((byte)MONIdata.projdata[projnb].detectvalinst[1]))
                                    {
                                        ctcorr = -1;
                                        if ((ctdiff - ((byte)MONIdata.projdata[projnb].detectvalinst[1])) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                ctcorr = -Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ctcorr = 1;
                                        if ((ctdiff - ((byte)MONIdata.projdata[projnb].detectvalinst[1])) <= -3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                ctcorr = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.CNT_PRCTMODE)
                                {
                                    return;
                                }
                            }
                            break;
                        case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRCTMODE:
                            detect_Lux = 0;
                            if (moni_getdetectvalue(luxdetectid, ref detect_Lux) != 0)
                            {
                                if (detect_Lux != ((byte)MONIdata.projdata[projnb].detectvalinst[0]))
                                {
                                    if (detect_Lux > ((byte)MONIdata.projdata[projnb].detectvalinst[0]))
                                    {
                                        luxcorr = -1;
                                        if ((detect_Lux - ((byte)MONIdata.projdata[projnb].detectvalinst[0])) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                luxcorr = -Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        luxcorr = 1;
                                        if ((((byte)MONIdata.projdata[projnb].detectvalinst[0]) - detect_Lux) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                luxcorr = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        } 
                                    }
                                }
                            }
                            else
                            {
                                if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRLUXMODE)
                                {
                                    return;
                                }
                            }
                            detect_CT = 0;
                            detect_CT2 = 0;
                            ctdiff = 0;
                            if ((moni_getdetectvalue(ctdetectid, ref detect_CT) != 0) && (moni_getdetectvalue(ct2detectid, ref detect_CT2) != 0))
                            {
                                ctdiff = detect_CT - detect_CT2;
                                if (ctdiff != ((byte)MONIdata.projdata[projnb].detectvalinst[1]))
                                {
                                    if (ctdiff > ((byte)MONIdata.projdata[projnb].detectvalinst[1]))
                                    {
                                        ctcorr = -1;
                                        if ((ctdiff - ((byte)MONIdata.projdata[projnb].detectvalinst[1])) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                ctcorr = -Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ctcorr = 1;
                                        if ((ctdiff - ((byte)MONIdata.projdata[projnb].detectvalinst[1])) <= -3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                ctcorr = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        } 
                                    }
                                }
                            }
                            else
                            {
                                if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRCTMODE)
                                {
                                    return;
                                }
                            }
                            break;
                        case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRCTMODE:
                            detect_Lux = 0;
                            detect_Lux2 = 0;
                            luxdiff = 0;
                            if ((moni_getdetectvalue(luxdetectid, ref detect_Lux) != 0) && (moni_getdetectvalue(lux2detectid, ref detect_Lux2) != 0))
                            {
                                luxdiff = detect_Lux - detect_Lux2;
                                if (luxdiff != ((byte)MONIdata.projdata[projnb].detectvalinst[0]))
                                {
                                    if (luxdiff > ((byte)MONIdata.projdata[projnb].detectvalinst[0]))
                                    {
                                        luxcorr = -1;
                                        if ((luxdiff - ((byte)MONIdata.projdata[projnb].detectvalinst[0])) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                luxcorr = -Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        luxcorr = 1;
                                        if ((luxdiff - ((byte)MONIdata.projdata[projnb].detectvalinst[0])) <= -3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                luxcorr = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRLUXMODE)
                                {
                                    return;
                                }
                            }
                            detect_CT = 0;
                            if (moni_getdetectvalue(ctdetectid, ref detect_CT) != 0)
                            {
                                if (detect_CT != ((byte)MONIdata.projdata[projnb].detectvalinst[1]))
                                {
                                    if (detect_CT > ((byte)MONIdata.projdata[projnb].detectvalinst[1]))
                                    {
                                        ctcorr = -1;
                                        if ((detect_CT - ((byte)MONIdata.projdata[projnb].detectvalinst[1])) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                ctcorr = -Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ctcorr = 1;
                                        if ((((byte)MONIdata.projdata[projnb].detectvalinst[1]) - detect_CT) >= 3)
                                        {
                                            if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity != 0)
                                            {
                                                ctcorr = Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].sensitivity;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode == ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRCTMODE)
                                {
                                    return;
                                }
                            }
                            break;
                    }


                    // newval0 and newval1 are the trial new values for channels 0 and 1, and delta0
                    // and delta1 the deltas applied to them. In the odd modes both channels move
                    // together with the light correction. The colour correction is then added to
                    // one channel and taken from the other, but only if the trial stays within
                    // 0..100.
                    delta0 = delta1 = 0;
                    switch (Program.Config.data.CPambcw[MONIdata.rundata[projnb].nb].mode)
                    {
                        case ControllerConfig.CPAMBCW.ASV_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.CNT_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRLUXMODE:
                        case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRLUXMODE:
                            newval0 = MONIdata.projdata[projnb].valinstaftermodifyandfade[0] + luxcorr;
                            newval1 = MONIdata.projdata[projnb].valinstaftermodifyandfade[1] + luxcorr;
                            delta0 = luxcorr;
                            delta1 = luxcorr;
                            if ((newval0 >= 0) && (newval0 <= 100) && (newval1 >= 0) && (newval1 <= 100))
                            {
                                newval0 -= ctcorr;
                                newval1 += ctcorr;
                                delta0 -= ctcorr;
                                delta1 += ctcorr;
                            }
                            break;
                        case ControllerConfig.CPAMBCW.ASV_PRCTMODE:
                        case ControllerConfig.CPAMBCW.CNT_PRCTMODE:
                        case ControllerConfig.CPAMBCW.ASVLUX_CNTCT_PRCTMODE:
                        case ControllerConfig.CPAMBCW.ASVCT_CNTLUX_PRCTMODE:
                            newval0 = MONIdata.projdata[projnb].valinstaftermodifyandfade[0] - ctcorr;
                            newval1 = MONIdata.projdata[projnb].valinstaftermodifyandfade[1] + ctcorr;
                            delta0 = -ctcorr;
                            delta1 = ctcorr;
                            if ((newval0 >= 0) && (newval0 <= 100) && (newval1 >= 0) && (newval1 <= 100))
                            {
                                newval0 += luxcorr;
                                newval1 += luxcorr;
                                delta0 += luxcorr;
                                delta1 += luxcorr;
                            }
                            break;
                    }

                    // When the new delta reverses the last recorded change in valmodified, or that
                    // change was 0, the step is cut to one unit. After a change of +3, a delta of
                    // −5 becomes −1; after −1, a delta of −5 stays −5.
                    if ((MONIdata.projdata[projnb].valmodified[0] >= 0) && (delta0 < 0))
                    {
                        delta0 = -1;
                    }
                    if ((MONIdata.projdata[projnb].valmodified[0] <= 0) && (delta0 > 0))
                    {
                        delta0 = 1;
                    }
                    if ((MONIdata.projdata[projnb].valmodified[1] >= 0) && (delta1 < 0))
                    {
                        delta1 = -1;
                    }
                    if ((MONIdata.projdata[projnb].valmodified[1] <= 0) && (delta1 > 0))
                    {
                        delta1 = 1;
                    }

                    // The result is clamped to 0..100. valmodified then records the change
                    // actually applied, which the step limit above uses on the next reading.
                    newval0 = MONIdata.projdata[projnb].valinstaftermodifyandfade[0] + delta0;
                    newval1 = MONIdata.projdata[projnb].valinstaftermodifyandfade[1] + delta1;

                    if (newval0 > 100)
                    {
                        newval0 = 100;
                    }
                    if (newval0 < 0)
                    {
                        newval0 = 0;
                    }
                    if (newval1 > 100)
                    {
                        newval1 = 100;
                    }
                    if (newval1 < 0)
                    {
                        newval1 = 0;
                    }


                    MONIdata.projdata[projnb].valmodified[0] = (Int16)(newval0 - MONIdata.projdata[projnb].valinstaftermodifyandfade[0]);
                    MONIdata.projdata[projnb].valmodified[1] = (Int16)(newval1 - MONIdata.projdata[projnb].valinstaftermodifyandfade[1]);

                    MONIdata.projdata[projnb].valinstaftermodifyandfade[0] = (byte)newval0;
                    MONIdata.projdata[projnb].valinstaftermodifyandfade[1] = (byte)newval1;
                    // The running output moves a third of the way toward the new target, as in the
                    // amb regulation.
                    for (j = 0; j < 2; j++)
                    {
                        if (MONIdata.projdata[projnb].valinstaftermodifyandfade[j] >= MONIdata.projdata[projnb].valinstaftermodify[j])
                        {
                            temp8 = (byte)(MONIdata.projdata[projnb].valinstaftermodifyandfade[j] - MONIdata.projdata[projnb].valinstaftermodify[j]);
                            temp8 = MONIdata.DivideByThree[temp8];
                            MONIdata.projdata[projnb].valinstaftermodify[j] += temp8;
                        }
                        else
                        {
                            temp8 = (byte)(MONIdata.projdata[projnb].valinstaftermodify[j] - MONIdata.projdata[projnb].valinstaftermodifyandfade[j]);
                            temp8 = MONIdata.DivideByThree[temp8];
                            MONIdata.projdata[projnb].valinstaftermodify[j] -= temp8;
                        }
                    }

                    return;
                }
                else
                {
                    switch (MONIdata.projdata[projnb].timestop)
                    {
                        default:
                            //do not alter
                            break;

                        // Second call of the ambcw cycle: both channels move half of the remaining
                        // distance.
                        case (0x8002):
                            // wait motion start
                            MONIdata.projdata[projnb].timestop = 0x8001;
                            MONIdata.projdata[projnb].fade = 50;

                            for (j = 0; j < 2; j++)
                            {
                                if (MONIdata.projdata[projnb].valinstaftermodifyandfade[j] >= MONIdata.projdata[projnb].valinstaftermodify[j])
                                {
                                    temp8 = (byte)(MONIdata.projdata[projnb].valinstaftermodifyandfade[j] - MONIdata.projdata[projnb].valinstaftermodify[j]);
                                    temp8 >>= 1;
                                    MONIdata.projdata[projnb].valinstaftermodify[j] += temp8;
                                }
                                else
                                {
                                    temp8 = (byte)(MONIdata.projdata[projnb].valinstaftermodify[j] - MONIdata.projdata[projnb].valinstaftermodifyandfade[j]);
                                    temp8 >>= 1;
                                    MONIdata.projdata[projnb].valinstaftermodify[j] -= temp8;
                                }
                            }

                            break;

                        // Third call: the outputs meet their targets, and the state returns to
                        // 0x8000.
                        case (0x8001):
                            // waitmotionmatching
                            MONIdata.projdata[projnb].timestop = 0x8000;
                            MONIdata.projdata[projnb].fade = 49;

                            for (j = 0; j < 2; j++)
                            {
                                MONIdata.projdata[projnb].valinstaftermodify[j] = MONIdata.projdata[projnb].valinstaftermodifyandfade[j];
                            }

                            break;

                    }

                    return;
                }

                
            }

            return;
        }

        /// <summary>
        /// Maps a level of 0..100 onto a device range valmin..valmax through nine calibration
        /// points at 10, 20, … 90, using the MONIdata.grtype that moni_calcgrvalues set. 0 stays 0,
        /// 1 gives valmin, and 100 or more gives valmax.
        /// </summary>
        public static byte moni_calccalbration(byte value)
        {
            byte i;
            byte vlower, cmin, cmax;
            UInt16 temp16;

            if (value == 0)
            {
                return 0;
            }
            if (value == 1)
            {
                return MONIdata.grtype.valmin;
            }
            if (value >= 100)
            {
                return (MONIdata.grtype.valmax);
            }

            // i counts the tens the value has reached, up to 9, so value 35 gives 3.
            for (i = 0; (i < 9) && (value >= ((i * 10) + 10)); i++) ;//i = nb calpart under 9

            // Below 10 the segment runs from 0 to calibration[0], and from 90 to 99 it runs from
            // calibration[8] to 100.
            if (i == 0)
            {//no lower
                vlower = value;
                cmin = 0;
                cmax = MONIdata.grtype.calibration[0];
            }
            else
            {//lower
                vlower = (byte)(value - (i * 10));
                cmin = MONIdata.grtype.calibration[i - 1];
                if (i < 9)
                {//has superior partition
                    cmax = MONIdata.grtype.calibration[i];
                }
                else
                {//has no superior partition
                    cmax = 100;
                }
            }

            // Interpolates within the segment, giving ten times the calibrated percentage. The
            // shifts then scale it: (x >> 2) × (valmax − valmin) >> 8, plus a 1/32 correction,
            // about x × span / 993. With the default table and range 1..254, value 35 gives 350,
            // then 87, 22011, 85, 87, and 88 after adding valmin.
            temp16 = (UInt16)(((vlower * cmax) + ((10 - vlower) * cmin)));
            temp16 >>= 2;
            temp16 = (UInt16)(temp16 * (MONIdata.grtype.valmax - MONIdata.grtype.valmin));
            UInt16 outval16 = (UInt16)(temp16 >> 8);
            outval16 += (UInt16)(outval16 >> 5); // (x) / (255.9) ~= (x>>8) + ((x>>8) >> 5);

            outval16 += MONIdata.grtype.valmin;
            // The result is capped at valmax.
            if (outval16 > MONIdata.grtype.valmax)
            {
                return MONIdata.grtype.valmax;
            }
            return (byte)(outval16 & 0xFF);
        }

        /// <summary>
        /// Fills the calibrated group outputs for each enabled bus module. DALI1 groups use
        /// valinstcal indexes 0 to CPDALI_GR_NB − 1, DMX groups 16 to 105 and DALI2 groups 106 to
        /// 121. Each group reads one proj channel's output and converts it through its type's range
        /// and calibration, or through the defaults when the group has no type.
        /// </summary>
        public static void moni_calcgrvalues()
        {
            byte j, temp8, grtypenb;
            byte i;


            if (Program.MODULO_DALI1)
            {
                for (j = 0; j < ControllerConfig.CPDALI_GR_NB; j++)
                {
                    temp8 = Program.Config.data.CPdaligrtp.gr[j].projchaffect;
                    // projchaffect below 4 means the group is not assigned. Otherwise value − 4
                    // holds the proj in bits 2 and up and the channel in bits 0–1, so 9 gives 5,
                    // which is proj 1, channel 1.
                    if (temp8 >= 4)
                    {
                        temp8 -= 4;


                        grtypenb = Program.Config.data.CPdaligrtp.gr[j].type;
                        // Defaults for a group of type 0 are range 1..254 and a straight
                        // calibration of 10, 20, … 90. grtype is shared scratch, so its range and
                        // calibration are reset for each group.
                        MONIdata.grtype.valmax = 254;
                        MONIdata.grtype.valmin = 1;
                        for (i = 0; i < 9; i++)
                        {
                            MONIdata.grtype.calibration[i] = (byte)(10 + (10 * i));
                        }
                        if (grtypenb != 0)
                        {
                            MONIdata.grtype.valmin = Program.Config.data.CPdaligrtp.type[(grtypenb - 1)].valmin;
                            MONIdata.grtype.valmax = Program.Config.data.CPdaligrtp.type[(grtypenb - 1)].valmax;
                            MONIdata.grtype.format = Program.Config.data.CPdaligrtp.type[(grtypenb - 1)].format;
                            // Custom calibration points are taken only for format 1; other formats
                            // keep the straight table with the type's range.
                            if (MONIdata.grtype.format == 1)
                            {
                                for (i = 0; i < 9; i++)
                                {
                                    MONIdata.grtype.calibration[i] = Program.Config.data.CPdaligrtp.type[(grtypenb - 1)].calibration[i];
                                }
                            }
                        }

                        // DALI groups get both the modified output and the output after modify and
                        // fade; the DMX groups below get only the first.
                        MONIdata.valinstcal[j] = moni_calccalbration(MONIdata.projdata[temp8 >> 2].valinstaftermodify[temp8 & 3]);
                        MONIdata.valinstcalafterfade[j] = moni_calccalbration(MONIdata.projdata[temp8 >> 2].valinstaftermodifyandfade[temp8 & 3]);
                    }
                }

                


            }

            if (Program.MODULO_DMX)
            {
                // DMX group j − 16 writes valinstcal[j], so entries 16..105 follow the 90 DMX
                // groups.
                for (j = 16; j < 106; j++)
                {
                    temp8 = Program.Config.data.CPdmxgrtp.gr[j - 16].projchaffect;
                    if (temp8 >= 4)
                    {
                        temp8 -= 4;

                        grtypenb = Program.Config.data.CPdmxgrtp.gr[j - 16].type;
                        MONIdata.grtype.valmax = 254;
                        MONIdata.grtype.valmin = 1;
                        for (i = 0; i < 9; i++)
                        {
                            MONIdata.grtype.calibration[i] = (byte)(10 + (10 * i));
                        }
                        if (grtypenb != 0)
                        {
                            MONIdata.grtype.valmin = Program.Config.data.CPdmxgrtp.type[(grtypenb - 1)].valmin;
                            MONIdata.grtype.valmax = Program.Config.data.CPdmxgrtp.type[(grtypenb - 1)].valmax;
                            MONIdata.grtype.format = Program.Config.data.CPdmxgrtp.type[(grtypenb - 1)].format;
                            if (MONIdata.grtype.format == 1)
                            {
                                for (i = 0; i < 9; i++)
                                {
                                    MONIdata.grtype.calibration[i] = Program.Config.data.CPdmxgrtp.type[(grtypenb - 1)].calibration[i];
                                }
                            }
                        }

                        MONIdata.valinstcal[j] = moni_calccalbration(MONIdata.projdata[temp8 >> 2].valinstaftermodify[temp8 & 3]);
                    }
                }
            }

            if (Program.MODULO_DALI2)
            {
                // DALI2 group j − 106 writes valinstcal[j] and valinstcalafterfade[j] for j from
                // 106 to 121.
                for (j = 106; j < (122); j++)
                {
                    temp8 = Program.Config.data.CPdaligrtp2.gr[j - 16 - 90].projchaffect;
                    if (temp8 >= 4)
                    {
                        temp8 -= 4;


                        grtypenb = Program.Config.data.CPdaligrtp2.gr[j - 16 - 90].type;
                        MONIdata.grtype.valmax = 254;
                        MONIdata.grtype.valmin = 1;
                        for (i = 0; i < 9; i++)
                        {
                            MONIdata.grtype.calibration[i] = (byte)(10 + (10 * i));
                        }
                        if (grtypenb != 0)
                        {
                            MONIdata.grtype.valmin = Program.Config.data.CPdaligrtp2.type[(grtypenb - 1)].valmin;
                            MONIdata.grtype.valmax = Program.Config.data.CPdaligrtp2.type[(grtypenb - 1)].valmax;
                            MONIdata.grtype.format = Program.Config.data.CPdaligrtp2.type[(grtypenb - 1)].format;
                            if (MONIdata.grtype.format == 1)
                            {
                                for (i = 0; i < 9; i++)
                                {
                                    MONIdata.grtype.calibration[i] = Program.Config.data.CPdaligrtp2.type[(grtypenb - 1)].calibration[i];
                                }
                            }
                        }

                        MONIdata.valinstcal[j] = moni_calccalbration(MONIdata.projdata[temp8 >> 2].valinstaftermodify[temp8 & 3]);
                        MONIdata.valinstcalafterfade[j] = moni_calccalbration(MONIdata.projdata[temp8 >> 2].valinstaftermodifyandfade[temp8 & 3]);
                    }
                }
            }

        }


        /// <summary>
        /// Static runtime state of the monitor. The instance constructor, run through Monitor.data,
        /// allocates and resets it.
        /// </summary>
        public class MONIdata
        {
            /// <summary>
            /// Working copy of today's calday, loaded by moni_calminhandle.
            /// </summary>
            public static ControllerConfig.CPCALDAY_SE dayrunning = new ControllerConfig.CPCALDAY_SE();
            /// <summary>
            /// Today's calday index plus one, or 0 when no day program runs.
            /// </summary>
            public static byte daynbrunning;
            /// <summary>
            /// Index of the first step of dayrunning not yet run today.
            /// </summary>
            public static byte daynextsteptorun;
            /// <summary>
            /// Highest step index from cal_stepmax; steps up to and including it are run.
            /// </summary>
            public static byte dayrunningstepmax;

            /// <summary>
            /// The run each proj is on now. moni_calcvalues skips projs that are unassigned.
            /// </summary>
            public static ControllerConfig.CPRUN[] rundata = new ControllerConfig.CPRUN[ControllerConfig.CP_MAXPROJNB];
            /// <summary>
            /// The condition list in force, or unassigned. moni_runcmd compares it with a new list
            /// to detect a change.
            /// </summary>
            public static ControllerConfig.CPRUN globalrun;

            public static Monitor.MONIProjval[] projdata = new Monitor.MONIProjval[ControllerConfig.CP_MAXPROJNB];


            /// <summary>
            /// Per-proj hold time loaded from a condition's tforcage. While it is nonzero, a
            /// different condition run cannot switch the proj, and moni_runcmd clears all entries.
            /// </summary>
            public static byte[] timeforce = new byte[ControllerConfig.CP_MAXPROJNB];

            /// <summary>
            /// Scene program state of each proj, used while it runs scndyn.
            /// </summary>
            public static Monitor.SequenceProgram[] scndata = new SequenceProgram[ControllerConfig.CP_MAXPROJNB];

            public static UInt16[] daliscenecommand = new UInt16[ControllerConfig.CP_MAXPROJNB];
            /// <summary>
            /// Pending DALI scene per proj: the low nibble of the command plus one, or 0 when none
            /// is pending.
            /// </summary>
            public static byte[] dalisceneprocessing = new byte[ControllerConfig.CP_MAXPROJNB];

            /// <summary>
            /// Calibrated outputs by group index: DALI1 groups from 0, DMX groups 16–105 and DALI2
            /// groups 106–121.
            /// </summary>
            public static byte[] valinstcal = new byte[122];
            public static byte[] valinstcalafterfade = new byte[122];
            public static byte[] counter = new byte[122];

            /// <summary>
            /// 56 readings. Entries 0–7 are DALI detector levels from the polls, and
            /// moni_getdetectvalue reads entries 8–39 and 24–55 for ids 64–127.
            /// </summary>
            public static byte[] captvalue = new byte[56];
            /// <summary>
            /// One bit per DALI detector slot, taken from CP_mask8bitsOn, set when the last
            /// complete poll got a valid reply for that slot.
            /// </summary>
            public static byte capdalivalenable;


            public static Monitor.MONICond conddata = new Monitor.MONICond();


            /// <summary>
            /// Status per ballast after the 1/2 swap, with 3 for a reply without the marker; 0xFF00
            /// until the first reply.
            /// </summary>
            public static UInt16[] balstatus = new UInt16[ControllerConfig.CPDALI_BAL_NB];
            public static UInt16[] balstatus2 = new UInt16[ControllerConfig.CPDALI_BAL_NB];


            /// <summary>
            /// Result of the last DALI input read; captdaliinvalue below holds the value decoded
            /// from the last matching frame.
            /// </summary>
            public static bool captdaliinvalenable = false;
            public static byte captdaliinvalue = 0;

            private static byte[,] timefilter = new byte[256, 6];

            /// <summary>
            /// Scratch range and calibration for one group, set by moni_calcgrvalues before each
            /// moni_calccalbration call.
            /// </summary>
            public static ControllerConfig.CPGRTYPE grtype = new ControllerConfig.CPGRTYPE();

            /// <summary>
            /// Lookup of i / 3 for 0..255, used to move outputs a third of the way. The array
            /// reference is readonly, but its entries are written by the constructor, so they read
            /// 0 until a MONIdata is built.
            /// </summary>
            public static readonly byte[] DivideByThree = new byte[256];

            /// <summary>
            /// Allocates the proj and scene objects and resets runs, holds, detector data and
            /// ballast status.
            /// </summary>
            public MONIdata()
            {
                int i;
                for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
                {
                    projdata[i] = new Monitor.MONIProjval();
                    scndata[i] = new Monitor.SequenceProgram();

                }

                conddata = new Monitor.MONICond();
                daynbrunning = 0;
                daynextsteptorun = 0;
                dayrunningstepmax = 0;
                globalrun.type = ControllerConfig.CPRUN_UNAFF;
                globalrun.nb = 0;
                for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
                {
                    rundata[i].type = ControllerConfig.CPRUN_UNAFF;
                    rundata[i].nb = 0;
                    timeforce[i] = 0;
                    daliscenecommand[i] = 0;
                    dalisceneprocessing[i] = 0;
                }

                for (i = 0; i < 56; i++)
                {
                    captvalue[i] = 0;
                }

                capdalivalenable = 0;

                for (i = 0; i < ControllerConfig.CPDALI_BAL_NB; i++)
                {
                    // 0xFF00 marks a ballast not yet read, apart from the 0..3 codes written after
                    // a reply.
                    balstatus[i] = 0xFF00;
                    balstatus2[i] = 0xFF00;
                }

                for (i = 0; i < 106; i++)
                {
                    valinstcal[i] = 0;
                    valinstcalafterfade[i] = 0;
                    counter[i] = 0;
                }

                for(i=0;i<256;i++)
                {
                    DivideByThree[i] = (byte)(i/3);
                }
            }
        }

        /// <summary>
        /// Scratch shared by the monitor methods: DALI frame buffers, a two-byte conversion buffer,
        /// detector values for conditions and the scene grouping table.
        /// </summary>
        public static class MONITORshare
        {
            public static ControllerConfig.CPCHGTHIVETEDATE hivetedata;

            /// <summary>
            /// Frames to send and replies received, both indexed by frame position; a poll must fit
            /// in DALI_CMDBUFFERSIZE frames.
            /// </summary>
            public static UInt16[] dalidatasend = new UInt16[Plant.Dali.DALI_CMDBUFFERSIZE];
            public static UInt16[] dalidatarec = new UInt16[Plant.Dali.DALI_CMDBUFFERSIZE];
            /// <summary>
            /// Two-byte buffer for building and splitting frame words, reused by each poll.
            /// </summary>
            public static byte[] byte2array = new byte[2];

            /// <summary>
            /// Detector readings and validity flags read by moni_condhandle, indexed by the 1-based
            /// detector id minus 1.
            /// </summary>
            public static byte[] detectvalue = new byte[ControllerConfig.CPCAPT_NB];
            public static byte[] detectvaluevalid = new byte[ControllerConfig.CPCAPT_NB];

            public static ControllerConfig.CPRUN[] rundatatemp = new ControllerConfig.CPRUN[ControllerConfig.CP_MAXPROJNB];
            /// <summary>
            /// Scene grouping table: for each proj running scndyn, its leader's index plus one, and
            /// 0 otherwise.
            /// </summary>
            public static byte[] majcmd_handled = new byte[ControllerConfig.CP_MAXPROJNB];
        }

        /// <summary>
        /// Dynamic scene position of one proj.
        /// </summary>
        public class SequenceProgram
        {
            /// <summary>
            /// Sizes scnreturn and pasreturn and has to equal Monitor.MONI_SEQCTSDEPTH, which the
            /// loops over these arrays use.
            /// </summary>
            public const UInt16 MONI_SEQCTSDEPTH = 3;

            /// <summary>
            /// Current scene index into CPscndyn.
            /// </summary>
            public byte SceneNumber;
            /// <summary>
            /// Current step within the scene, wrapped by moni_incpas.
            /// </summary>
            public byte Step;
            /// <summary>
            /// Calls still to wait before the next command runs.
            /// </summary>
            public UInt16 nexttime;
            /// <summary>
            /// Fade time from the last wait-time command, passed to ambs started later.
            /// </summary>
            public UInt16 timeprog;
            /// <summary>
            /// Remaining passes of the repeat loop, or 0 when none is in progress.
            /// </summary>
            public byte RepeatCount;
            public byte RepeatStep;
            /// <summary>
            /// Return stack of scene + 1 values, 0 meaning empty, with the top at index 0;
            /// pasreturn holds the matching resume steps.
            /// </summary>
            public byte[] scnreturn;
            public byte[] pasreturn;

            public SequenceProgram()
            {
                int i;
                SceneNumber = 0;
                Step = 0;
                nexttime = 0;
                timeprog = 0;
                scnreturn = new byte[MONI_SEQCTSDEPTH];
                pasreturn = new byte[MONI_SEQCTSDEPTH];
                for (i = 0; i < MONI_SEQCTSDEPTH; i++)
                {
                    scnreturn[i] = 0;
                    pasreturn[i] = 0;
                }
                RepeatCount = 0;
                RepeatStep = 0;
            }
        }

        /// <summary>
        /// Fade and output state of one proj, for up to four channels.
        /// </summary>
        public class MONIProjval
        {
            /// <summary>
            /// Remaining fade ticks; 0x8000, 0x8001 and 0x8002 are the states of the regulation
            /// cycle.
            /// </summary>
            public UInt16 timestop;
            /// <summary>
            /// Fade length, the divisor of the linear fade.
            /// </summary>
            public UInt16 timelength;
            /// <summary>
            /// Code set by moni_calcvalues: 0 when settled, 17 while fading, and 51, 50 and 49
            /// through the regulation cycle.
            /// </summary>
            public byte fade;
            /// <summary>
            /// Modifier command: bits 7–6 give the mode and the low bits the amount.
            /// </summary>
            public byte ModifCommand;
            /// <summary>
            /// The low seven bits are an offset added to channel levels, with CP_HALTERMIDDLE
            /// meaning none; bit 7 makes low outputs go to 0 instead of 1.
            /// </summary>
            public byte modifused;


            /// <summary>
            /// valinst is the faded level, and valstart and valstop are the two ends of the fade.
            /// </summary>
            public byte[] valinst;
            public byte[] valstart;
            public byte[] valstop;
            /// <summary>
            /// Last change applied per channel by ambcw regulation, used to limit the step on a
            /// reversal.
            /// </summary>
            public Int16[] valmodified;

            /// <summary>
            /// Output after the modifier. In regulation it is the running output that moves toward
            /// valinstaftermodifyandfade, the target.
            /// </summary>
            public byte[] valinstaftermodify;
            public byte[] valinstaftermodifyandfade;

            /// <summary>
            /// Setpoint fade state of ambcw regulation; index 0 follows Luxref and index 1 follows
            /// CTref.
            /// </summary>
            public ushort detecttimestop;
            public ushort detecttimelength;
            public Int16[] detectvalinst;
            public Int16[] detectvalstart;
            public Int16[] detectvalstop;


            public MONIProjval()
            {
                int i;

                valinst = new byte[4];
                valstart = new byte[4];
                valstop = new byte[4];
                valmodified = new Int16[4];
                valinstaftermodify = new byte[4];
                valinstaftermodifyandfade = new byte[4];
                detectvalinst = new Int16[2];
                detectvalstart = new Int16[2];
                detectvalstop = new Int16[2];


                for (i = 0; i < 4; i++)
                {
                    valinst[i] = 0;
                    valstart[i] = 0;
                    valstop[i] = 0;
                    valmodified[i] = 0;
                    valinstaftermodify[i] = 0;
                    valinstaftermodifyandfade[i] = 0;
                }
                timestop = 0;
                timelength = 0;
                fade = 0;
                // 0x80 is the "= value" mode with amount 0.
                ModifCommand = 0x80;
                modifused = 0;
            }
        }

        /// <summary>
        /// Filter counters for the condition bases.
        /// </summary>
        public class MONICond
        {
            /// <summary>
            /// Countdown per condition and base. At 0, a passing base counts at once.
            /// </summary>
            public byte[,] timefiltre = new byte[ControllerConfig.CPCOND_NBMAX, ControllerConfig.CPCOND_BASENB];

            public MONICond()
            {
                int i, j;

                for (i = 0; i < ControllerConfig.CPCOND_NBMAX; i++)
                {
                    for (j = 0; j < ControllerConfig.CPCOND_BASENB; j++)
                    {
                        timefiltre[i, j] = 0;
                    }
                }
            }
        }



    }

#endregion





}
