/*
 * Serves the web page fields for DALI gear on two buses (prefix DALI1 or DALI2) and sends the
 * matching DALI frames when a form is posted. Balise handlers fill e.BaliseText with an HTML
 * fragment, and post handlers build frames in the shared dalidatasend buffer, send them, or read
 * replies into dalidatarec and the per-address static arrays. Each handler returns false when the
 * id is not its own and true once it has claimed the id, even if it then does nothing. Address
 * changes come in over several posts: the initial address, action and new address are kept in
 * statics, and SUBMIT then acts on them. A chunked post is rebuilt through truncdata and then
 * either written as a file under www or dispatched again, pair by pair, to the htxItems handlers.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using FenvoVik;
using System.Threading;


namespace SelroVik
{
    public partial class Webserverpgm
    {
        /// <summary>
        /// Returns false for a foreign id; otherwise true, filling e.BaliseText only when Userlevel
        /// is at least 2 and the address parses and is in range.
        /// </summary>
        public static bool Webserver_Dali_SetNOKvalue_OnBaliseFound(WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
            ushort adr;
            byte daliord = 0;
            if (e.BaliseId.StartsWith("DALI1_SETNOKVALUE_ADR")) { daliord = 1; }
            if (e.BaliseId.StartsWith("DALI2_SETNOKVALUE_ADR")) { daliord = 2; }
            if (daliord == 0) { return false; }

            // Below level 2 the balise is claimed but its text is left unchanged.
            if (Userlevel < 2) { return true; }
            webserveritem.strbuilderinit();

            try
            {
                // The address is the two characters found at IdString's length within the id. A
                // short id makes Substring throw, and a non-digit makes Parse throw; both are
                // caught below.
                adr = ushort.Parse(e.BaliseId.Substring(webserveritem.IdString.Length, 2));
            }
            catch
            {
                return true;
            }
            // Valid addresses run from 0 to CPDALI_BAL_NB - 1.
            if (adr >= ControllerConfig.CPDALI_BAL_NB) { return true; }
            if (daliord==2)
            {
                // A stored word counts only when its high byte is 0xFF and it is not 0xFFFF; its
                // low byte is then the level. For example 0xFF80 gives 128, while 0x0050 or 0xFFFF
                // gives 0xFF, which means no value.
                if ((Dali2_NOKvalueadr[adr] < 0xFF00) || (Dali2_NOKvalueadr[adr] == 0xFFFF))
                {
                    Dali2_setNOKvalueadr[adr] = 0xFF;
                }
                else
                {
                    Dali2_setNOKvalueadr[adr] = (byte)(Dali2_NOKvalueadr[adr] & 0xFF); 
                }
            }
            else
            {
                if ((Dali1_NOKvalueadr[adr] < 0xFF00) || (Dali1_NOKvalueadr[adr] == 0xFFFF))
                {
                    Dali1_setNOKvalueadr[adr] = 0xFF;
                }
                else
                {
                    Dali1_setNOKvalueadr[adr] = (byte)(Dali1_NOKvalueadr[adr] & 0xFF);
                }
            }

            webserveritem.strbuilder.Append("<input type=\"text\" name=\"");
            webserveritem.strbuilder.Append(e.BaliseId);
            // The pattern requires exactly three digits, which is why the value below is
            // zero-padded.
            webserveritem.strbuilder.Append("\" style=\"display:block;\" size=\"3\" maxlength=\"3\" pattern=\"[0-9]{3}\" title=\"000 (OFF) à 254(max); vide = pas de valeur\" value=\"");
            if (daliord==2)
            {
                // 0xFF leaves the value attribute empty, so the field shows blank.
                if (Dali2_setNOKvalueadr[adr] != 0xFF)
                {
                    // A level of 5 is rendered as "005".
                    webserveritem.strbuilder.Append(Dali2_setNOKvalueadr[adr].ToString("000"));
                }
            }
            else
            {
                if (Dali1_setNOKvalueadr[adr] != 0xFF)
                {
                    webserveritem.strbuilder.Append(Dali1_setNOKvalueadr[adr].ToString("000"));
                }
            }

            webserveritem.strbuilder.Append("\">");

            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }

        /// <summary>
        /// Parses the address from param1 and the level from param2, then sends five frames to that
        /// address on the selected bus.
        /// </summary>
        public static bool Webserver_Dali_SetNOKvalue_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            ushort adr;
            byte value;
            byte[] u8 = new byte[2];
            byte daliord = 0;
            if (param1.StartsWith("DALI1_SETNOKVALUE_ADR")) { daliord = 1; }
            if (param1.StartsWith("DALI2_SETNOKVALUE_ADR")) { daliord = 2; }
            if (daliord == 0) { return false; }

            try
            {
                adr = ushort.Parse(param1.Substring(webserveritem.IdString.Length, 2));
                // byte.Parse accepts 0 to 255 only; an empty or out-of-range value throws, and
                // nothing is sent.
                value = byte.Parse(param2);
            }
            catch
            {
                return true;
            }
            if (adr < ControllerConfig.CPDALI_BAL_NB)
            {
                // Restarts the shared timer, with TIMERTEMPO_MS as both due time and period,
                // before bus traffic.
                timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
                // As the keypad's failure level page: DTR = value, then store DTR as failure
                // level and as power-on level, each twice, to the gear (2n+1).
                u8[1] = 0xA3;
                // On a little-endian platform u8[1] becomes the high byte, so a level of 100 gives
                // the word 0xA364.
                u8[0] = value;
                dalidatasend[0] = BitConverter.ToUInt16(u8, 0);
                // Gear 2n+1 in command form, for example address 5 gives 11 (0x0B).
                u8[1] = (byte)((adr + adr) + 1);
                u8[0] = Plant.Dali.DALI_STORE_DTRASFAILURELEVEL;
                dalidatasend[1] = BitConverter.ToUInt16(u8, 0);
                // Frames 1 and 2, and frames 3 and 4, are identical, which is why five frames are
                // sent in all.
                dalidatasend[2] = dalidatasend[1];
                u8[0] = Plant.Dali.DALI_STORE_DTRASPOWERONLEVEL;
                dalidatasend[3] = BitConverter.ToUInt16(u8, 0);
                dalidatasend[4] = dalidatasend[3];
                if (daliord == 1) { Plant.Dali.daliout1sendframe_noanswer(dalidatasend, 5); }
                else { Plant.Dali.daliout2sendframe_noanswer(dalidatasend, 5); }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Shows the physical minimum level: black "---" for 0xFFFF, black low byte for any other
        /// word at or above 0xFF00, and a blue "not available" text for anything lower. No user
        /// level check is made here.
        /// </summary>
        public static bool Webserver_Dali_PhysMinvalue_OnBaliseFound(WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
            ushort adr;
            ushort value;
            byte daliord = 0;
            if (e.BaliseId.StartsWith("DALI1_PHYSMINVALUE_ADR")) { daliord = 1; }
            if (e.BaliseId.StartsWith("DALI2_PHYSMINVALUE_ADR")) { daliord = 2; }
            if (daliord == 0) { return false; }


            try
            {
                adr = ushort.Parse(e.BaliseId.Substring(webserveritem.IdString.Length, 2));
            }
            catch
            {
                return true;
            }
            if (adr >= ControllerConfig.CPDALI_BAL_NB) { return true; }
            // The builder is reset only after the address has been checked.
            webserveritem.strbuilderinit();

            if (daliord == 2)
            {
                value = Dali2_PhysMinvalueadr[adr];
            }
            else
            {
                value = Dali1_PhysMinvalueadr[adr];
            }
                
            if (value >= 0xFF00)
            {
                webserveritem.strbuilder.Append("<span style=\"color:#000000;\">");
                if (value == 0xFFFF)
                {
                    webserveritem.strbuilder.Append("---");
                }
                else
                {
                    // 0xFF01 is shown as "001".
                    webserveritem.strbuilder.Append((value & 0xFF).ToString("000"));
                }
                webserveritem.strbuilder.Append("</span>");
                e.BaliseText = webserveritem.strbuilder.ToString();
            }
            else
            {
                e.BaliseText = "<span style=\"color:#0000FF;\">Info non disponible</span>";
            }
            return true;
        }

        /// <summary>
        /// A suffix of "XX" queries every address in blocks of eight; otherwise one parsed address
        /// is queried. The replies are stored as they come back, for the balise handler to decode.
        /// </summary>
        public static bool Webserver_Dali_PhysMinvalue_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            ushort adr;
            byte[] u8 = new byte[2];
            byte daliord = 0;
            if (param1.StartsWith("DALI1_PHYSMINVALUE_ADR")) { daliord = 1; }
            if (param1.StartsWith("DALI2_PHYSMINVALUE_ADR")) { daliord = 2; }
            if (daliord == 0) { return false; }

            timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
            if (param1.Substring(webserveritem.IdString.Length).Equals("XX"))
            {
                timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
                // Each pass sends eight queries for addresses blocadr to blocadr+7 in one
                // readDALI_data call. For example blocadr 8 with j 3 queries address 11 as byte
                // 23.
                for (byte blocadr =0; blocadr <ControllerConfig.CPDALI_BAL_NB; blocadr+=8)
                {
                    byte j = 0;
                    while (j < 8)
                    {
                        u8[1] = (byte)(((blocadr + j) * 2) + 1);
                        u8[0] = Plant.Dali.DALI_QUERY_PHSICALMINLEVEL;
                        dalidatasend[j] = BitConverter.ToUInt16(u8, 0);
                        j += 1;
                    }
                    // dalidatarec is shared, so its first eight entries are copied out before the
                    // next block overwrites them.
                    Daliweb.readDALI_data(daliord, dalidatasend, ref dalidatarec, 8);
                    if (daliord == 2)
                    {
                        j = 0;
                        while (j < 8)
                        {
                            Dali2_PhysMinvalueadr[blocadr + j] = dalidatarec[j];
                            j += 1;
                        }
                    }
                    else
                    {
                        j = 0;
                        while (j < 8)
                        {
                            Dali1_PhysMinvalueadr[blocadr + j] = dalidatarec[j];
                            j += 1;
                        }
                    }
                    
                }
                return true;
            }

            try
            {
                // Same address parsing as the other handlers; a failure claims the post without a
                // query.
                adr = ushort.Parse(param1.Substring(webserveritem.IdString.Length,2));
            }
            catch
            {
                return true;
            }
            if (adr < ControllerConfig.CPDALI_BAL_NB)
            {
                timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
                u8[1] = (byte)((adr + adr) + 1);
                u8[0] = Plant.Dali.DALI_QUERY_PHSICALMINLEVEL;
                dalidatasend[0] = BitConverter.ToUInt16(u8, 0);
                // One frame and one reply; the word is stored as returned.
                Daliweb.readDALI_data(daliord, dalidatasend, ref dalidatarec, 1);
                if (daliord == 2)
                {
                    Dali2_PhysMinvalueadr[adr] = dalidatarec[0];
                }
                else
                {
                    Dali1_PhysMinvalueadr[adr] = dalidatarec[0];
                }
            }
            return true;
        }

        /// <summary>
        /// Handles the address-change form. INITIALADR, RADIO and NEWADR posts only store values in
        /// statics shared by both buses, and SUBMIT later acts on whatever those statics then hold.
        /// </summary>
        public static bool Webserver_Dali_AdrChange_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            ushort[] usend=new ushort[4];
            byte[] uval= new byte[2];
            byte daliord = 0;
            if (param1.StartsWith("DALI1_ADRCHANGE_")) { daliord = 1; }
            if (param1.StartsWith("DALI2_ADRCHANGE_")) { daliord = 2; }
            if (daliord == 0) { return false; }

            if (param1.Substring(webserveritem.IdString.Length) == "INITIALADR")
            {
                try
                {
                    // An unparsable address is stored as 0xFF, marking it unset.
                    Dali_changeadr_initialadr = byte.Parse(param2);
                }
                catch
                {
                    Dali_changeadr_initialadr = 0xFF;
                }
                return true;
            }
            if (param1.Substring(webserveritem.IdString.Length) == "RADIO")
            {
                // The labels map to action 1 add, 2 delete, 3 change and 0 none. An unknown label
                // keeps the previous action.
                switch (param2)
                {
                    case "Ajout":
                        Dali_changeadr_action = 1;
                        break;
                    case "Supprime":
                        Dali_changeadr_action = 2;
                        return true;
                    case "Change":
                        Dali_changeadr_action = 3;
                        break;
                    case " --- ":
                        Dali_changeadr_action = 0;
                        break;
                }
                return true;
            }
             if (param1.Substring(webserveritem.IdString.Length) == "NEWADR")
            {
                try
                {
                    Dali_changeadr_newadr = byte.Parse(param2);
                }
                catch
                {
                    Dali_changeadr_newadr = 0xFF;
                }
                return true;
            }
            if (param1.Substring(webserveritem.IdString.Length) == "SUBMIT")
            {
                // Restarts the shared timer before any bus traffic.
                timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
                switch (Dali_changeadr_action)
                {
                    case 1:   //ADD
                        if (Dali_changeadr_initialadr >= ControllerConfig.CPDALI_BAL_NB) 
                        { 
                            return true;
                        }
                        // Adding is handed to Daliweb.dalinstalladd with the bus number.
                        if (daliord == 1){ Daliweb.dalinstalladd(1, Dali_changeadr_initialadr); }
                        else { Daliweb.dalinstalladd(2, Dali_changeadr_initialadr); }
                        return true;
                    case 2:   //DELETE
                        if (Dali_changeadr_initialadr >= ControllerConfig.CPDALI_BAL_NB)
                        {
                            return true;
                        }
                        // 41983 is 0xA3FF, which sets DTR to 0xFF. Storing that as the short
                        // address at gear 2n+1, sent twice, removes the address in DALI terms.
                        usend[0] = 41983;
                        uval[1] = (byte)((Dali_changeadr_initialadr + Dali_changeadr_initialadr) + 1);
                        uval[0] = Plant.Dali.DALI_STOREDTRASSHORTADDRESS;
                        usend[1] = BitConverter.ToUInt16(uval, 0);
                        usend[2] = usend[1];
                        if (daliord == 1) { Plant.Dali.daliout1sendframe_noanswer(usend, 3); }
                        else { Plant.Dali.daliout2sendframe_noanswer(usend, 3); }
                        // Blocks the request thread for 100 ms after sending.
                        Thread.Sleep(100);
                     
                        return true;
                    case 3:    //CHANGE
                        if ((Dali_changeadr_initialadr >= ControllerConfig.CPDALI_BAL_NB) || (Dali_changeadr_newadr >= ControllerConfig.CPDALI_BAL_NB))
                        {
                            return true;
                        }
                        // 41728 is 0xA300, so DTR gets the new address in 2m+1 form; for example
                        // new address 10 gives 0xA315. It is then stored as the short address of
                        // the old gear 2n+1.
                        usend[0] = (ushort)(41728 + ((Dali_changeadr_newadr + Dali_changeadr_newadr + 1) & 255));
                        uval[1] = (byte)((Dali_changeadr_initialadr + Dali_changeadr_initialadr) + 1);
                        uval[0] = Plant.Dali.DALI_STOREDTRASSHORTADDRESS;
                        usend[1] = BitConverter.ToUInt16(uval, 0);
                        usend[2] = usend[1];
                        if (daliord == 1) { Plant.Dali.daliout1sendframe_noanswer(usend, 3); }
                        else { Plant.Dali.daliout2sendframe_noanswer(usend, 3); }
                        Thread.Sleep(100);
                        return true;
                    default:
                        return true;
                }
            }
            if (param1.Substring(webserveritem.IdString.Length)== "CANCEL")
            {
                // Only the addresses are cleared; the chosen action keeps its value.
                Dali_changeadr_initialadr = 0xFF;
                Dali_changeadr_newadr = 0xFF;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds a chunked post. A field equal to IdString carries the header
        /// "id;ix;blocsnb;offset" kept in static trunc fields, and "MODULO_TRUNCDATA" fields carry
        /// chunk bytes. That branch is reached only when IdString is a prefix of
        /// "MODULO_TRUNCDATA".
        /// </summary>
        public static bool Webserver_Trunc_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            string p;
            if (!param1.StartsWith(webserveritem.IdString)) { return false; }

            if (param1.Equals(webserveritem.IdString))
            {
                string[] tabstr;
                p = param2;
                // With fewer than four fields the index throws and is caught; fields parsed before
                // the failure keep their new values.
                if (p == "") { return false; }
                tabstr=Regex.Split(p, ";");
                try
                {
                    truncid = int.Parse(tabstr[0]);
                    truncix = int.Parse(tabstr[1]);
                    truncblocsnb = int.Parse(tabstr[2]);
                    truncoffset = int.Parse(tabstr[3]);
                }
                catch
                {
                    return true;
                }
                return true;
            }

            if (param1.Equals("MODULO_TRUNCDATA"))
            {
                byte[] eu8 = System.Text.Encoding.ASCII.GetBytes(param2);
                // Non-ASCII characters become '?' in the round trip, so the text differs and the
                // chunk is rejected with false.
                if (System.Text.Encoding.ASCII.GetString(eu8) != param2)
                {
                    return false;
                }
                truncdata.fill(truncid, truncix, truncblocsnb, truncoffset, eu8, eu8.Length);
                p = truncdata.check();
                // A null result means there is nothing to process yet; a string is handled as the
                // full payload.
                if (p != null)
                {
                    string[] truncsplit;
                    string codedata;
                    string[] elementsplit;
                    // Escapes are undone in this order: "!:!" becomes "=", "::" becomes ":", "!#!"
                    // becomes "&", and "##" becomes "#"; for example "a!:!b" becomes "a=b".
                    p = Regex.Replace(p, "!:!", "=");
                    p = Regex.Replace(p, "::", ":");
                    p = Regex.Replace(p, "!#!", "&");
                    p = Regex.Replace(p, "##", "#");
                    // The payload form is
                    // "MODULO_LOADHTMLFILENAME=name&MODULO_LOADHTMLFILE=content", decoded first.
                    if (p.StartsWith("MODULO_LOADHTMLFILENAME"))
                    {
                        p = HtmlStringDecode(p);
                        truncsplit = Regex.Split(p, "&MODULO_LOADHTMLFILE=");
                        codedata = truncsplit[0].Substring("MODULO_LOADHTMLFILENAME=".Length,truncsplit[0].Length - "MODULO_LOADHTMLFILENAME=".Length);
                        // The name must stay inside the www folder, or the file is not written.
                        if (!IsWwwRelativeFileName(codedata))
                        {
                            return true;
                        }
                        // The file is overwritten in UTF-8. If the content contains the separator
                        // again, only the text up to that point is written.
                        using (StreamWriter swf = new StreamWriter("\\FlashDisk\\www\\" + codedata, false, System.Text.Encoding.UTF8, truncsplit[1].Length+10))
                        {
                            swf.Write(truncsplit[1]);
                        }
                        return true;
                    }
                    else
                    {
                        string hname;
                        string hvalue;
                        // Each "name=value" pair is offered to the htxItems post handlers in order
                        // until one returns true. A pair with no "=" passes a null value, and text
                        // after a second "=" is dropped.
                        elementsplit = Regex.Split(p, "&");
                        foreach (string s in elementsplit)
                        {
                            string[] hxsplit;
                            hxsplit = Regex.Split(s, "=");
                            hname = null;
                            hvalue = null;
                            if (hxsplit.Length >= 1)
                            {
                                hname = hxsplit[0];
                            }
                            if (hxsplit.Length >= 2)
                            {
                                hvalue = hxsplit[1];
                            }
                            foreach (WebserverItem webitem in htxItems)
                            {
                                if (webitem.OnPostRequestFn != null)
                                {
                                    if (webitem.OnPostRequestFn(webitem, hname, hvalue))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects empty, rooted or colon-bearing names and any ".." segment split on either slash.
        /// For example "css/a.css" passes, while "..\x" and "C:x" fail.
        /// </summary>
        private static bool IsWwwRelativeFileName(string name)
        {
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || name.IndexOf(':') >= 0)
            {
                return false;
            }
            foreach (string part in name.Split('\\', '/'))
            {
                if (part.Trim() == "..")
                {
                    return false;
                }
            }
            return true;
        }

    }
}
