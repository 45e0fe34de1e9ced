/*
 * Acts as a Modbus TCP slave. rechandle turns the received bytes into Tcpmodbusserver.recframe,
 * builds a reply in Tcpmodbusserver.sendframe and sends it. The standard register functions go
 * through address maps paged by the high byte. These maps read monitor data, set the system clock,
 * change the run mode or drive DALI and DMX outputs. Function 0x42 carries a file-transfer
 * protocol served by modbusfile_handle, behind a static gate that allows project block writes only
 * after a two-step start request. Static fields keep the gate state, block sequence counters and
 * the last DALI answers from one request to the next.
 */
namespace SelroVik;

using System;
using System.Linq;
using System.Threading;

using FenvoVik;
using Plant;
using System.Text;

/// <summary>
/// All members are static. The page constants below are also the sub-command codes carried in the
/// first two data bytes of a function 0x42 request, where most of them are matched on the high byte
/// only.
/// </summary>
public static class Tcpmodbusserverpgm
{
    /////////////////////////////////////////////////////////////////////////
    // adresse de base de register modbus reserves aux commande d'activite //
    /////////////////////////////////////////////////////////////////////////
    public const ushort MODBUSFILE_IDENTIFICATION = 0x0000;
    ////////////////////////////////
    // modbus file upload project // 256..768
    ////////////////////////////////
    public const ushort MODBUSFILE_DOWNLOADSTART = 0x100;
    /// <summary>
    /// This is the second step of the download handshake. rechandle moves its gate from state 1 to
    /// state 2 only when this exact code follows MODBUSFILE_DOWNLOADSTART. Masked with 0xFF00 it
    /// still lands on the DOWNLOADSTART case of modbusfile_handle.
    /// </summary>
    public const ushort MODBUSFILE_DOWNLOADSTART1 = 0x100 + 0xff;
    public const ushort MODBUSFILE_UPLOADSTART = 0x200;
    public const ushort MODBUSFILE_DOWNLOADEND = 0x300;
    public const ushort MODBUSFILE_UPLOADEND = 0x400;
    ////////////////////////////////
    // modbus file download total //
    ////////////////////////////////
    public const ushort MODBUSFILE_CPDOWNLOAD = 0x500;
    public const ushort MODBUSFILE_CPUPLOAD = 0x600;
    public const ushort MODBUSFILE_CPUCEDOWNLOAD = 0x700;
    public const ushort MODBUSFILE_CPUCEUPLOAD = 0x800;
    public const ushort MODBUSFILE_CPSEDOWNLOAD = 0x900;
    public const ushort MODBUSFILE_CPSEUPLOAD = 0xA00;
    public const ushort MODBUSFILE_RESETPASSWORD = 0xF00;
    /// <summary>
    /// rechandle's gate lists all four UCDALI and all four UCDMX download codes as download
    /// commands. Of these, modbusfile_handle has a case only for MODBUSFILE_CPDOWNLOADUCDALI; the
    /// others reach its default and return 4.
    /// </summary>
    public const ushort MODBUSFILE_CPDOWNLOADUCDALI = 0x1100;
    public const ushort MODBUSFILE_CPUPLOADUCDALI = 0x1200;
    public const ushort MODBUSFILE_CPDOWNCONFUCDALI = 0x1300;
    public const ushort MODBUSFILE_CPUPCONFUCDALI = 0x1400;
    public const ushort MODBUSFILE_CPDOWNLOADUCDMX = 0x2100;
    public const ushort MODBUSFILE_CPUPLOADUCDMX = 0x2200;
    public const ushort MODBUSFILE_CPDOWNCONFUCDMX = 0x2300;
    public const ushort MODBUSFILE_CPUPCONFUCDMX = 0x2400;
    /////////////////////////////////
    // application daliout command //
    /////////////////////////////////
    public const ushort MODBUSFILE_DALIFRAMESEND = 0x3000;
    public const ushort MODBUSFILE_DALIFRAMESENDREC = 0x3100;
    public const ushort MODBUSFILE_DALICONFSEND = 0x3200;
    public const ushort MODBUSFILE_DALICONFREC = 0x3300;
    public const ushort MODBUSFILE_DALISEARCHFORANSWER = 0x3400;
    /////////////////////////
    // application dmxsend //
    /////////////////////////
    public const ushort MODBUSFILE_DMXFRAMESEND = 0x4000;
    ///////////////////////////////////////////////////////////
    // adresse de base de register modbus reserves a l'ihm   //
    ///////////////////////////////////////////////////////////
    public const ushort MODBUSFILE_DOWNLOADDATA = 0x5000;
    /// <summary>
    /// This has the same value as MODBUSFILE_DOWNLOADDATA. The outer switch in modbusfile_handle
    /// matches the 0x50 page, and the inner switch then tests the full code, so the web-parameter
    /// write is exactly 0x5000.
    /// </summary>
    public const ushort MODBUSFILE_DOWNLOADWEBPARAM = 0x5000;
    public const ushort MODBUSFILE_DOWNLOADRLMODE = 0x5001;
    public const ushort MODBUSFILE_SETCPMODESLAVETCPIP = 0x5002;
    public const ushort MODBUSFILE_SETCPMODEMASTER = 0x5003;
    public const ushort MODBUSFILE_RESTORECPMODE = 0x5004;
    public const ushort MODBUSFILE_UPLOADDATA = 0x5100;
    /// <summary>
    /// This has the same value as MODBUSFILE_UPLOADDATA, and it is the only code on the 0x51 page
    /// that modbusfile_handle accepts.
    /// </summary>
    public const ushort MODBUSFILE_UPLOADWEBPARAM = 0x5100;
    public const ushort MODBUSFILE_UPLOADRLMODE = 0x5101;

    /////////////////////////////////////////////////////////////////////////////////////////////////////

    public static int count;
    public static int count_se;
    public static int count_uce;

    /// <summary>
    /// Gate state for function 0x42. It is 0 when idle, 1 after an exact 0x0100 request, and 2
    /// after 0x01FF followed that request. Once at 2, only a request on the 0x03 page sets it back
    /// to 0.
    /// </summary>
    private static byte m_downloadingflg;
    /// <summary>
    /// Result of the gate check. Every branch of the 0x42 switch in rechandle assigns it before it
    /// is read, so no value carries over from the previous request.
    /// </summary>
    private static bool m_cmdauthorized;
    /// <summary>
    /// Holds the DALI answers captured by hold-register writes at 0x0400 and by function 0x10
    /// page-4 writes. Each is masked to nine bits, or set to 0 when there is no valid answer. They
    /// are read back through function 0x03 at 0x0400 and 0x0401.
    /// </summary>
    private static ushort data_0x400;
    private static ushort data_0x401;
    private static ushort data_0x402;
    /// <summary>
    /// Returned unchanged by hold-register reads at 0x0480 and 0x0481.
    /// </summary>
    private static ushort data_0x480;
    private static ushort data_0x481;
    private static ushort data_0x482;

