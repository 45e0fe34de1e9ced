/*
 * Defines the per-page record and the reassembly buffer the webserver uses. A WebserverItem pairs
 * an id string with a reusable StringBuilder and three callbacks typed by the delegates at the end
 * of the file. WebserverTruncdata rebuilds a payload sent as numbered blocks: init, or a fill with
 * a new id, reserves it; fill copies each block into one shared byte array; check returns the
 * decoded UTF-8 text once the blocks are present and frees the buffer.
 */
using FenvoVik;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace SelroVik
{
    public partial class Webserverpgm
    {
        public class WebserverItem
        {
            public string IdString;
            public StringBuilder strbuilder = new StringBuilder();
            public OnBaliseFoundFn_delegate OnBaliseFoundFirstFn;
            public OnBaliseFoundFn_delegate OnBaliseFoundFn;
            public OnPostRequestFn_delegate OnPostRequestFn;
            public WebserverItem(string IDstring, OnBaliseFoundFn_delegate OnBaliseFoundFirstDelegate, OnBaliseFoundFn_delegate OnBaliseFoundDelegate, OnPostRequestFn_delegate OnPostRequestDelegate)
            {
                IdString = IDstring;
                this.OnBaliseFoundFirstFn = OnBaliseFoundFirstDelegate;
                this.OnBaliseFoundFn = OnBaliseFoundDelegate;
                this.OnPostRequestFn = OnPostRequestDelegate;
            }

            public void strbuilderinit()
            {
                try
                {
                    // Removes the whole current contents so the same builder can be reused; any
                    // exception is only printed to the console.
                    this.strbuilder.Remove(0, strbuilder.ToString().Length);
                }
                catch (Exception e)
                {
                    Console.Write(e.ToString());
                }
            }
        }

        public class WebserverTruncdata
        {
            const uint SIZE = 500;
            const uint BUFFERNB = 200;
            /// <summary>
            /// While this is false, init refuses to start another transfer, but a fill with a
            /// different id still takes the buffer over.
            /// </summary>
            bool free = true;
            int[] BlockIds = new int[BUFFERNB];
            int[] BlockLengths = new int[BUFFERNB];
            byte[] data = new byte[SIZE * BUFFERNB];
            public int idref;
            int packetsnb;
            public bool init(int iddata, uint nb)
            {
                if (!free)
                {
                    return false;
                }
                free = false;
                idref = iddata;
                packetsnb = (int)nb;
                for (int i = 0; i < BUFFERNB; i++)
                {
                    BlockIds[i] = 0;
                    BlockLengths[i] = 0;
                }
                return true;
            }
            public bool fill(int iddata, int blocix, int blocsnb, int offset, byte[] databuf, int length)
            {
                if (iddata == 0)
                {
                    return false;
                }
                if (databuf == null || blocsnb < 0 || blocsnb > BUFFERNB || blocix < 0 || blocix >= BUFFERNB)
                {
                    return false;
                }
                // The end bound is written as a subtraction so offset plus length cannot overflow;
                // data holds 100000 bytes, so 500 bytes at offset 99600 is rejected while offset
                // 99500 fits.
                if (offset < 0 || length < 0 || length > databuf.Length || offset > this.data.Length - length)
                {
                    return false;
                }
                // A new id adopts the new block count without clearing BlockIds or BlockLengths,
                // so slots left from an earlier transfer keep their old values until overwritten.
                if (idref != iddata)
                {
                    idref = iddata;
                    packetsnb = blocsnb;
                    free = false;
                }
                if ((blocsnb) != packetsnb)
                {
                    return false;
                }
                BlockIds[blocix] = iddata;
                Buffer.BlockCopy(databuf, 0, this.data, offset, length);
                BlockLengths[blocix] = length;

                return true;
            }
            public string check()
            {
                int i;
                // If any of the first packetsnb slots of truncdata is not tagged with its idref,
                // null is returned and the buffer stays reserved.
                for (i = 0; i < truncdata.packetsnb; i++)
                {
                    if (truncdata.BlockIds[i] != truncdata.idref)
                    {
                        return null;
                    }
                }
                int length = 0;
                // Decoding starts at byte 0 and spans the summed lengths, so blocks must lie back
                // to back from offset 0; blocks of 500, 500 and 120 bytes yield 1120 decoded
                // bytes.
                for (i = 0; i < truncdata.packetsnb; i++)
                {
                    length += BlockLengths[i];
                }
                free = true;
                return Encoding.UTF8.GetString(data, 0, length);
            }
        }

        public delegate bool OnBaliseFoundFn_delegate(WebserverItem webserveritem, OnBaliseFoundEventArgs e);
        public delegate bool OnPostRequestFn_delegate(WebserverItem webserveritem, string param1, string param2);
    }
}