    /// <summary>
    /// Handles one function 0x42 sub-command, where length is the frame length from rechandle. It
    /// returns 0 on success, 1 on a title mismatch, 2 on a wrong length or block index, 3 when not
    /// downloading or when a DALI exchange fails, and 4 on an unknown code. rechandle turns any
    /// nonzero result into exception 3. On success it adds 2 to the reply length left here.
    /// </summary>
    public static byte modbusfile_handle(int length)
    {
        ushort i;
        ushort j;
        byte[] data0 = new byte[2];
        byte[] dmxprog = new byte[32];
        byte[] dmxvalues = new byte[256];
        int k;
        ushort[] dalidata = new ushort[Dali.DALI_CMDBUFFERSIZE];
        ushort[] daliansw = new ushort[Dali.DALI_CMDBUFFERSIZE];
        byte Nbrec;
        Dali.dalisendframe_delegate DaliSend_delegate = null;
        Dali.dalisendframe_delegate DaliSend_delegate1 = null;
        Dali.dalirecframe_delegate DaliRec_delegate = null;

        ///////////////////////
        // send frame header //
        ///////////////////////
        Tcpmodbusserver.sendframe.FunctionCode = Tcpmodbusserver.recframe.FunctionCode;
        // Swaps the two bytes so that, on a little-endian host, the sub-code is read big-endian as
        // Modbus sends it. For example, bytes 0x05 0x03 give 0x0503.
        data0[1] = Tcpmodbusserver.recframe.data[0];
        data0[0] = Tcpmodbusserver.recframe.data[1];
        i = BitConverter.ToUInt16(data0, 0);
        // Each reply starts by echoing the sub-code. It is followed by a six-character ASCII title
        // chosen by the module flags and written at data[2..7].
        Tcpmodbusserver.sendframe.data[0] = Tcpmodbusserver.recframe.data[0];
        Tcpmodbusserver.sendframe.data[1] = Tcpmodbusserver.recframe.data[1];
        if (Program.MODULO_DALI2)
        {
            Encoding.ASCII.GetBytes("  8010", 0, 6, Tcpmodbusserver.sendframe.data, 2);
        }
        else if (Program.MODULO_DALI1)
        {
            if (Program.MODULO_DMX)
            {
                Encoding.ASCII.GetBytes("  6011", 0, 6, Tcpmodbusserver.sendframe.data, 2);
            }
            else
            {
                Encoding.ASCII.GetBytes("  2011", 0, 6, Tcpmodbusserver.sendframe.data, 2);
            }
        }
        else if (Program.MODULO_DMX)
        {
            Encoding.ASCII.GetBytes("  3050", 0, 6, Tcpmodbusserver.sendframe.data, 2);
        }
        // Eight bytes: the two echoed code bytes plus the six title bytes. Upload cases raise this
        // to 74 to add the block index and data.
        Tcpmodbusserver.sendframe.length = 8;

        /////////////////////
        // 0x0000 encoding //
        /////////////////////
        if (i == 0)
        {
            // Sub-code 0 returns only the echo and the title, before any title check. This lets a
            // client learn the title it must send back in later requests.
            return 0;
        }

        /////////////////
        // check title //
        /////////////////
        k = 0;
        // Bytes 2..7 of the request must match the title just written into the reply. A single
        // differing byte stops k below 6, and the request is rejected with code 1.
        while (k < 6 && Tcpmodbusserver.recframe.data[2 + k] == Tcpmodbusserver.sendframe.data[2 + k])
        {
            k++;
        }
        if (k != 6)
            return 1;

        // Dispatches on the high byte. For example, 0x0513 masks to 0x0500 (MODBUSFILE_CPDOWNLOAD)
        // and 0x01FF masks to 0x0100, but the 0x50 and 0x51 pages check the low byte again.
        switch (i & 0xFF00)
        {
            ////////////////
            // 0x0100 set //
            ////////////////
            case MODBUSFILE_DOWNLOADSTART:
                // Requires a length of exactly 10. Setting datadownloading is what allows the
                // three CP block-download cases below; without it they return 3.
                if (length != 10)
                {
                    return 2;
                }
                ControllerConfig.datadownloading = true;
                ControllerConfig.dataenabled = false;
                return 0;
            ////////////////
            // 0x0200 get //
            ////////////////
            case MODBUSFILE_UPLOADSTART:
                if (length != 10)
                {
                    return 2;
                }
                break;
            ////////////////
            // 0x0300 set //
            ////////////////
            case MODBUSFILE_DOWNLOADEND:
                // An end request without an active download succeeds without any change, so a
                // repeated end is harmless.
                if (!ControllerConfig.datadownloading)
                {
                    return 0;
                }
                if (length != 10)
                {
                    return 2;
                }
                // The received areas are handed over through datadownloadtostore. Data stays
                // disabled, and the downloading flag is cleared so that further block writes
                // return 3.
                ControllerConfig.dataenabled = false;
                ControllerConfig.datadownloadtostore = true;
                ControllerConfig.datadownloading = false;
                return 0;
            ////////////////
            // 0x0400 get //
            ////////////////
            case MODBUSFILE_UPLOADEND:
                if (length != 10)
                {
                    return 2;
                }
                break;
            //////////////////////////////
            // 0x50xx set ihm data      //
            //////////////////////////////
            case MODBUSFILE_DOWNLOADDATA:
                switch (i)
                {
                    case MODBUSFILE_DOWNLOADWEBPARAM:
                        // Only the web-parameter write checks the length, which must be exactly
                        // 72. The mode-setting codes below change ControllerConfig flags whatever
                        // the frame length is.
                        if (length != 72)
                        {
                            return 2;
                        }
                        break;
                    case MODBUSFILE_SETCPMODESLAVETCPIP:
                        ControllerConfig.ihmmode_master = false;
                        ControllerConfig.ihmmode_TCPIP = true;
                        break;
                    case MODBUSFILE_SETCPMODEMASTER:
                        ControllerConfig.ihmmode_master = true;
                        break;
                    case MODBUSFILE_RESTORECPMODE:
                        ControllerConfig.ihmmode_master = true;
                        ControllerConfig.ihmmode_TCPIP = true;
                        break;
                    default:
                        return 4;
                }
                break;
            //////////////////////////////
            // 0x51xx get ihm data      //
            //////////////////////////////
            case MODBUSFILE_UPLOADDATA:
                if (i != MODBUSFILE_UPLOADWEBPARAM)
                {
                    return 4;
                }
                break;
            ///////////////////////////
            // 0x05.. set cp project //
            ///////////////////////////
            case MODBUSFILE_CPDOWNLOAD:
                // Writes one 64-byte block into cpflash. The length of 74 is the 10-byte header
                // plus the block. The block index is read big-endian from data[8..9].
                if (!ControllerConfig.datadownloading)
                {
                    return 3;
                }
                if (length != 74)
                {
                    return 2;
                }
                data0[1] = Tcpmodbusserver.recframe.data[8];
                data0[0] = Tcpmodbusserver.recframe.data[9];
                i = BitConverter.ToUInt16(data0, 0);
                // Bounds check. Block i covers bytes 64*i to 64*i+63, so, for example, index 3
                // needs a cpflash of at least 256 bytes. An index past the end returns 2.
                if ((64 * (i + 1)) <= ControllerConfig.cpflash.Length)
                {
                    Buffer.BlockCopy(Tcpmodbusserver.recframe.data, 10, ControllerConfig.cpflash, 64 * i, 64);
                }
                else
                {
                    return 2;
                }
                // Blocks must arrive in order. If count is 4, block 5 is accepted and block 7 is
                // rejected; index 0 is always accepted and restarts the sequence.
                if (i != 0 && i != (count + 1))
                {
                    return 2;
                }
                count = i;
                break;
            ///////////////////////////
            // 0x061.. get cp config //
            ///////////////////////////
            case MODBUSFILE_CPUPLOAD:
                // Reads one 64-byte block of cpflash. The index is echoed at data[8..9] and the
                // block follows from data[10], giving a reply length of 74.
                if (length != 10)
                {
                    return 2;
                }
                data0[1] = Tcpmodbusserver.recframe.data[8];
                data0[0] = Tcpmodbusserver.recframe.data[9];
                i = BitConverter.ToUInt16(data0, 0);
                Tcpmodbusserver.sendframe.data[8] = Tcpmodbusserver.recframe.data[8];
                Tcpmodbusserver.sendframe.data[9] = Tcpmodbusserver.recframe.data[9];
                if ((64 * (i + 1)) <= ControllerConfig.cpflash.Length)
                {
                    Buffer.BlockCopy(ControllerConfig.cpflash, 64 * i, Tcpmodbusserver.sendframe.data, 10, 64);
                }
                else
                {
                    return 2;
                }
                Tcpmodbusserver.sendframe.length = 74;
                break;

            //////////////////////////////
            // 0x07... set cp uce param //
            //////////////////////////////
            case MODBUSFILE_CPUCEDOWNLOAD:
                // Uses the same block protocol as the cpflash download, but for
                // ControllerConfig.cpuce, with its own sequence counter count_uce.
                if (!ControllerConfig.datadownloading)
                {
                    return 3;
                }
                if (length != 74)
                {
                    return 2;
                }
                data0[1] = Tcpmodbusserver.recframe.data[8];
                data0[0] = Tcpmodbusserver.recframe.data[9];
                i = BitConverter.ToUInt16(data0, 0);
                if ((64 * (i + 1)) <= ControllerConfig.cpuce.Length)
                {
                    Buffer.BlockCopy(Tcpmodbusserver.recframe.data, 10, ControllerConfig.cpuce, 64 * i, 64);
                }
                else
                {
                    return 2;
                }
                if (i != 0 && i != (count_uce + 1))
                {
                    return 2;
                }
                count_uce = i;
                break;
            //////////////////////////////
            // 0x08... get cp uce param //
            //////////////////////////////
            case MODBUSFILE_CPUCEUPLOAD:
                if (length != 10)
                {
                    return 2;
                }
                data0[1] = Tcpmodbusserver.recframe.data[8];
                data0[0] = Tcpmodbusserver.recframe.data[9];
                i = BitConverter.ToUInt16(data0, 0);
                Tcpmodbusserver.sendframe.data[8] = Tcpmodbusserver.recframe.data[8];
                Tcpmodbusserver.sendframe.data[9] = Tcpmodbusserver.recframe.data[9];
                // Before any block is copied out, bytes 0 and 1 and the bytes from offset 18 of
                // cpuce are refreshed from the eeprom settings. This happens for every requested
                // block index, so an upload reflects the current language, hour-change flag and
                // location.
                ControllerConfig.cpuce[0] = Program.Config.eeprom.uce.ihm_langue;
                ControllerConfig.cpuce[1] = Program.Config.eeprom.uce.chgthourenable;
                Program.Config.eeprom.uce.location.to8bytesarray(ControllerConfig.cpuce, 18);
                if ((64 * (i + 1)) <= ControllerConfig.cpuce.Length)
                {
                    Buffer.BlockCopy(ControllerConfig.cpuce, 64 * i, Tcpmodbusserver.sendframe.data, 10, 64);
                }
                else
                {
                    return 2;
                }
                Tcpmodbusserver.sendframe.length = 74;
                break;

            //////////////////////////////
            // 0x09xx set cp se config  //
            //////////////////////////////
            case MODBUSFILE_CPSEDOWNLOAD:
                // Uses the same block protocol as the cpflash download, but for
                // ControllerConfig.cpse, with its own sequence counter count_se.
                if (!ControllerConfig.datadownloading)
                {
                    return 3;
                }
                if (length != 74)
                {
                    return 2;
                }
                data0[1] = Tcpmodbusserver.recframe.data[8];
                data0[0] = Tcpmodbusserver.recframe.data[9];
                i = BitConverter.ToUInt16(data0, 0);
                if ((64 * (i + 1)) <= ControllerConfig.cpse.Length)
                {
                    Buffer.BlockCopy(Tcpmodbusserver.recframe.data, 10, ControllerConfig.cpse, 64 * i, 64);
                }
                else
                {
                    return 2;
                }
                if (i != 0 && i != (count_se + 1))
                {
                    return 2;
                }
                count_se = i;
                break;
            //////////////////////////////
            // 0x0Axx get cp se config  //
            //////////////////////////////
            case MODBUSFILE_CPSEUPLOAD:
                if (length != 10)
                {
                    return 2;
                }
                data0[1] = Tcpmodbusserver.recframe.data[8];
                data0[0] = Tcpmodbusserver.recframe.data[9];
                i = BitConverter.ToUInt16(data0, 0);
                Tcpmodbusserver.sendframe.data[8] = Tcpmodbusserver.recframe.data[8];
                Tcpmodbusserver.sendframe.data[9] = Tcpmodbusserver.recframe.data[9];
                if ((64 * (i + 1)) <= ControllerConfig.cpse.Length)
                {
                    Buffer.BlockCopy(ControllerConfig.cpse, 64 * i, Tcpmodbusserver.sendframe.data, 10, 64);
                }
                else
                {
                    return 2;
                }
                Tcpmodbusserver.sendframe.length = 74;
                break;
            ///////////////////////////////////////
            // downloading stop then reset modbus//
            ///////////////////////////////////////
            case MODBUSFILE_RESETPASSWORD:
                // Only the length is checked here. rechandle's gate allows this code only while a
                // download is in progress.
                if (length != 10)
                {
                    return 2;
                }
                break;
            //////////////////////////////////////////
            // 0x11xx set concentrateur dali config //
            //////////////////////////////////////////
            case MODBUSFILE_CPDOWNLOADUCDALI:
                if (length != 74)
                {
                    return 2;
                }
                // A correctly sized request still returns 3, which rechandle reports as exception
                // 3.
                return 3;

            ///////////////////////////////////////////////////////////////////////
            // 0x30xx set commande ordre supp. sur frame dali                    //
            // ordre de 2 bytes en sortie modbus en data[8]..du                  //
            // premier octet envoye.Le nombre total envoye est  [7] >> 1         //
            ///////////////////////////////////////////////////////////////////////
            case MODBUSFILE_DALIFRAMESEND:
                // Sends raw DALI frames without waiting for an answer. A length above 72 is
                // refused. UnitId 2 selects output 2 and any other UnitId selects output 1.
                if (length > 72)
                {
                    return 2;
                }
                // When the addressed DALI module is absent, the request succeeds without sending
                // anything.
                if ((Tcpmodbusserver.recframe.UnitId == 1 && !Program.MODULO_DALI1) || (Tcpmodbusserver.recframe.UnitId == 2 && !Program.MODULO_DALI2))
                {
                    break;
                }
                if (Tcpmodbusserver.recframe.UnitId == 2)
                {
                    DaliSend_delegate = Dali.daliout2sendframe_noanswer;
                }
                else
                {
                    DaliSend_delegate = Dali.daliout1sendframe_noanswer;
                }
                //////////////////////
                // store dali frame //
                //////////////////////
                k = 0;
                // Collects one 16-bit word per two bytes starting at data[8], rounding up. For
                // example, a length of 12 gives k = 2. These words are read in host byte order,
                // not swapped like the sub-code.
                while (8 + 2 * k < length)
                {
                    dalidata[k] = BitConverter.ToUInt16(Tcpmodbusserver.recframe.data, 8 + 2 * k);
                    k++;
                }
                //////////////////
                // send to dali //
                //////////////////
                if (DaliSend_delegate(dalidata, (byte)k) == 0)
                {
                    // A zero from the send delegate means the frame was refused, and the request
                    // fails with code 3.
                    return 3;
                }
                break;
            /////////////////////////////////////////////////////////////////////////
            // 0x31xx  set service commande avec repetition et reponse data[7] en  //
            //         octet vaut ce qu'il faut d'octet de reponse ! 0 si reponse  //
            //         absente !                                                   //
            /////////////////////////////////////////////////////////////////////////
            case MODBUSFILE_DALIFRAMESENDREC:
                // Sends frames that expect answers, then returns one answer per frame in the same
                // slots as the request. Frame collection and module selection follow the same
                // rules as MODBUSFILE_DALIFRAMESEND.
                if (length > 72)
                {
                    return 2;
                }
                if ((Tcpmodbusserver.recframe.UnitId == 1 && !Program.MODULO_DALI1) || (Tcpmodbusserver.recframe.UnitId == 2 && !Program.MODULO_DALI2))
                {
                    break;
                }
                if (Tcpmodbusserver.recframe.UnitId == 2)
                {
                    DaliSend_delegate = Dali.daliout2sendframe_withanswer;
                    DaliSend_delegate1 = Dali.daliout2sendframe_noanswer;
                    DaliRec_delegate = Dali.daliout2recframe;
                }
                else
                {
                    DaliSend_delegate = Dali.daliout1sendframe_withanswer;
                    DaliSend_delegate1 = Dali.daliout1sendframe_noanswer;
                    DaliRec_delegate = Dali.daliout1recframe;
                }
                //////////////////////
                // store dali frame //
                //////////////////////
                k = 0;
                while ((8 + (2 * k)) < length)
                {
                    dalidata[k] = BitConverter.ToUInt16(Tcpmodbusserver.recframe.data, 8 + (2 * k));
                    k++;
                }
                //////////////////
                // send to dali //
                //////////////////
                if (DaliSend_delegate(dalidata, (byte)k) == 0)
                {
                    return 3;
                }
                // Waits 30 ms per frame before polling. The handler blocks the calling thread
                // throughout this exchange.
                Thread.Sleep(30 * k);
                j = 0;
                //////////////////
                // read answer  //
                /////////////////
                do
                {
                    // Polls for exactly k answers, sleeping 5 ms after each miss, for up to 100
                    // tries. If the count never matches, the request fails with 3.
                    Nbrec = DaliRec_delegate(ref daliansw);
                    if (Nbrec != (byte)k)
                    {
                        Thread.Sleep(5);
                        j++;
                    }
                } while (Nbrec != (byte)k && j < 100);
                if (Nbrec != (byte)k)
                {
                    return 3;
                }
                // For each frame, the reply writes the answer's low byte at data[8+2k] and a 1 at
                // data[9+2k] when the high byte is 0xFF, otherwise 0. The reply length equals the
                // request length.
                k = 0;
                while ((8 + (2 * k)) < length)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(daliansw[k]), 0, data0, 0, 2);
                    if (data0[1] == 0xff)
                    {
                        Tcpmodbusserver.sendframe.data[8 + (2 * k) + 1] = 1;
                    }
                    else
                    {
                        Tcpmodbusserver.sendframe.data[8 + (2 * k) + 1] = 0;
                    }
                    Tcpmodbusserver.sendframe.data[8 + (2 * k)] = data0[0];
                    k++;
                }
                Tcpmodbusserver.sendframe.length = (ushort)length;
                break;

            ////////////////////////
            // ordre de test dali //
            ////////////////////////
            case MODBUSFILE_DALICONFSEND:
                // Only the frame length is checked here, 11 for a send and 8 for a receive. The
                // receive reply is given a length of 11 after the title.
                if (length != 11)
                {
                    return 2;
                }
                break;
            case MODBUSFILE_DALICONFREC:
                if (length != 8)
                {
                    return 2;
                }
                Tcpmodbusserver.sendframe.length = 11;
                break;
            /////////////////////////////////////////////////////////////////////////
            // 0x34xx  set service commande avec repetition et reponse data[7] en  //
            //         octet vaut ce qu'il faut d'octet de reponse ! 0 si reponse  //
            //         absente !                                                   //
            /////////////////////////////////////////////////////////////////////////
            case MODBUSFILE_DALISEARCHFORANSWER:
                // Sends one frame, built big-endian from data[8..9], and reports whether any
                // answer came back. Module selection is as for the other DALI commands.
                if (length != 10)
                {
                    return 2;
                }
                if ((Tcpmodbusserver.recframe.UnitId == 1 && !Program.MODULO_DALI1) || (Tcpmodbusserver.recframe.UnitId == 2 && !Program.MODULO_DALI2))
                {
                    break;
                }
                if (Tcpmodbusserver.recframe.UnitId == 2)
                {
                    DaliSend_delegate = Dali.daliout2sendframe_withanswer;
                    DaliSend_delegate1 = Dali.daliout2sendframe_noanswer;
                    DaliRec_delegate = Dali.daliout2recframe;
                }
                else
                {
                    DaliSend_delegate = Dali.daliout1sendframe_withanswer;
                    DaliSend_delegate1 = Dali.daliout1sendframe_noanswer;
                    DaliRec_delegate = Dali.daliout1recframe;
                }
                data0[0] = Tcpmodbusserver.recframe.data[9];
                data0[1] = Tcpmodbusserver.recframe.data[8];
                dalidata[0] = BitConverter.ToUInt16(data0, 0);
                if (DaliSend_delegate(dalidata, 1) == 0)
                {
                    return 3;
                }
                // Waits 30 ms, then polls for a single answer up to 40 times at 5 ms each, failing
                // with 3 if none arrives.
                Thread.Sleep(30);
                j = 0;
                //////////////////
                // read answer  //
                /////////////////
                do
                {
                    Nbrec = DaliRec_delegate(ref daliansw);
                    if (Nbrec != 1)
                    {
                        Thread.Sleep(5);
                        j++;
                    }
                } while (Nbrec != 1 && j < 40);
                if (Nbrec != 1)
                {
                    return 3;
                }
                Buffer.BlockCopy(BitConverter.GetBytes(daliansw[0]), 0, data0, 0, 2);
                // data[8] becomes 1 when the answer's high byte is nonzero and 0 otherwise, so the
                // reply length is 9.
                if (data0[1] != 00)
                {
                    Tcpmodbusserver.sendframe.data[8] = 1;
                }
                else
                {
                    Tcpmodbusserver.sendframe.data[8] = 0;
                }
                Tcpmodbusserver.sendframe.length = 9;
                break;
            //////////////////////////////////////////
            // set dmx values in frame to send       //
            //////////////////////////////////////////
            case MODBUSFILE_DMXFRAMESEND:
                // The length must be exactly 252. When no DMX module is present, the request
                // succeeds without sending.
                if (length != 252)
                {
                    return 2;
                }
                if (!Program.MODULO_DMX) { break; }
                // Request bytes 8..34 become the 27-byte program, and Dmx.DMX_CHANNELSNB channel
                // values follow from data[35]. The byte at data[251] is passed as the first
                // argument.
                Buffer.BlockCopy(Tcpmodbusserver.recframe.data, 8, dmxprog, 0, 27);
                Buffer.BlockCopy(Tcpmodbusserver.recframe.data, 35, dmxvalues, 0, Dmx.DMX_CHANNELSNB);
                Dmx.dmxsend_channelsvalues(Tcpmodbusserver.recframe.data[8 + 243], dmxprog, dmxvalues);
                break;
            ///////////////////////
            // action code error //
            //////////////////////
            default:
                return 4;
        }

        // Cases that reach here succeed. Unless an upload case set a larger length, the reply
        // keeps the 8-byte header length.
        return 0;
    }
    ////////////////////////////////////////
    // receive  frame reception handleing //
    ////////////////////////////////////////
    public static int rechandle(int nbrecbytes)
    {
        // Processes one received frame and always sends a reply, unless the size or parse check
        // fails. It returns -1 when nbrecbytes exceeds 288 and -2 when
        // Tcpmodbusserver.recbytearraytoframe reports an error; both return without sending.
        // Otherwise it returns 0. Errors are sent as Modbus exceptions: the function code plus
        // 0x80, the exception code in data[0], and a length of 3.
        int i;
        int j;
        int k;
        int l;
        byte[] data = new byte[216];
        ushort index;
        byte[] data0 = new byte[2];
        ushort data1;
        ushort data2;
        ushort[] daliout = new ushort[2];
        ushort[] daliinack = new ushort[2];

        ////////////////////////////
        // check received length  //
        ////////////////////////////
        if (nbrecbytes > 288)
        {
            return -1;
        }
        ///////////////////////////
        // get frame from buffer //
        ///////////////////////////
        i = Tcpmodbusserver.recbytearraytoframe();
        ///////////////////////////
        // check received length //
        ///////////////////////////
        if (i < 0)
        {
            return -2;
        }

        /////////////////////////////////
        // send Modbus frame completed //
        /////////////////////////////////
        Tcpmodbusserver.sendframe.transactionId = Tcpmodbusserver.recframe.transactionId;
        // The transaction, protocol and unit ids are copied so the client can match the reply to
        // its request.
        Tcpmodbusserver.sendframe.protocoleId = Tcpmodbusserver.recframe.protocoleId;
        Tcpmodbusserver.sendframe.UnitId = Tcpmodbusserver.recframe.UnitId;
        Tcpmodbusserver.sendframe.FunctionCode = Tcpmodbusserver.recframe.FunctionCode;

        ///////////////////////
        // function managing //
        ///////////////////////
        switch (Tcpmodbusserver.recframe.FunctionCode)
        {
            /////////////////////////////////////
            // readdevice indentification code //
            /////////////////////////////////////
            case 0x2B:
                {
                    //////////////////
                    // function 0x2B//
                    //////////////////
                    if (Tcpmodbusserver.recframe.data[0] == 14 && Tcpmodbusserver.recframe.data[1] <= 4)
                    {
                        // This is a Read Device Identification request (MEI type 14) with a read
                        // code of at most 4. It returns three basic objects, ids 0, 1 and 2, with
                        // conformity level 1 and no further objects pending.
                        Tcpmodbusserver.sendframe.FunctionCode = Tcpmodbusserver.recframe.FunctionCode;
                        Tcpmodbusserver.sendframe.data[0] = Tcpmodbusserver.recframe.data[0];
                        Tcpmodbusserver.sendframe.data[1] = Tcpmodbusserver.recframe.data[1];
                        Tcpmodbusserver.sendframe.data[2] = 1;
                        Tcpmodbusserver.sendframe.data[3] = 0;
                        Tcpmodbusserver.sendframe.data[4] = 0;

                        // data[5] holds the object count of 3. Each object is written as an id, a
                        // one-byte length and its ASCII bytes, with the first id at data[6].
                        Tcpmodbusserver.sendframe.data[5] = 3;
                        Tcpmodbusserver.sendframe.data[6] = 0;
                        data = System.Text.Encoding.ASCII.GetBytes("CALNETIA"); j = Encoding.ASCII.GetByteCount("CALNETIA");
                        Tcpmodbusserver.sendframe.data[7] = (byte)j;
                        Buffer.BlockCopy(data, 0, Tcpmodbusserver.sendframe.data, 8, j);
                        // k advances by each string's length plus 2 for its id and length bytes.
                        // With an 8-byte first string, k becomes 10, object 1's id goes to
                        // data[16], its length to data[17] and its text from data[18].
                        k = j + 2;
                        Tcpmodbusserver.sendframe.data[6 + k] = 1;
                        if (Program.MODULO_DALI1)
                        {
                            if (Program.MODULO_DALI2)
                            {
                                data = System.Text.Encoding.ASCII.GetBytes("MODULO_DAL2"); j = Encoding.ASCII.GetByteCount("MODULO_DAL2");
                            }
                            else if (Program.MODULO_DMX)
                            {
                                data = System.Text.Encoding.ASCII.GetBytes("MODULO_DAMX"); j = Encoding.ASCII.GetByteCount("MODULO_DAMX");
                            }
                            else
                            {
                                data = System.Text.Encoding.ASCII.GetBytes("MODULO_DAL1"); j = Encoding.ASCII.GetByteCount("MODULO_DAL1");
                            }
                        }
                        else if (Program.MODULO_DMX)
                        {
                            data = System.Text.Encoding.ASCII.GetBytes("MODULO_DMX"); j = Encoding.ASCII.GetByteCount("MODULO_DMX");
                        }
                        else
                        {
                            data = System.Text.Encoding.ASCII.GetBytes("MODULO_???"); j = Encoding.ASCII.GetByteCount("MODULO_???");
                        }
                        // The second string is chosen by the module flags. The final length is 8 +
                        // k once all three objects are written.
                        Tcpmodbusserver.sendframe.data[7 + k] = (byte)j; Buffer.BlockCopy(data, 0, Tcpmodbusserver.sendframe.data, 8 + k, j);
                        k = k + j + 2;
                        Tcpmodbusserver.sendframe.data[6 + k] = 2;
                        data = System.Text.Encoding.ASCII.GetBytes("V01.1"); j = Encoding.ASCII.GetByteCount("V01.1");
                        Tcpmodbusserver.sendframe.data[7 + k] = (byte)j; Buffer.BlockCopy(data, 0, Tcpmodbusserver.sendframe.data, 8 + k, j);
                        k = k + j + 2;
                        Tcpmodbusserver.sendframe.length = (ushort)(8 + k);
                    }
                    else
                    {
                        // Any other MEI type, or a read code above 4, gets exception 3.
                        Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                        Tcpmodbusserver.sendframe.data[0] = 3; Tcpmodbusserver.sendframe.length = 3;
                    }
                }
                break;
            ///////////////////////////////
            // download process 0x0042   //
            ///////////////////////////////
            case 0x42:
                {
                    // The sub-code is read big-endian from data[0..1] and drives the download gate
                    // before modbusfile_handle runs.
                    data0[1] = Tcpmodbusserver.recframe.data[0];
                    data0[0] = Tcpmodbusserver.recframe.data[1];
                    data2 = BitConverter.ToUInt16(data0, 0);
                    switch (m_downloadingflg)
                    {
                        //////////////////////////
                        // download in progress //
                        /////////////////////////
                        case 2:
                            // State 2 (download in progress) allows only block downloads, the
                            // password reset, the UC downloads and the end request. A DOWNLOADEND
                            // request also returns the gate to 0. Any other code, including a
                            // fresh 0x0100, is refused with exception 1.
                            switch (data2 & 0xff00)
                            {
                                case MODBUSFILE_CPDOWNLOAD:
                                case MODBUSFILE_CPUCEDOWNLOAD:
                                case MODBUSFILE_CPSEDOWNLOAD:
                                case MODBUSFILE_RESETPASSWORD:
                                case MODBUSFILE_CPDOWNLOADUCDALI:
                                case MODBUSFILE_CPDOWNCONFUCDALI:
                                case MODBUSFILE_CPDOWNLOADUCDMX:
                                case MODBUSFILE_CPDOWNCONFUCDMX:
                                    m_cmdauthorized = true;
                                    break;
                                case MODBUSFILE_DOWNLOADEND:
                                    m_cmdauthorized = true;
                                    m_downloadingflg = 0;
                                    break;
                                default:
                                    m_cmdauthorized = false;
                                    break;
                            }
                            break;
                        ///////////////////////////
                        // upload  in progress   //
                        ///////////////////////////
                        case 1:
                            // State 1 refuses block downloads and allows everything else. Only an
                            // exact 0x01FF moves the gate to 2; any other code drops it back to 0,
                            // so the two start requests must be consecutive.
                            switch (data2 & 0xff00)
                            {
                                case MODBUSFILE_CPDOWNLOAD:
                                case MODBUSFILE_CPUCEDOWNLOAD:
                                case MODBUSFILE_CPSEDOWNLOAD:
                                case MODBUSFILE_CPDOWNLOADUCDALI:
                                case MODBUSFILE_CPDOWNCONFUCDALI:
                                case MODBUSFILE_CPDOWNLOADUCDMX:
                                case MODBUSFILE_CPDOWNCONFUCDMX:
                                    m_cmdauthorized = false;
                                    break;
                                default:
                                    m_cmdauthorized = true;
                                    break;
                            }
                            if (data2 == MODBUSFILE_DOWNLOADSTART1)
                            {
                                if (m_downloadingflg == 1)
                                {
                                    m_downloadingflg = 2;
                                }
                            }
                            else
                            {
                                m_downloadingflg = 0;
                            }
                            break;
                        /////////////////
                        // flag erased //
                        /////////////////
                        default:
                            // In the idle state, an exact 0x0100 arms the gate to 1 and any other
                            // code keeps it at 0. Block downloads are refused here too, so data
                            // can only be written after 0x0100 then 0x01FF.
                            if (data2 == MODBUSFILE_DOWNLOADSTART)
                            {
                                if (m_downloadingflg == 0)
                                {
                                    m_downloadingflg = 1;
                                }
                            }
                            else
                            {
                                m_downloadingflg = 0;
                            }
                            switch (data2 & 0xff00)
                            {
                                case MODBUSFILE_CPDOWNLOAD:
                                case MODBUSFILE_CPUCEDOWNLOAD:
                                case MODBUSFILE_CPSEDOWNLOAD:
                                case MODBUSFILE_CPDOWNLOADUCDALI:
                                case MODBUSFILE_CPDOWNCONFUCDALI:
                                case MODBUSFILE_CPDOWNLOADUCDMX:
                                case MODBUSFILE_CPDOWNCONFUCDMX:
                                    m_cmdauthorized = false;
                                    break;
                                default:
                                    m_cmdauthorized = true;
                                    break;
                            }
                            break;
                    }
                    // A refused command gets exception 1. The gate state has already changed by
                    // this point.
                    if (!m_cmdauthorized)
                    {
                        Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                        Tcpmodbusserver.sendframe.data[0] = 0x01;
                        Tcpmodbusserver.sendframe.length = 3;
                        break;
                    }
                    // Only frames of at most 252 reach the handler. On success it adds 2 to the
                    // length the handler set; any nonzero handler result becomes exception 3.
                    if (i <= 252)
                        if (modbusfile_handle(i) == 0)
                        {
                            Tcpmodbusserver.sendframe.length += 2;
                        }
                        else
                        {
                            Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                            Tcpmodbusserver.sendframe.data[0] = 0x03;
                            Tcpmodbusserver.sendframe.length = 3;
                        }
                    break;
                }
            //////////////////////////
            // fonction 0x03        //
            //////////////////////////
            case 0x03:
                // Read holding registers. The start address and count are read big-endian from
                // data[0..3], and a count above 125 (0x7D) gets exception 3.
                data0[0] = Tcpmodbusserver.recframe.data[1];
                data0[1] = Tcpmodbusserver.recframe.data[0];
                index = BitConverter.ToUInt16(data0, 0);
                data0[0] = Tcpmodbusserver.recframe.data[3];
                data0[1] = Tcpmodbusserver.recframe.data[2];
                i = BitConverter.ToUInt16(data0, 0);
                if (i > 0x007D)
                {
                    Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                    Tcpmodbusserver.sendframe.data[0] = 0x03;
                    Tcpmodbusserver.sendframe.length = 3;
                }
                else
                {
                    data2 = 0;
                    // data2 is not reset between registers. An address whose read returns without
                    // setting its output therefore repeats the previous register's value.
                    for (j = 0; j < i; j++)
                    {
                        tcpmodbus_readholdregister((ushort)(index + j), ref data2);
                        Buffer.BlockCopy(BitConverter.GetBytes(data2), 0, data0, 0, 2);
                        // Each register is written high byte first. The byte count goes into
                        // data[0] and the length is 3 plus twice the count; for example, 2
                        // registers give data[0] = 4 and a length of 7.
                        Tcpmodbusserver.sendframe.data[1 + j + j] = data0[1];
                        Tcpmodbusserver.sendframe.data[2 + j + j] = data0[0];
                    }
                    Tcpmodbusserver.sendframe.FunctionCode = Tcpmodbusserver.recframe.FunctionCode;
                    Tcpmodbusserver.sendframe.data[0] = (byte)(i << 1);
                    Tcpmodbusserver.sendframe.length = (ushort)(3 + (j << 1));
                }
                break;
            //////////////////////////
            // fonction 0x04        //
            //////////////////////////
            case 0x04:
                data0[0] = Tcpmodbusserver.recframe.data[1];
                data0[1] = Tcpmodbusserver.recframe.data[0];
                index = BitConverter.ToUInt16(data0, 0);
                data0[0] = Tcpmodbusserver.recframe.data[3];
                data0[1] = Tcpmodbusserver.recframe.data[2];
                i = BitConverter.ToUInt16(data0, 0);
                // Read input registers. This works like function 0x03, except that a count of 0 is
                // also rejected.
                if (i == 0 || i > 0x007D)
                {
                    Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                    Tcpmodbusserver.sendframe.data[0] = 0x03;
                    Tcpmodbusserver.sendframe.length = 3;
                }
                else
                {
                    data2 = 0;
                    for (j = 0; j < i; j++)
                    {
                        tcpmodbus_readinputregister((ushort)(index + j), ref data2);
                        Buffer.BlockCopy(BitConverter.GetBytes(data2), 0, data0, 0, 2);
                        Tcpmodbusserver.sendframe.data[1 + j + j] = data0[1];
                        Tcpmodbusserver.sendframe.data[2 + j + j] = data0[0];
                    }
                    Tcpmodbusserver.sendframe.FunctionCode = Tcpmodbusserver.recframe.FunctionCode;
                    Tcpmodbusserver.sendframe.data[0] = (byte)(i << 1);
                    Tcpmodbusserver.sendframe.length = (ushort)(3 + (j << 1));
                }
                break;
            //////////////////////////
            // fonction 0x06        //
            //////////////////////////
            case 0x06:
                // Write single register. The result from tcpmodbus_writeholdregister selects the
                // reply: 0 echoes the address and value (length 6), 1 gives exception 3, and
                // anything else gives exception 4.
                data0[0] = Tcpmodbusserver.recframe.data[1];
                data0[1] = Tcpmodbusserver.recframe.data[0];
                index = BitConverter.ToUInt16(data0, 0);
                data0[0] = Tcpmodbusserver.recframe.data[3];
                data0[1] = Tcpmodbusserver.recframe.data[2];
                data1 = BitConverter.ToUInt16(data0, 0);
                j = tcpmodbus_writeholdregister(index, data1);
                switch (j)
                {
                    /////////////////////////////////////////////////////
                    // valid write address                             //
                    /////////////////////////////////////////////////////
                    case 0:
                        Tcpmodbusserver.sendframe.FunctionCode = Tcpmodbusserver.recframe.FunctionCode;
                        Buffer.BlockCopy(Tcpmodbusserver.recframe.data, 0, Tcpmodbusserver.sendframe.data, 0, 4);
                        Tcpmodbusserver.sendframe.length = 6;
                        break;
                    //////////////////////////////////////////////////////
                    // invalid address                                  //
                    //////////////////////////////////////////////////////
                    case 1:
                        Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                        Tcpmodbusserver.sendframe.data[0] = 3;
                        Tcpmodbusserver.sendframe.length = 3;
                        break;
                    //////////////////////////////////////////
                    // try to writeunmodifiable hold register
                    //////////////////////////////////////////
                    default:
                        Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                        Tcpmodbusserver.sendframe.data[0] = 4;
                        Tcpmodbusserver.sendframe.length = 3;
                        break;
                }
                break;
            ////////////////////////////////////
            // function 0x10                  //
            ////////////////////////////////////
            case 0x10:
                // Write multiple registers. The quantity must be 1..123 (0x7B), and the byte count
                // at data[4] must be twice the quantity's low byte, otherwise exception 3 is
                // returned.
                data0[0] = Tcpmodbusserver.recframe.data[1];
                data0[1] = Tcpmodbusserver.recframe.data[0];
                index = BitConverter.ToUInt16(data0, 0);
                data0[0] = Tcpmodbusserver.recframe.data[3];
                data0[1] = Tcpmodbusserver.recframe.data[2];
                i = BitConverter.ToUInt16(data0, 0);
                if (i == 0 || i > 0x007B || Tcpmodbusserver.recframe.data[4] != (Tcpmodbusserver.recframe.data[3] << 1))
                {
                    Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                    Tcpmodbusserver.sendframe.data[0] = 0x03; Tcpmodbusserver.sendframe.length = 3;
                }
                else
                {
                    // Allowed ranges depend on the page in the address high byte: the offset plus
                    // the quantity may not exceed 16 on page 1, 7 on page 2, 1 on page 3 or 217 on
                    // page 5. Page 4 needs offset 0 and at most 2 registers. For example, 0x0205
                    // with 2 registers gives 7 and passes. Other pages get exception 4.
                    j = 0;
                    /////////////////////////////////////////////////////////////////////////
                    // check 0x005  dali commands ! values=requested i.e 1 2 or 3          //
                    /////////////////////////////////////////////////////////////////////////
                    if ((Tcpmodbusserver.recframe.data[0] == 1 && (Tcpmodbusserver.recframe.data[1] + Tcpmodbusserver.recframe.data[3] <= 16))
                        || (Tcpmodbusserver.recframe.data[0] == 2 && (Tcpmodbusserver.recframe.data[1] + Tcpmodbusserver.recframe.data[3] <= 7))
                        || (Tcpmodbusserver.recframe.data[0] == 3 && (Tcpmodbusserver.recframe.data[1] + Tcpmodbusserver.recframe.data[3] <= 1))
                        || (Tcpmodbusserver.recframe.data[0] == 4 && Tcpmodbusserver.recframe.data[1] == 0 && Tcpmodbusserver.recframe.data[3] <= 2)
                        || (Tcpmodbusserver.recframe.data[0] == 5 && (Tcpmodbusserver.recframe.data[1] + Tcpmodbusserver.recframe.data[3] <= 217)))
                    {
                        Tcpmodbusserver.sendframe.FunctionCode = Tcpmodbusserver.recframe.FunctionCode;
                        switch (Tcpmodbusserver.recframe.data[0])
                        {
                            //////////////////////////////////////////
                            // dali command                         //
                            //////////////////////////////////////////
                            case 4:
                                // Page 4 sends up to two DALI words, taken big-endian from the
                                // register values, on output 1 and waits for answers. data[7..8]
                                // is read even when only one register was sent.
                                data0[1] = Tcpmodbusserver.recframe.data[5];
                                data0[0] = Tcpmodbusserver.recframe.data[6];
                                daliout[0] = BitConverter.ToUInt16(data0, 0);
                                data0[1] = Tcpmodbusserver.recframe.data[7];
                                data0[0] = Tcpmodbusserver.recframe.data[8];
                                daliout[1] = BitConverter.ToUInt16(data0, 0);
                                l = Dali.daliout1sendframe_withanswer(daliout, Tcpmodbusserver.recframe.data[3]);
                                daliinack[0] = 0;
                                // When the send fails, the output flag is reset and the stored
                                // answers are cleared. Exception 4 is returned, and the later
                                // success check is skipped because the function code now differs.
                                if (l == 0)
                                {
                                    Dali.daliout1_reinitflagpxa(); Thread.Sleep(5);
                                    data_0x400 = 0; data_0x401 = 0;
                                    Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                                    Tcpmodbusserver.sendframe.data[0] = 4; Tcpmodbusserver.sendframe.length = 3;
                                    break;
                                }
                                k = 0;
                                // Polls up to 30 times for as many answers as registers written,
                                // with the same failure path when the count never matches.
                                do
                                {
                                    l = Dali.daliout1recframe(ref daliinack);
                                    if (l != 1)
                                    {
                                        Thread.Sleep(5);
                                    }
                                    k++;
                                } while (l != Tcpmodbusserver.recframe.data[3] && k < 30);
                                if (l != Tcpmodbusserver.recframe.data[3])
                                {
                                    Dali.daliout1_reinitflagpxa(); Thread.Sleep(5);
                                    data_0x400 = 0; data_0x401 = 0;
                                    Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                                    Tcpmodbusserver.sendframe.data[0] = 4; Tcpmodbusserver.sendframe.length = 3;
                                    break;
                                }
                                // An answer counts only when its high byte is 0xFF. The mask keeps
                                // nine bits, so, for example, 0xFF37 is stored as 0x137; anything
                                // else stores 0.
                                if (daliinack[0] >= 0xff00)
                                {
                                    data_0x400 = (ushort)(daliinack[0] & 511);
                                }
                                else
                                {
                                    data_0x400 = 0;
                                }
                                if (daliinack[1] >= 0xff00)
                                {
                                    data_0x401 = (ushort)(daliinack[1] & 511);
                                }
                                else
                                {
                                    data_0x401 = 0;
                                }
                                break;
                            /////////////////////
                            // dmxsend command //
                            /////////////////////
                            case 5:
                                // Page 5 sets DMX default values from the low byte of each
                                // register. At offset 0 the first register is skipped and the rest
                                // start at channel 0, so a single register at offset 0 sends
                                // nothing.
                                if (Tcpmodbusserver.recframe.data[1] == 0)
                                {
                                    if (Tcpmodbusserver.recframe.data[3] > 1)
                                    {
                                        for (i = 0; i < Tcpmodbusserver.recframe.data[3] - 1; i++)
                                        {
                                            data[i] = Tcpmodbusserver.recframe.data[8 + (2 * i)];
                                        }
                                        Dmx.dmxsend_defaultvalues(0, data, (byte)(Tcpmodbusserver.recframe.data[3] - 1));
                                    }
                                }
                                else
                                {
                                    // At a nonzero offset, every register is used, starting at
                                    // channel offset minus 1. For example, 0x0503 with 4 registers
                                    // sets channels 2 to 5 from data[6], [8], [10] and [12].
                                    for (i = 0; i < Tcpmodbusserver.recframe.data[3]; i++)
                                    {
                                        data[i] = Tcpmodbusserver.recframe.data[6 + (2 * i)];
                                    }
                                    Dmx.dmxsend_defaultvalues((byte)(Tcpmodbusserver.recframe.data[1] - 1), data, Tcpmodbusserver.recframe.data[3]);
                                }
                                break;
                            //////////////////////
                            // tcp modbus write //
                            //////////////////////
                            default:
                                // Pages 1, 2 and 3 write register by register. The first failure
                                // switches the reply to exception 4 and stops the loop, but
                                // registers already written stay changed.
                                for (i = 0; i < Tcpmodbusserver.recframe.data[3]; i++)
                                {
                                    data0[1] = Tcpmodbusserver.recframe.data[5 + (i << 1)];
                                    data0[0] = Tcpmodbusserver.recframe.data[6 + (i << 1)];
                                    data1 = BitConverter.ToUInt16(data0, 0);
                                    if (tcpmodbus_writeholdregister((ushort)(index + i), data1) != 0)
                                    {
                                        Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                                        Tcpmodbusserver.sendframe.data[0] = 4; Tcpmodbusserver.sendframe.length = 3;
                                        break;
                                    }
                                }
                                break;
                        }
                        // Success is detected by the function code still matching, since every
                        // failure path above adds 0x80 to it.
                        if (Tcpmodbusserver.sendframe.FunctionCode == Tcpmodbusserver.recframe.FunctionCode) //////////////////////
                        {
                            //////////////////////////////////////////
                            // la modification de l'heure doit etre //
                            // effectuee de façon atomique          //
                            // en effacement du compte s sur le 1er reg // 
                            // et d'écriture de l'heure sur le 2d reg   //
                            //////////////////////////////////////////
                            if (Tcpmodbusserver.recframe.data[0] == 0x02)
                            {
                                // After a clock write on page 2, the seconds are cleared and the
                                // RTC is set again. Each field write has already applied its own
                                // change.
                                Station.datesys = Station.datesys.AddSeconds(-Station.datesys.Second);
                                RTC.SetTime(Station.datesys);
                            }
                            Tcpmodbusserver.sendframe.FunctionCode = Tcpmodbusserver.recframe.FunctionCode;
                            Tcpmodbusserver.sendframe.length = 6;
                            Buffer.BlockCopy(Tcpmodbusserver.recframe.data, 0, Tcpmodbusserver.sendframe.data, 0, 4);
                        }
                    }
                    else
                    {
                        // Addresses outside the page ranges checked above get exception 4.
                        Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                        Tcpmodbusserver.sendframe.data[0] = 0x04; Tcpmodbusserver.sendframe.length = 3;
                    }
                }
                break;
            default:
                // Unsupported function codes get exception 3.
                Tcpmodbusserver.sendframe.FunctionCode = (byte)(Tcpmodbusserver.recframe.FunctionCode + 0x80);
                Tcpmodbusserver.sendframe.data[0] = 0x03;
                Tcpmodbusserver.sendframe.length = 3;
                break;                
        }
        /////////////////////
        // send frame byte //
        /////////////////////
        Tcpmodbusserver.send();
        // Reached only after a reply has been sent. The -1 and -2 returns above send nothing.
        return 0;
    }

    /////////////////////////////
    // 0x04 function emulation //
    /////////////////////////////
    public static void tcpmodbus_readinputregister(ushort adr, ref ushort dataout)
    {
        // Serves one input register for function 0x04. The high byte selects the page and the low
        // byte the entry. Any address or condition not handled below leaves the 0xFF00 default.
        byte i;
        i = (byte)adr;
        dataout = 0xff00;
        switch (adr & 0xff00)
        {
            ////////////////////////////////
            // daliout 0x0100..0x0103     //
            ////////////////////////////////
            case 0x100:
                if (i < 128)
                {
                    // Page 1 maps offset i to project i >> 2 and channel i & 3; for example,
                    // 0x0109 is project 2, channel 1. The channel must be below the channel count
                    // of the project's type, and the value is the low byte of valinstaftermodify.
                    if ((i & 3) < Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[i >> 2]])
                    {
                        dataout = (ushort)(Monitor.MONIdata.projdata[i >> 2].valinstaftermodify[i & 3] & 0xff);
                    }
                }
                break;
            ////////////////////////////////
            // daliin cal  0x0200..0x0201 //
            ////////////////////////////////
            case 0x200:
                /////////////////
                // modlodali1  //
                /////////////////
                if (i < ControllerConfig.CPDALI_GR_NB)
                {
                    // The first group range serves DALI module 1 and returns valinstcal[i]. It
                    // needs the module present and projchaffect at least 4 for the group.
                    if (!Program.MODULO_DALI1 || Program.Config.data.CPdaligrtp.gr[i].projchaffect < 4)
                    {
                        break;
                    }
                    dataout = (ushort)(Monitor.MONIdata.valinstcal[i] & 0xff);
                    break;
                }
                /////////////////
                // modlodali2  //
                /////////////////
                if (i < 32)
                {
                    // Offsets below 32 serve DALI module 2, with group i - 16 and value
                    // valinstcal[i + 90], under the same presence and affectation checks.
                    if (!Program.MODULO_DALI2 || Program.Config.data.CPdaligrtp2.gr[i - 16].projchaffect < 4)
                    {
                        break;
                    }
                    dataout = (ushort)(Monitor.MONIdata.valinstcal[i + 90] & 0xff);
                    break;
                }
                /////////////////
                // modlodmx(1) //
                /////////////////
                if (i < 122)
                {
                    // Offsets below 122 serve DMX groups, with group i - 32 and value valinstcal[i
                    // - 16].
                    if (!Program.MODULO_DMX || Program.Config.data.CPdmxgrtp.gr[i - 16 - 16].projchaffect < 4)
                        break;
                    dataout = (ushort)(Monitor.MONIdata.valinstcal[i - 16] & 0xff);
                    break;
                }
                break;

            /////////////////////////////
            // ready      0x0400..0x0401//
            /////////////////////////////
            case 0x400:
                // Page 4 returns no data for any offset, so the result stays 0xFF00.
                if (i >= 0x6A)
                {
                    break;
                }
                break;

            /////////////////////////////
            // 0x0500..0x0501 captv    //
            /////////////////////////////
            case 0x500:
                // Page 5 returns captvalue[i] only when the enable mask entry for i & 7 is set.
                // Offsets 1 and 9 therefore share the same enable bit.
                if (i < Monitor.MONIdata.captvalue.Length && (Monitor.MONIdata.capdalivalenable & ControllerConfig.CP_mask8bitsOn[i & 7]) != 0)
                {
                    dataout = (ushort)(Monitor.MONIdata.captvalue[i] & 0xff);
                    break;
                }
                break;
            /////////////////////////////
            //  0x0600..0x06fb         //
            /////////////////////////////
            case 0x600:
                if (i < 128)
                {
                    // Page 6 offsets below 128 return the DALI module 1 ballast statuses. The
                    // offset equal to CPDALI_BAL_NB returns how many statuses are 0, and other
                    // offsets return 0.
                    if (i < ControllerConfig.CPDALI_BAL_NB)
                        dataout = Monitor.MONIdata.balstatus[i];
                    else
                    {
                        dataout = 0;
                        if (i == ControllerConfig.CPDALI_BAL_NB)
                        {
                            for (int k = 0; k < ControllerConfig.CPDALI_BAL_NB; k++)
                            {
                                if (Monitor.MONIdata.balstatus[k] == 0)
                                    dataout += 1;
                            }
                        }
                    }
                    break;
                }
                // Offsets from 128 up serve balstatus2 with the same layout, after subtracting
                // 128.
                i -= 128;
                if (i < ControllerConfig.CPDALI_BAL_NB)
                    dataout = Monitor.MONIdata.balstatus2[i];
                else
                {
                    dataout = 0;
                    if (i == ControllerConfig.CPDALI_BAL_NB)
                    {
                        for (int k = 0; k < ControllerConfig.CPDALI_BAL_NB; k++)
                        {
                            if (Monitor.MONIdata.balstatus2[k] == 0)
                                dataout += 1;
                        }
                    }
                }
                break;
        }

    }
    /////////////////////////////
    // 0x03 function emulation //
    /////////////////////////////
    public static void tcpmodbus_readholdregister(ushort adr, ref ushort outdata)
    {
        // Serves one holding register for function 0x03, mostly as the read side of
        // tcpmodbus_writeholdregister. Addresses not handled below get 0xFF00 from the final
        // assignment.
        byte adrwr;

        adrwr = (byte)adr;
        //////////////////////
        // readholdregister //
        //////////////////////
        switch (adr & 0xff00)
        {
            //////
            // rw
            //////
            case 0x0000:
                // Offsets 0 and 1 return without assigning, so the caller's value is left in
                // place.
                switch (adrwr)
                {
                    case 0:
                    case 1:
                        return;
                }
                break;
            ///////////////////
            // rd  only      //
            ///////////////////
            case 0x100:
                if (adrwr <= 0x0F)
                {
                    // Offsets 0..15 of page 1 read the same captvalue slots, 8 to 23, that writes
                    // to this page set.
                    outdata = Monitor.MONIdata.captvalue[8 + adrwr];
                    return;
                }
                break;
            ///////////////////
            // rw            //
            ///////////////////
            case 0x0200:
                switch (adrwr)
                {
                    case 0x00:
                        // The year is reported as two digits, so 2024 reads as 24, matching the
                        // 0..99 range accepted on write.
                        outdata = (ushort)((Station.datesys.Year - 2000) & 0xff);
                        return;
                    case 0x01:
                        outdata = (ushort)(Station.datesys.Month & 0xff);
                        return;
                    case 0x02:
                        outdata = (ushort)(Station.datesys.Day & 0xff);
                        return;
                    case 0x03:
                        outdata = (ushort)(Station.datesys.Hour & 0xff);
                        return;
                    case 0x04:
                        outdata = (ushort)(Station.datesys.Minute & 0xff);
                        return;
                    case 0x05:
                        // The day of week is remapped to Monday = 0 up to Sunday = 6, because .NET
                        // numbers Sunday as 0 and Monday as 1.
                        if (Station.datesys.DayOfWeek != DayOfWeek.Sunday)
                        {
                            outdata = (ushort)(Station.datesys.DayOfWeek - 1);
                        }
                        else
                        {
                            outdata = 6;
                        }
                        return;
                    case 0x06:
                        outdata = 0;
                        return;
                    default:
                        outdata = 0xff00;
                        break;
                }
                break;
            /////////////////////////
            // rw runmodemanagement//
            /////////////////////////
            case 0x300:
                if (adrwr == 0)
                {
                    // The run mode is encoded with the type in the high byte and the run number in
                    // the low byte, the same encoding the write side decodes. An unaffected run
                    // reads 0, and an unmatched type falls through to 0xFF00.
                    switch (Program.Config.eeprom.ihmrun.type)
                    {
                        //////////////////////////////////////////////
                        // 0x0201 to 0x0209 : run 1 to 10           ///
                        // 0x0300 to 0x0308 : nocturne 1 to 10      // 
                        // 0x0401 to 0x0409 : wait 1 to 10          // 
                        // 0x0  : hand or auto   0x01  hand 1 to 10//
                        //////////////////////////////////////////////
                        case ControllerConfig.CPRUN_UNAFF:
                            outdata = 0;
                            return;
                        /////////////////////////////////////////////
                        // 0x0100 : hand or auto error             //
                        /////////////////////////////////////////////
                        case ControllerConfig.CPRUN_CALYEAR:
                            outdata = 0x0100;
                            return;
                        case ControllerConfig.CPRUN_CALMONTH:
                            outdata = (ushort)(0x0200 + Program.Config.eeprom.ihmrun.nb);
                            return;
                        case ControllerConfig.CPRUN_CALWEEK:
                            outdata = (ushort)(0x0300 + Program.Config.eeprom.ihmrun.nb);
                            return;
                        case ControllerConfig.CPRUN_CALDAY:
                            outdata = (ushort)(0x0400 + Program.Config.eeprom.ihmrun.nb);
                            return;
                        case ControllerConfig.CPRUN_AMB:
                            outdata = (ushort)(0x0500 + Program.Config.eeprom.ihmrun.nb);
                            return;
                        case ControllerConfig.CPRUN_AMBLIST:
                            outdata = (ushort)(0x0600 + Program.Config.eeprom.ihmrun.nb);
                            return;
                        case ControllerConfig.CPRUN_SCNDYN:
                            outdata = (ushort)(0x0700 + Program.Config.eeprom.ihmrun.nb);
                            return;
                        case ControllerConfig.CPRUN_COND:
                            outdata = (ushort)(0x0800 + Program.Config.eeprom.ihmrun.nb);
                            return;
                        case ControllerConfig.CPRUN_CONDLIST:
                            outdata = (ushort)(0x0900 + Program.Config.eeprom.ihmrun.nb);
                            return;
                        case ControllerConfig.CPRUN_AMBCW:
                            outdata = (ushort)(0x0A00 + Program.Config.eeprom.ihmrun.nb);
                            return;
                    }
                }
                break;

            ///////////
            // uploadv for debug
            case 0x400:
                // Page 4 returns the last DALI answers and two further stored values. Other page-4
                // addresses give 0xFF00.
                switch (adr)
                {
                    case 0x0400:
                        outdata = data_0x400;
                        return;
                    case 0x0401:
                        outdata = data_0x401;
                        return;
                    case 0x0480:
                        outdata = data_0x480;
                        return;
                    case 0x0481:
                        outdata = data_0x481;
                        return;
                }
                break;
            /////////////////////////
            // unmodifiable value  //
            /////////////////////////
            default:
                outdata = 0xff00;
                break;
        }
        // Every case that breaks instead of returning ends here, which overrides the default
        // case's identical assignment.
        outdata = 0xff00;
    }
    /////////////////////////
    // function 0x06 write //
    /////////////////////////
    public static byte tcpmodbus_writeholdregister(ushort adr, ushort data)
    {
        // Applies one holding-register write for functions 0x06 and 0x10. It returns 0 when the
        // write is accepted, 1 for an address with no writable register, and 2 when the value is
        // out of range or the action fails. Function 0x06 maps these to a normal echo, exception 3
        // and exception 4.
        DateTime dt;
        byte i;
        ControllerConfig.CPRUN run;
        byte adrwr;
        int k;
        ushort[] daliout = new ushort[2];
        ushort[] daliinack = new ushort[2];

        adrwr = (byte)(adr & 0xff);
        switch (adr & 0xff00)
        {

            /////////////////////////////////
            // 0x0000..0x0001 r/w   //
            /////////////////////////////////
            case 0x0000:
                // Offsets 0 and 1 accept any value without effect; every other offset of page 0
                // returns 1.
                switch (adrwr)
                {
                    /////////////////////////////////////////////////////////////
                    // chgt valeur heure                                       //
                    /////////////////////////////////////////////////////////////
                    case 0:
                        return 0;
                    /////////////////////////////////////////////////////////////
                    // chgt valeur day commutation :                           //
                    /////////////////////////////////////////////////////////////
                    case 1:
                        return 0;

                    default:
                        return 1;
                }
            /////////////////////////////////
            // 0x0100..0x010f r----   //
            /////////////////////////////////
            case 0x100:
                ////////////
                // error  //
                ////////////
                if (adrwr <= 15)
                {
                    // Page 1 stores only the low byte into captvalue[8 + offset], the slot the
                    // read side returns.
                    Monitor.MONIdata.captvalue[8 + adrwr] = (byte)(data & 0xff);
                    return 0;
                }
                else
                    return 1;
            /////////////////////////////////
            // 0x0200..0x0206 r/w   //
            /////////////////////////////////
            case 0x200:
                switch (adrwr)
                {
                    /////////////////////////////////////////////////////////////
                    // chgt valeur simple annee = 00 a 99                     //
                    /////////////////////////////////////////////////////////////
                    case 0:
                        // The year is set as 2000 plus the two-digit value by adding the
                        // difference; writing 25 during 2024 adds one year. .NET's AddYears moves
                        // 29 February to the 28th in a non-leap year. Each date field write also
                        // updates the RTC, the eeprom season data and the sun times.
                        if ((data & 0xff) < 100)
                        {
                            dt = Station.datesys.AddYears(2000 + (data & 0xff) - Station.datesys.Year);
                            Station.datesys = dt;
                            RTC.SetTime(Station.datesys);
                            Program.Config.eeprom.date_chgthivetemaj(ref Program.Config);
                            astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
                            return 0;
                        }
                        else
                        {
                            return 2;
                        }
                    /////////////////////////////////////////////////////////////
                    // chgt valeur simple  mois = 1 a 12                      //
                    /////////////////////////////////////////////////////////////
                    case 1:
                        // The month is changed with AddMonths, which clamps the day to the new
                        // month's length. For example, 31 January set to month 2 becomes the last
                        // day of February.
                        if ((data & 0xff) != 0 && (data & 0xff) <= 12)
                        {
                            dt = Station.datesys.AddMonths((data & 0xff) - Station.datesys.Month);
                            Station.datesys = dt;
                            RTC.SetTime(Station.datesys);
                            Program.Config.eeprom.date_chgthivetemaj(ref Program.Config);
                            astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
                            return 0;

                        }
                        else
                        {
                            return 2;
                        }
                    /////////////////////////////////////////////////////////////
                    // chgt valeur simple  jour = 1 a fin du mois courant     //
                    /////////////////////////////////////////////////////////////
                    case 2:
                        // The day must fit the current month; for example, 31 is rejected while
                        // the month is April.
                        if ((data & 0xff) != 0 && (data & 0xff) <= DateTime.DaysInMonth(Station.datesys.Year, Station.datesys.Month))
                        {
                            dt = Station.datesys.AddDays((data & 0xff) - Station.datesys.Day);
                            Station.datesys = dt;
                            RTC.SetTime(Station.datesys);
                            Program.Config.eeprom.date_chgthivetemaj(ref Program.Config);
                            astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
                            return 0;
                        }
                        else
                        {
                            return 2;
                        }
                    /////////////////////////////////////////////////////////////
                    // chgt valeur simple  hour = 0 a 23                      //
                    /////////////////////////////////////////////////////////////
                    case 3:
                        // The hour and minute are shifted by their difference from the current
                        // value, leaving the other fields unchanged.
                        if ((data & 0xff) < 24)
                        {
                            dt = Station.datesys.AddHours((data & 0xff) - Station.datesys.Hour);
                            Station.datesys = dt;
                            RTC.SetTime(Station.datesys);
                            Program.Config.eeprom.date_chgthivetemaj(ref Program.Config);
                            astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
                            return 0;
                        }
                        else
                        {
                            return 2;
                        }
                    /////////////////////////////////////////////////////////////
                    // chgt valeur simple  minutes = 0 a 59                   //
                    /////////////////////////////////////////////////////////////
                    case 4:
                        if ((data & 0xff) < 60)
                        {
                            dt = Station.datesys.AddMinutes((data & 0xff) - Station.datesys.Minute);
                            Station.datesys = dt;
                            RTC.SetTime(Station.datesys);
                            Program.Config.eeprom.date_chgthivetemaj(ref Program.Config);
                            astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
                            return 0;
                        }
                        else
                        {
                            return 2;
                        }
                    /////////////////////////////////////////////////////////////
                    // chgt day ie = 0 lundi, 1 mardi, 2 mercredi..6 dimanche //
                    /////////////////////////////////////////////////////////////
                    case 5:
                        // Offsets 5 and 6 accept any value with no effect, so writes to them
                        // through function 0x10 do not fail.
                        return 0;
                    /////////////////////////////////////////////////////////////
                    // chgt hour riving valeur sur front  montant             //
                    /////////////////////////////////////////////////////////////
                    case 6:
                        return 0;

                    default:
                        return 1;

                }

            /////////////////////////////////
            // 0x0300...0x0301   r/w    //
            /////////////////////////////////
            case 0x300:
                if (adrwr == 0)
                {
                    // The high byte of the value selects the run type and the low byte the run
                    // number; for example, 0x0503 selects CPRUN_AMB with number 3. 0x0000 and any
                    // unknown high byte both give an unaffected run with number 0.
                    run.nb = (byte)(data & 0xff);
                    switch (data & 0xff00)
                    {
                        /////////////////////////////////
                        // hand run 0x0... 0x0E
                        /////////////////////////////////
                        case 0x0200: run.type = ControllerConfig.CPRUN_CALMONTH; break;
                        case 0x0300: run.type = ControllerConfig.CPRUN_CALWEEK; break;
                        case 0x0400: run.type = ControllerConfig.CPRUN_CALDAY; break;
                        case 0x0500: run.type = ControllerConfig.CPRUN_AMB; break;
                        case 0x0600: run.type = ControllerConfig.CPRUN_AMBLIST; break;
                        case 0x0700: run.type = ControllerConfig.CPRUN_SCNDYN; break;
                        case 0x0800: run.type = ControllerConfig.CPRUN_COND; break;
                        case 0x0900: run.type = ControllerConfig.CPRUN_CONDLIST; break;
                        case 0x0A00: run.type = ControllerConfig.CPRUN_AMBCW; break;
                        /////////////////////////////
                        // 0x0000 : auto   or hand //
                        ////////////////////////////
                        case 0x0: run.type = ControllerConfig.CPRUN_UNAFF; run.nb = 0; break;
                        /////////////////////////////
                        // 0x0100 : auto   or hand error //
                        ////////////////////////////
                        case 0x100: run.type = ControllerConfig.CPRUN_CALYEAR; break;
                        /////////////////////////////
                        // 0xE     : wrong       //
                        ////////////////////////////
                        default: run.type = ControllerConfig.CPRUN_UNAFF; run.nb = 0; break;
                    }


                    // A run that moni_runcmdenable rejects returns 2, with nothing stored.
                    // Otherwise the run is saved in the eeprom image, started, and the day counter
                    // reset. The minute handler then runs and the eeprom is written to its file,
                    // in that order.
                    if (Monitor.moni_runcmdenable(ref run) == 0)
                        return 2;
                    Program.Config.eeprom.ihmrun = run;
                    Monitor.moni_runcmd(ref run, ref Monitor.MONIdata.dayrunning.def[0], false);
                    Monitor.MONIdata.daynbrunning = 0;
                    Monitor.moni_calminhandle(ref Program.Config.eeprom.ihmrun);
                    Program.Config.eeprom.writetofile();
                    return 0;
                }
                else
                {
                    return 1;
                }
            case 0x400:
                switch (adr)
                {
                    // Writing 0x0400 sends the value as one DALI frame on output 1 and stores the
                    // answer for reads at 0x0400. It polls up to 30 times at 5 ms, and on failure
                    // resets the output flag, clears the stored value and returns 2.
                    case 0x0400:
                        data_0x400 = data;
                        daliout[0] = data;
                        k = Dali.daliout1sendframe_withanswer(daliout, 1);
                        daliinack[0] = 0;
                        if (k == 0)
                        {
                            Dali.daliout1_reinitflagpxa(); Thread.Sleep(5);
                            data_0x400 = 0;
                            return 2;
                        }
                        i = 0;
                        do
                        {
                            k = Dali.daliout1recframe(ref daliinack);
                            if (k != 1)
                            {
                                Thread.Sleep(5);
                            }
                            i++;
                        } while (k != 1 && i < 30);
                        if (k != 1)
                        {
                            Dali.daliout1_reinitflagpxa(); Thread.Sleep(5);
                            data_0x400 = 0;
                            return 2;
                        }
                        // The answer is stored only when its high byte is 0xFF, masked to nine
                        // bits; otherwise 0 is stored, and the write still succeeds.
                        if (daliinack[0] >= 0xff00)
                        {
                            data_0x400 = (ushort)(daliinack[0] & 511);
                        }
                        else
                        {
                            data_0x400 = 0;
                        }
                        return 0;
                }
                // Other page-4 addresses, and all pages not handled above, are not writable and
                // return 1.
                return 1;
            default:
                return 1;
        }
    }
}
