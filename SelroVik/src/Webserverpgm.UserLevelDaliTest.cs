/*
 * Serves web-page placeholders and form posts for user access levels and for testing DALI lighting
 * on two lines, DALI1 and DALI2. The OnBaliseFound handlers fill a placeholder's BaliseText with
 * HTML, and the OnPostRequest handlers act on a submitted field id (param1) and value (param2).
 * Each handler first checks that the id belongs to it and returns false if not; after a match it
 * returns true even when a number fails to parse, except that the status refresh returns false for
 * an address out of range. Post handlers query or command the gear through Daliweb, Plant.Dali and
 * Monitor, and cache the results in shared static arrays that the matching placeholders later
 * render, so a refresh post must run before a page shows fresh values. Userlevel gates the menu
 * and group editing, and a level change arrives in two posts: the chosen level is stored in
 * Userleveltemp, then a password is checked against it.
 */
namespace SelroVik
{
    using System;
    using FenvoVik;

    using Plant;

    public partial class Webserverpgm
    {
        /// <summary>
        /// Builds the menu rows for the placeholder whose id equals IdString, choosing the links by
        /// Userlevel. A DALI row is always written, but its link appears only when
        /// Program.MODULO_DALI1 or MODULO_DALI2 is set, so the table keeps the same number of rows
        /// when a line is absent. A Userlevel above 3 matches no case, and nothing is appended
        /// after strbuilderinit.
        /// </summary>
        public static bool Webserver_SetHtmlMenu_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, FenvoVik.OnBaliseFoundEventArgs e)
        {
		    if (!e.BaliseId.Equals(webserveritem.IdString))
		    {
			    return false;
		    }
		    webserveritem.strbuilderinit ();

            switch (Userlevel)
		    {
            case 0:
			    webserveritem.strbuilder.AppendLine ("<TR>");
				webserveritem.strbuilder.AppendLine ("<TD ALIGN=\"LEFT\" WIDTH=\"25%\"><a href=\"Index.html\" title=\"Accueil\" target=\"_top\" style=\"color:#008888\">Accueil</a></TD>");
                webserveritem.strbuilder.AppendLine("</TR>");
			    break;
            case 1:
			    webserveritem.strbuilder.AppendLine ("<TR>");
				webserveritem.strbuilder.AppendLine ("<TD ALIGN=\"LEFT\" WIDTH=\"25%\"><a href=\"Index.html\" title=\"Accueil\" target=\"_top\" style=\"color:#008888\">Accueil</a></TD>");
			    webserveritem.strbuilder.AppendLine ("</TR>");
                webserveritem.strbuilder.Append("<TR><TD ALIGN=\"LEFT\" WIDTH=\"25%\">");
				if (Program.MODULO_DALI1)
			    {
                    webserveritem.strbuilder.Append("<a href=\"TestDali1.html\" title=\"TEST DALI 1\" target=\"_top\" style=\"color:#008888\">Test DALI 1</a>");
                }
			    webserveritem.strbuilder.AppendLine ("</TD></TR>");
       		    webserveritem.strbuilder.Append("<TR><TD ALIGN=\"LEFT\" WIDTH=\"25%\">");
				if (Program.MODULO_DALI2)
			    {
                    webserveritem.strbuilder.Append("<a href=\"TestDali2.html\" title=\"TEST DALI 2\" target=\"_top\" style=\"color:#008888\">Test DALI 2</a>");
                }
                webserveritem.strbuilder.AppendLine("</TD></TR>");
			    break;
            // Levels 2 and 3 produce the same links with the test/configuration labels; only the
            // markup of the empty spacer row differs.
            case 2:
                webserveritem.strbuilder.AppendLine ("<TR><TD ALIGN=\"LEFT\" WIDTH = \"25%\"><a href=\"Index.html\" title=\"Accueil\" target=\"_top\" style=\"color:#008888\">Accueil</a></TD></TR>");
                webserveritem.strbuilder.AppendLine("<TR><TD></TD></TR>");
                webserveritem.strbuilder.Append("<TR><TD ALIGN=\"LEFT\" WIDTH=\"25%\">");
                if (Program.MODULO_DALI1)
                {
                    webserveritem.strbuilder.Append("<a href=\"TestDali1.html\" title=\"TEST DALI 1\" target=\"_top\" style=\"color:#008888\">Test / Configuration DALI 1</a>");
                }
                webserveritem.strbuilder.AppendLine("</TD></TR>");
                webserveritem.strbuilder.Append("<TR><TD ALIGN=\"LEFT\" WIDTH=\"25%\">");
                if (Program.MODULO_DALI2)
                {
                    webserveritem.strbuilder.Append("<a href=\"TestDali2.html\" title=\"TEST DALI 2\" target=\"_top\" style=\"color:#008888\">Test / Configuration DALI 2</a>");
                }
                webserveritem.strbuilder.AppendLine("</TD></TR>");
					break;
            case 3:
				webserveritem.strbuilder.AppendLine ("<TR><TD ALIGN=\"LEFT\" WIDTH = \"25%\"><a href=\"Index.html\" title=\"Accueil\" target=\"_top\" style=\"color:#008888\">Accueil</a></TD></TR>");
				webserveritem.strbuilder.AppendLine ("<TR>");
				webserveritem.strbuilder.AppendLine ("<TD></TD>");
				webserveritem.strbuilder.AppendLine ("</TR>");
                webserveritem.strbuilder.Append("<TR><TD ALIGN=\"LEFT\" WIDTH=\"25%\">");
                if (Program.MODULO_DALI1)
                {
                    webserveritem.strbuilder.Append("<a href=\"TestDali1.html\" title=\"TEST DALI 1\" target=\"_top\" style=\"color:#008888\">Test / Configuration DALI 1</a>");
                }
                webserveritem.strbuilder.AppendLine("</TD></TR>");
                webserveritem.strbuilder.Append("<TR><TD ALIGN=\"LEFT\" WIDTH=\"25%\">");
                if (Program.MODULO_DALI2)
                {
                    webserveritem.strbuilder.Append("<a href=\"TestDali2.html\" title=\"TEST DALI 2\" target=\"_top\" style=\"color:#008888\">Test / Configuration DALI 2</a>");
                }
                webserveritem.strbuilder.AppendLine("</TD></TR>");
				break;
		    }

		    e.BaliseText = webserveritem.strbuilder.ToString();
		    return true;
	    }

        /// <summary>
        /// Stores the level chosen in the select (param2, e.g. "2") in Userleveltemp without
        /// changing Userlevel; the password post applies it later. A value that is not a byte, such
        /// as "x" or "300", is ignored, and Userleveltemp keeps its previous value, so the password
        /// step then works on that older choice.
        /// </summary>
        public static bool Webserver_SelectUserLevel_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
		    if (!param1.Equals(webserveritem.IdString))
		    {
			    return false;
		    }

		    try
		    {
			    Userleveltemp = byte.Parse (param2);
		    }
		    catch {}
            return true;
	    }

        /// <summary>
        /// Renders the level select with the current Userlevel preselected. Any Userlevel outside
        /// 1–3 is forced back to 0 in the default branch, so rendering this placeholder also
        /// normalises the shared level.
        /// </summary>
        public static bool Webserver_SelectUserLevel_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, FenvoVik.OnBaliseFoundEventArgs e)
        {
		    if (!e.BaliseId.Equals(webserveritem.IdString))
		    {
			    return false;
		    }
		    webserveritem.strbuilderinit ();	
		    webserveritem.strbuilder.AppendLine ("<select name=\"SELECT_USER_LEVEL\" size=\"1\" style=\"width100px\">");

		    switch (Userlevel)
		    {
		    case 1:
			    webserveritem.strbuilder.AppendLine ("<option value=\"0\">Niveau 0</option>");
			    webserveritem.strbuilder.AppendLine ("<option selected value=\"1\">niveau 1</option>");
			    webserveritem.strbuilder.AppendLine ("<option value=\"2\">Niveau 2</option>");
			    webserveritem.strbuilder.AppendLine ("<option value=\"3\">Niveau 3</option>");
			    break;
		    case 2:
                webserveritem.strbuilder.AppendLine("<option value=\"0\">Niveau 0</option>");
                webserveritem.strbuilder.AppendLine("<option value=\"1\">niveau 1</option>");
				webserveritem.strbuilder.AppendLine ("<option selected value=\"2\">Niveau 2</option>");
			    webserveritem.strbuilder.AppendLine ("<option value=\"3\">Niveau 3</option>");
			    break;	
		    case 3:
                webserveritem.strbuilder.AppendLine("<option value=\"0\">Niveau 0</option>");
                webserveritem.strbuilder.AppendLine("<option value=\"1\">niveau 1</option>");
				webserveritem.strbuilder.AppendLine ("<option value=\"2\">Niveau 2</option>");
				webserveritem.strbuilder.AppendLine ("<option selected value=\"3\">Niveau 3</option>");
			    break;
		    default:
			    Userlevel = 0;
				webserveritem.strbuilder.AppendLine ("<option selected value=\"0\">Niveau 0</option>");
				webserveritem.strbuilder.AppendLine ("<option value=\"1\">Niveau 1</option>");
				webserveritem.strbuilder.AppendLine ("<option value=\"2\">Niveau 2</option>");
				webserveritem.strbuilder.AppendLine ("<option value=\"3\">Niveau 3</option>");
			    break;
		    }
		    webserveritem.strbuilder.AppendLine ("</select>");
		    e.BaliseText = webserveritem.strbuilder.ToString();
		    return true;
	    }

        /// <summary>
        /// The password box is named after the item id, and its maxlength of 4 matches the four
        /// characters that the password post packs into one number.
        /// </summary>
        public static bool Webserver_SelectUserLevelPwd_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, FenvoVik.OnBaliseFoundEventArgs e)
        {
		    if (!e.BaliseId.Equals(webserveritem.IdString))
		    {
			    return false;
		    }
		    webserveritem.strbuilderinit ();
		    webserveritem.strbuilder.Append ("<input name=\"");
		    webserveritem.strbuilder.Append (webserveritem.IdString);
            webserveritem.strbuilder.Append("\" type=\"password\" size=\"4\" maxlength=\"4\">");
		    e.BaliseText = webserveritem.strbuilder.ToString();
		    return true;
	    }

        /// <summary>
        /// Checks the password posted with a level change. Raising the level (Userleveltemp above
        /// Userlevel) needs the packed password to equal the table entry for the requested level.
        /// Keeping or lowering the level is applied with no check, so re-posting the current level
        /// needs no password. A wrong password leaves Userlevel as it was and still returns true.
        /// </summary>
        public static bool Webserver_SelectUserLevelPwd_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            if (!param1.Equals(webserveritem.IdString))
            {
                return false;
            }

            string tempostr = param2;
            byte[] tempobyte = new byte[4];
            uint temponbr;

            // Each of the first four characters gives one byte: BlockCopy copies the first byte of
            // the one-char array, which on a little-endian host is the character's low byte. A
            // missing character, from short, empty or null input where Substring or the call
            // throws, leaves 0 in that slot. So "12" packs as '1', '2' followed by two zero bytes.
            try
            {
                System.Buffer.BlockCopy(tempostr.Substring(0, 1).ToCharArray(), 0, tempobyte, 0, 1);
            }
            catch
            {
                tempobyte[0] = 0;
            }
            try
            {
                System.Buffer.BlockCopy(tempostr.Substring(1, 1).ToCharArray(), 0, tempobyte, 1, 1);
            }
            catch
            {
                tempobyte[1] = 0;
            }
            try
            {
                System.Buffer.BlockCopy(tempostr.Substring(2, 1).ToCharArray(), 0, tempobyte, 2, 1);
            }
            catch
            {
                tempobyte[2] = 0;
            }
            try
            {
                System.Buffer.BlockCopy(tempostr.Substring(3, 1).ToCharArray(), 0, tempobyte, 3, 1);
            }
            catch
            {
                tempobyte[3] = 0;
            }
            // On a little-endian host, tempobyte[0] is the least significant byte. For example,
            // "1234" gives the bytes 0x31, 0x32, 0x33, 0x34 and the value 0x34333231, which is
            // what the stored password entry must hold.
            temponbr = BitConverter.ToUInt32(tempobyte, 0);

            if (Userleveltemp > Userlevel)
            {
                if (temponbr == Program.Config.eeprom.uce.password[Userleveltemp])
                {
                    Userlevel = Userleveltemp;
                }
            }
            else
            {
                Userlevel = Userleveltemp;
            }
            return true;
        }

        public static bool Webserver_Dali_ADR_SetCmd_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            ushort[] txdata = new ushort [4];
            byte[] temp_byte = new byte[2];
            byte adr = 0;
            byte level = 0;
            ControllerConfig.CPRUN mode;
            byte dalicp = 0;
            Plant.Dali.dalisendframe_delegate dalisendframe = null;

            // The DALI1 and DALI2 prefixes have the same length, so the fixed offsets below work
            // for both lines.
            if (param1.StartsWith("DALI1_Adr?"))
                dalicp = 1;
            if (param1.StartsWith("DALI2_Adr?"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            if (dalicp == 2)
                dalisendframe = Plant.Dali.daliout2sendframe_noanswer;
            else
                dalisendframe = Plant.Dali.daliout1sendframe_noanswer;

            // Before the target is parsed, a non-zero run type in ihmrun is replaced by type 0 and
            // nb 0, saved back to eeprom.ihmrun and passed to Monitor, and the day running count
            // is reset. This happens even when the rest of param1 later fails to parse and no
            // frame is sent.
            if (Program.Config.eeprom.ihmrun.type != 0)
            {
                mode.type = 0;
                mode.nb = 0;
                Program.Config.eeprom.ihmrun = mode;
                Monitor.moni_runcmd(ref mode, ref Monitor.MONIdata.dayrunning.def[0], false);
                Monitor.MONIdata.daynbrunning = 0;
                Monitor.moni_calminhandle(ref Program.Config.eeprom.ihmrun);
            }

            if (param1.Substring("DALIx_Adr?".Length, 3).Equals("XXX"))
            {
                adr = 254;
            }
            else
            {
                switch (param1.Substring("DALIx_Adr?".Length, 1))
                {
                    case "G":
                        try
                        {
                            // The group number keeps its low four bits, is doubled and is offset
                            // by 0x80. For example, "G03" gives 0x80 + 6 = 0x86, and "G17" wraps
                            // to 1, giving 0x82. A non-numeric number ends the request with
                            // nothing sent.
                            adr = (byte)(0x80 + 2 * (0x0F & byte.Parse(param1.Substring("DALIx_Adr?G".Length, 2))));
                        }
                        catch
                        {
                            return true;
                        }
                        break;
                    case "@":
                        try
                        {
                            // The short address keeps its low six bits and is doubled, which
                            // leaves the low bit 0. For example, "@05" gives 10, and "@70" wraps
                            // to 6, giving 12.
                            adr = (byte)(2 * (0x3f & byte.Parse(param1.Substring("DALIx_Adr?@".Length, 2))));
                        }
                        catch
                        {
                            return true;
                        }
                        break;
                    default:
                        return true;
                }
            }

            // The suffix starts at index 13, after the 10-char prefix and the 3-char target. The
            // level is the three characters after "_SetValue?", at index 23.
            if (param1.Substring("DALIx_Adr?xxx".Length).StartsWith("_SetValue?"))
            {
                try
                {
                    // The three digits must parse as a byte. "128" works, while "300" overflows
                    // and ends the request with nothing sent.
                    level = byte.Parse(param1.Substring("DALIx_Adr?xxx_SetValue?".Length, 3));
                }
                catch
                {
                    return true;
                }
                // The fourth word carries the level in its first byte and the address in its
                // second; on a little-endian host, level 128 to address 10 gives 0x0A80. Words 1
                // and 2 are the same fixed values used by the ON and OFF frames.
                txdata[0] = 0xA302;
                txdata[1] = 0xFF2E;
                txdata[2] = 0xFF2E;
                temp_byte[0] = level;
                temp_byte[1] = adr;
                txdata[3] = BitConverter.ToUInt16(temp_byte, 0);
                dalisendframe.Invoke(txdata, 4);
                return true;
            }

            if (param1.Substring("DALIx_Adr?xxx".Length) == "_ON")
            {
                // ON sends level 254 to the even address byte built above, with 0xA300 as the
                // first word instead of 0xA302.
                level = 254;
                txdata[0] = 0xA300;
                txdata[1] = 0xFF2E;
                txdata[2] = 0xFF2E;
                temp_byte[0] = level;
                temp_byte[1] = adr;
                txdata[3] = BitConverter.ToUInt16(temp_byte, 0);
                dalisendframe.Invoke(txdata, 4);
                return true;
            }

            if (param1.Substring("DALIx_Adr?xxx".Length) == "_OFF")
            {
                level = 0;
                txdata[0] = 0xA300;
                txdata[1] = 0xFF2E;
                txdata[2] = 0xFF2E;
                temp_byte[0] = level;
                // OFF sends 0 and sets the address byte's low bit by adding 1. For example, "@05"
                // goes out as 11 rather than 10, and "XXX" becomes 255.
                temp_byte[1] = (byte)(adr + 1);
                txdata[3] = BitConverter.ToUInt16(temp_byte, 0);
                dalisendframe.Invoke(txdata, 4);
                return true;
            }
            // Any other suffix is accepted and ignored.
            return true;
        }

        public static bool Webserver_Dali_ActualizeStatuts_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            byte blocadr;
            byte yadr;
            ushort adr;
            byte[] temp_byte = new byte[2];
            byte dalicp = 0;

            if (param1.StartsWith("DALI1_ACTUALIZE_STATUT_AD"))
                dalicp = 1;
            if (param1.StartsWith("DALI2_ACTUALIZE_STATUT_AD"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);

            if (param1.Substring(webserveritem.IdString.Length).Equals("XX"))
            {
                for (blocadr = 0; blocadr < ControllerConfig.CPDALI_BAL_NB; blocadr += 8)
                {
                    for (yadr = 0; yadr < 8; yadr++)
                    {
                        // Each query word has the ballast's odd address byte (index*2+1) high and
                        // DALI_QUERY_STATUS low; ballast 11, for example, gives address byte 23.
                        // The eight words fill dalidatasend[0..7], overwriting whatever another
                        // handler left there.
                        temp_byte[1] = (byte)(((blocadr + yadr) * 2) + 1);
                        temp_byte[0] = Dali.DALI_QUERY_STATUS;
                        dalidatasend[yadr] = BitConverter.ToUInt16(temp_byte, 0);
                    }
                    // readDALI_data puts one reply word per query into dalidatarec, in the same
                    // order as the queries, and the loop below reads them back by the same index.
                    Daliweb.readDALI_data(dalicp, dalidatasend, ref dalidatarec, 8);
                    for (yadr = 0; yadr < 8; yadr++)
                    {
                        // A word of 0xFF00 or more counts as an answer, and its two low bits give
                        // the status. A lower word is stored as 3, the code the status placeholder
                        // shows as "DALI NOK".
                        if (dalidatarec[yadr] >= 0xFF00)
                        {
                            adr = (ushort)(dalidatarec[yadr] & 0x03);
                            // Bits 0 and 1 are swapped, so reply bit 0 alone becomes 2 ("ballast
                            // NOK") and bit 1 alone becomes 1 ("Lampe NOK"), while 0 stays 0 and
                            // both bits stay 3. For example, 0xFF01 stores 2.
                            switch (adr)
                            {
                                case 0x01:
                                    adr = 2;
                                    break;
                                case 0x02:
                                    adr = 1;
                                    break;
                            }
                            if (dalicp == 2)
                            {
                                Monitor.MONIdata.balstatus2[blocadr + yadr] = adr;
                            }
                            else
                            {
                                Monitor.MONIdata.balstatus[blocadr + yadr] = adr;
                            }
                        }
                        else
                        {
                            if (dalicp == 2)
                            {
                                Monitor.MONIdata.balstatus2[blocadr + yadr] = 3;
                            }
                            else
                            {
                                Monitor.MONIdata.balstatus[blocadr + yadr] = 3;
                            }
                        }
                    }
                }
                return true;
            }

            try
            {
                // Parses the two characters after the id, e.g. "07". A parse failure still returns
                // true, while a number at or above CPDALI_BAL_NB falls through and returns false.
                adr = ushort.Parse(param1.Substring(webserveritem.IdString.Length, 2));
            }
            catch
            {
                return true;
            }
            if (adr < ControllerConfig.CPDALI_BAL_NB)
            {
                if (dalicp == 2)
                {
                    Monitor.moni_readDALI2status((byte)adr);
                }
                else
                {
                    Monitor.moni_readDALI1status((byte)adr);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the cached status code of one ballast, written by the refresh above, into text.
        /// Any code outside 0–3, or an index at or above CPDALI_BAL_NB, shows "???". A suffix that
        /// does not parse returns true and leaves BaliseText unchanged.
        /// </summary>
        public static bool Webserver_Dali_Statuts_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, FenvoVik.OnBaliseFoundEventArgs e)
        {
            int adr = 0;
            ushort x;
            byte dalicp = 0;

            if (e.BaliseId.StartsWith("DALI1_STATUT_ADR"))
                dalicp = 1;
            if (e.BaliseId.StartsWith("DALI2_STATUT_ADR"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            try
            {
                adr = int.Parse(e.BaliseId.Substring(webserveritem.IdString.Length, 2));
            }
            catch { return true; }
            if (adr < ControllerConfig.CPDALI_BAL_NB)
            {
                if (dalicp == 2)
                {
                    x = Monitor.MONIdata.balstatus2[adr];
                }
                else
                {
                    x = Monitor.MONIdata.balstatus[adr];
                }
                switch (x)
                {
                    case 0:
                        e.BaliseText = "OK";
                        break;
                    case 1:
                        e.BaliseText = "Lampe NOK";
                        break;
                    case 2:
                        e.BaliseText = "ballast NOK";
                        break;
                    case 3:
                        e.BaliseText = "DALI NOK";
                        break;
                    default:
                        e.BaliseText = "???";
                        break;
                }
            }
            else
            {
                e.BaliseText = "???";
            }
            return true;
        }

        /// <summary>
        /// Shows the group of one ballast from Dali1_groupsadr or Dali2_groupsadr, as filled by the
        /// group post. The checks run in order: 0x100 or more means no usable reply, above
        /// CPDALI_GR_NB means several groups, and 0 means none. Only 1..CPDALI_GR_NB reaches the
        /// "GrNN" output with the configured name.
        /// </summary>
        public static bool Webserver_Dali_Group_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, FenvoVik.OnBaliseFoundEventArgs e)
        {
            uint adr = 0;
            byte dalicp = 0;

            if (e.BaliseId.StartsWith("DALI1_GROUP_ADR"))
                dalicp = 1;
            if (e.BaliseId.StartsWith("DALI2_GROUP_ADR"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            webserveritem.strbuilderinit();
            try
            {
                adr = ushort.Parse(e.BaliseId.Substring(webserveritem.IdString.Length, 2));
            }
            catch { return true; }
            if (adr >= ControllerConfig.CPDALI_BAL_NB)
            {
                e.BaliseText = "<span style=\"color:#00FF00;\">Pb paramètres</span>";
                return true;
            }
            if ((dalicp == 1) && (Dali1_Idcapteursstr[adr] != null))
            {
                webserveritem.strbuilder.Append("<span style=\"color:#000000;\">");
                webserveritem.strbuilder.Append(Dali1_Idcapteursstr[adr]);
                e.BaliseText = webserveritem.strbuilder.ToString();
                return true;
            }
            if (dalicp == 2)
            {
                if (Dali2_groupsadr[adr] >= 0x100)
                {
                    e.BaliseText = "<span style=\"color:#0000FF;\">Info non disponible</span>";
                    return true;
                }
                if (Dali2_groupsadr[adr] > ControllerConfig.CPDALI_GR_NB)
                {
                    e.BaliseText = "<span style=\"color:#FF0000;\">Groupes multiples</span>";
                    return true;
                }
                if (Dali2_groupsadr[adr] == 0)
                {
                    e.BaliseText = "<span style=\"color:#000000;\">Non affecté</span>";
                    return true;
                }
            }
            else
            {
                if (Dali1_groupsadr[adr] >= 0x100)
                {
                    e.BaliseText = "<span style=\"color:#0000FF;\">Info non disponible</span>";
                    return true;
                }
                if (Dali1_groupsadr[adr] > ControllerConfig.CPDALI_GR_NB)
                {
                    e.BaliseText = "<span style=\"color:#FF0000;\">Groupes multiples</span>";
                    return true;
                }
                if (Dali1_groupsadr[adr] == 0)
                {
                    e.BaliseText = "<span style=\"color:#000000;\">Non affecté</span>";
                    return true;
                }
            }
            webserveritem.strbuilder.Append("<span style=\"color:#000000;\">Gr");
            // Group 3 prints as "Gr03&nbsp;(" followed by the name from config entry 2, since the
            // config entries are zero-based; a failing lookup prints "??--??" instead.
            webserveritem.strbuilder.Append((dalicp == 2 ? Dali2_groupsadr[adr] : Dali1_groupsadr[adr]).ToString("00"));
            webserveritem.strbuilder.Append("&nbsp;(");
            try
            {
                if (dalicp == 2)
                {
                    webserveritem.strbuilder.Append(Program.Config.data_sen.dali_gr2[Dali2_groupsadr[adr] - 1].getNamestr());
                }
                else
                {
                    webserveritem.strbuilder.Append (Program.Config.data_sen.dali_gr[Dali1_groupsadr[adr] - 1].getNamestr ());
                }
            }
            catch
            {
                webserveritem.strbuilder.Append ("??--??");
            }
            webserveritem.strbuilder.Append(")</span>");
            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }

        public static bool Webserver_Dali_Group_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            ushort adr;
            byte[] temp = new byte[6];
            byte dalicp = 0;

            if (param1.StartsWith("DALI1_GROUP_ADR"))
                dalicp = 1;
            if (param1.StartsWith("DALI2_GROUP_ADR"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
            if (param1.Substring(webserveritem.IdString.Length).Equals("XX"))
            {
                for (adr = 0; adr < ControllerConfig.CPDALI_BAL_NB; adr++)
                {
                    if (dalicp == 1)
                    {
                        if (Daliweb.dalicaptidentify(1, (byte)adr, ref temp) != 0)
                        {
                            try
                            {
                                // Only the first five of the six bytes that dalicaptidentify put
                                // in temp are decoded as ASCII.
                                Dali1_Idcapteursstr[adr] = System.Text.Encoding.ASCII.GetString(temp, 0, 5);
                            }
                            catch
                            {
                                Dali1_Idcapteursstr[adr] = "???";
                            }
                        }
                        else
                        {
                            Dali1_Idcapteursstr[adr] = null;
                            Dali1_groupsadr[adr] = Plant.Dali.dali_recbalgrnb((byte)(adr + adr), 0);
                        }
                    }
                    else
                    {
                        Dali2_groupsadr[adr] = Plant.Dali.dali_recbalgrnb((byte)(adr + adr), 1);
                    }
                }
                return true;
            }

            try
            {
                // The single-index path repeats the same steps for the two digits after the id. An
                // index that is out of range or does not parse does nothing and still returns
                // true.
                adr = ushort.Parse(param1.Substring(webserveritem.IdString.Length, 2));
            }
            catch
            {
                return true;
            }
            if (adr < ControllerConfig.CPDALI_BAL_NB)
            {
                if (dalicp == 1)
                {
                    if (Daliweb.dalicaptidentify(1, (byte)adr, ref temp) != 0)
                    {
                        try
                        {
                            Dali1_Idcapteursstr[adr] = System.Text.Encoding.ASCII.GetString(temp, 0, 5);
                        }
                        catch
                        {
                            Dali1_Idcapteursstr[adr] = "???";
                        }
                    }
                    else
                    {
                        Dali1_Idcapteursstr[adr] = null;
                        Dali1_groupsadr[adr] = Plant.Dali.dali_recbalgrnb((byte)(adr + adr), 0);
                    }
                }
                else
                {
                    Dali2_groupsadr[adr] = Plant.Dali.dali_recbalgrnb((byte)(adr + adr), 1);
                }
            }
            return true;
        }

        /// <summary>
        /// Renders a group chooser for one ballast, only for Userlevel 2 or more; below that it
        /// returns true and sets no text. It first seeds Dali1_setgroupsadr or Dali2_setgroupsadr
        /// from the cached group, turning a failed or several-groups reading into 0. Options carry
        /// no value attribute, so the browser posts the option text, e.g. "Gr03 (name)", which the
        /// post handler reads at characters 2–3.
        /// </summary>
        public static bool Webserver_Dali_SetGroup_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, FenvoVik.OnBaliseFoundEventArgs e)
        {
            uint adr = 0;
            int x;
            byte dalicp = 0;
            int i;

            if (e.BaliseId.StartsWith("DALI1_SETGROUP_ADR"))
                dalicp = 1;
            if (e.BaliseId.StartsWith("DALI2_SETGROUP_ADR"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            if (Userlevel < 2)
            {
                return true;
            }

            webserveritem.strbuilderinit();
            try
            {
                adr = ushort.Parse(e.BaliseId.Substring(webserveritem.IdString.Length, 2));
            }
            catch { return true; }
            if (adr >= ControllerConfig.CPDALI_BAL_NB)
            {
                e.BaliseText = "<span style=\"color:#00FF00;\">Pb paramètres</span>";
                return true;
            }

            // The seeding rules are the same on both lines; only the arrays differ. A valid single
            // group is copied as is, so it matches the option that the loop below preselects.
            if (dalicp == 1)
            {
                if (Dali1_groupsadr[adr] >= 0x100)
                {
                    Dali1_setgroupsadr[adr] = 0;
                }
                else
                {
                    if (Dali1_groupsadr[adr] > ControllerConfig.CPDALI_GR_NB)
                    {
                        Dali1_setgroupsadr[adr] = 0;
                    }
                    else
                    {
                        Dali1_setgroupsadr[adr] = (byte)Dali1_groupsadr[adr];
                    }
                }
            }
            else
            {
                if (Dali2_groupsadr[adr] >= 0x100)
                {
                    Dali2_setgroupsadr[adr] = 0;
                }
                else
                {
                    if (Dali2_groupsadr[adr] > ControllerConfig.CPDALI_GR_NB)
                    {
                        Dali2_setgroupsadr[adr] = 0;
                    }
                    else
                    {
                        Dali2_setgroupsadr[adr] = (byte)Dali2_groupsadr[adr];
                    }
                }
            }
            webserveritem.strbuilder.Append("<select name=\"");
            webserveritem.strbuilder.Append(e.BaliseId);
            webserveritem.strbuilder.AppendLine("\" width=\"140\">");
            if (dalicp == 1)
            {
                // "Gr--" is preselected when the seeded value is 0. A group option is preselected
                // by comparing i with the cached groupsadr, so a failed or several-groups reading
                // preselects only "Gr--".
                if (Dali1_setgroupsadr[adr] == 0)
                {
                    webserveritem.strbuilder.AppendLine("<option selected=\"selected\">Gr--</option>");
                }
                else
                {
                    webserveritem.strbuilder.AppendLine("<option>Gr--</option>");
                }
                for (i = 1; i <= ControllerConfig.CPDALI_GR_NB; i++)
                {
                    if (Dali1_groupsadr[adr] == i)
                    {
                        webserveritem.strbuilder.Append("<option selected=\"selected\">Gr");
                    }
                    else
                    {
                        webserveritem.strbuilder.Append("<option>Gr");
                    }
                    webserveritem.strbuilder.Append(i.ToString("00"));
                    webserveritem.strbuilder.Append("&nbsp;(");
                    // Names are byte arrays padded with 0x00, and the scan stops at the first
                    // zero. x is therefore the text length, or the full array length when no zero
                    // is present, and those x bytes are decoded as UTF-8.
                    for (x = 0; x < Program.Config.data_sen.dali_gr[i - 1].name.Length; x++)
                    {
                        if (Program.Config.data_sen.dali_gr[i - 1].name[x] == 0x00)
                        {
                            break;
                        }
                    }
                    try
                    {
                        webserveritem.strbuilder.Append(System.Text.Encoding.UTF8.GetString (Program.Config.data_sen.dali_gr[i - 1].name, 0, x));
                    }
                    catch
                    {
                        webserveritem.strbuilder.Append("??--??");
                    }
                    webserveritem.strbuilder.AppendLine(")</option>");
                }
            }
            else
            {
                if (Dali2_setgroupsadr[adr] == 0)
                {
                    webserveritem.strbuilder.AppendLine("<option selected=\"selected\">Gr--</option>");
                }
                else
                {
                    webserveritem.strbuilder.AppendLine("<option>Gr--</option>");
                }
                for (i = 1; i <= ControllerConfig.CPDALI_GR_NB; i++)
                {
                    if (Dali2_groupsadr[adr] == i)
                    {
                        webserveritem.strbuilder.Append("<option selected=\"selected\">Gr");
                    }
                    else
                    {
                        webserveritem.strbuilder.Append("<option>Gr");
                    }
                    webserveritem.strbuilder.Append(i.ToString("00"));
                    webserveritem.strbuilder.Append("&nbsp;(");
                    for (x = 0; x < Program.Config.data_sen.dali_gr2[i - 1].name.Length; x++)
                    {
                        if (Program.Config.data_sen.dali_gr2[i - 1].name[x] == 0x00)
                        {
                            break;
                        }
                    }
                    try
                    {
                        webserveritem.strbuilder.Append(System.Text.Encoding.UTF8.GetString(Program.Config.data_sen.dali_gr2[i - 1].name, 0, x));
                    }
                    catch
                    {
                        webserveritem.strbuilder.Append("??--??");
                    }
                    webserveritem.strbuilder.AppendLine(")</option>");
                }
            }
            webserveritem.strbuilder.AppendLine("</select>");
            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }

        /// <summary>
        /// Applies the chosen group to one ballast. param2 is the posted option text, whose
        /// characters 2–3 are "--" for no group or two digits such as "03". The choice is stored in
        /// Dali1_setgroupsadr or Dali2_setgroupsadr and sent on the matching line. Dali1_groupsadr
        /// and Dali2_groupsadr are not touched, so the displayed group only changes after the group
        /// post reads it again.
        /// </summary>
        public static bool Webserver_Dali_SetGroup_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            ushort adr;
            string tmpid;

            byte dalicp = 0;

            if (param1.StartsWith("DALI1_SETGROUP_ADR"))
                dalicp = 1;
            if (param1.StartsWith("DALI2_SETGROUP_ADR"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            try
            {
                adr = ushort.Parse(param1.Substring(webserveritem.IdString.Length, 2));
            }
            catch
            {
                return true;
            }
            if (adr < ControllerConfig.CPDALI_BAL_NB)
            {
                timer.Change(Webserverpgm.TIMERTEMPO_MS, Webserverpgm.TIMERTEMPO_MS);
                tmpid = param2;
                if (tmpid.Substring(2, 2) == "--")
                {
                    if (dalicp == 1)
                    {
                        Dali1_setgroupsadr[adr] = 0;
                    }
                    else
                    {
                        Dali2_setgroupsadr[adr] = 0;
                    }
                }
                else
                {
                    try
                    {
                        if (dalicp == 1)
                        {
                            // Digits that do not parse as a byte end the request before any frame
                            // is sent. A number above CPDALI_GR_NB is stored, but only the removal
                            // frames go out.
                            Dali1_setgroupsadr[adr] = byte.Parse(tmpid.Substring(2, 2));
                        }
                        else
                        {
                            Dali2_setgroupsadr[adr] = byte.Parse(tmpid.Substring(2, 2));
                        }
                    }
                    catch
                    {
                        return true;
                    }
                }
                // As the keypad's DALI groups page: the gear (2n+1) leaves the 16 groups
                // (0x70..0x7F, each twice, in two frames), then joins group g with 0x60 + g - 1,
                // twice; "--" only removes.
                Plant.Dali.dalisendframe_delegate dalisendframe = Plant.Dali.daliout1sendframe_noanswer;
                byte group = Dali1_setgroupsadr[adr];
                if (dalicp == 2)
                {
                    dalisendframe = Plant.Dali.daliout2sendframe_noanswer;
                    group = Dali2_setgroupsadr[adr];
                }
                byte[] temp_byte = new byte[2];
                // The address byte is the ballast's odd form (for example, ballast 5 gives 11) and
                // is placed in the high byte of every word below.
                temp_byte[1] = (byte)((adr * 2) + 1);
                for (byte gr = 0; gr < ControllerConfig.CPDALI_GR_NB; gr++)
                {
                    temp_byte[0] = (byte)(0x70 + gr);
                    // Command gr fills slots 2*(gr%8) and 2*(gr%8)+1, so eight commands fill the
                    // 16 words; gr 9, for example, lands in slots 2 and 3. After the eighth
                    // command of a batch (gr%8 == 7), the 16 words go out and the thread sleeps
                    // 500 ms, blocking the request for half a second per batch.
                    dalidatasend[2 * (gr % 8)] = BitConverter.ToUInt16(temp_byte, 0);
                    dalidatasend[2 * (gr % 8) + 1] = dalidatasend[2 * (gr % 8)];
                    if (gr % 8 == 7) { dalisendframe(dalidatasend, 16); System.Threading.Thread.Sleep(500); }
                }
                if ((group != 0) && (group <= ControllerConfig.CPDALI_GR_NB))
                {
                    // Group 3 gives command byte 0x62. The two-word frame reuses dalidatasend[0]
                    // and [1] after the removal batches have been sent.
                    temp_byte[0] = (byte)(0x60 + group - 1);
                    dalidatasend[0] = BitConverter.ToUInt16(temp_byte, 0);
                    dalidatasend[1] = dalidatasend[0];
                    dalisendframe(dalidatasend, 2);
                }
            }
            return true;
        }

        /// <summary>
        /// Shows the cached reply of the failure-level query for one ballast. A word of 0xFF00 or
        /// more is an answer: 0xFFFF prints "---", and any other answer prints its low byte as
        /// three digits (0xFF64 shows "100"). A lower word shows as not available. A bad suffix or
        /// an out-of-range index leaves BaliseText unchanged.
        /// </summary>
        public static bool Webserver_Dali_NOKvalue_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, FenvoVik.OnBaliseFoundEventArgs e)
        {
            ushort adr;
            ushort x;
            byte dalicp = 0;
            if (e.BaliseId.StartsWith("DALI1_NOKVALUE_ADR"))
                dalicp = 1;
            if (e.BaliseId.StartsWith("DALI2_NOKVALUE_ADR"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            try
            {
                adr = ushort.Parse(e.BaliseId.Substring(webserveritem.IdString.Length, 2));
            }
            catch { return true; }
            if (adr < ControllerConfig.CPDALI_BAL_NB)
            {
                webserveritem.strbuilderinit();
                if (dalicp == 2)
                {
                    x = Dali2_NOKvalueadr[adr];
                }
                else
                {
                    x = Dali1_NOKvalueadr[adr];
                }
                if (x >= 0xFF00)
                {
                    webserveritem.strbuilder.Append("<span style=\"color:#000000;\">");
                    if (x == 0xFFFF)
                    {
                        webserveritem.strbuilder.Append("---");
                    }
                    else
                    {
                        webserveritem.strbuilder.Append((x & 0xFF).ToString("000"));
                    }
                    webserveritem.strbuilder.Append ("</span>");
                    e.BaliseText = webserveritem.strbuilder.ToString();
                }
                else
                {
                    e.BaliseText = "<span style=\"color:#0000FF;\">Info non disponible</span>";
                }
            }
            return true;
        }

        /// <summary>
        /// Sends DALI_QUERY_SYSTEMFAILURELEVEL to all ballasts in batches of eight (suffix "XX") or
        /// to one ballast. The raw reply words go into Dali1_NOKvalueadr or Dali2_NOKvalueadr for
        /// the placeholder above to decode. Each batch is laid out like the status refresh, with
        /// the odd address byte high and the query code low.
        /// </summary>
        public static bool Webserver_Dali_NOKvalue_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            byte blocadr, yadr;
            ushort adr;
            byte[] temp_byte = new byte[2];
            byte dalicp = 0;

            if (param1.StartsWith("DALI1_NOKVALUE_ADR"))
                dalicp = 1;
            if (param1.StartsWith("DALI2_NOKVALUE_ADR"))
                dalicp = 2;
            if (dalicp == 0)
                return false;

            timer.Change(Webserverpgm.TIMERTEMPO_MS, Webserverpgm.TIMERTEMPO_MS);
            if (param1.Substring(webserveritem.IdString.Length).Equals("XX"))
            {
                timer.Change(Webserverpgm.TIMERTEMPO_MS, Webserverpgm.TIMERTEMPO_MS);
                for (blocadr = 0; blocadr < ControllerConfig.CPDALI_BAL_NB; blocadr += 8)
                {
                    for (yadr = 0; yadr < 8; yadr++)
                    {
                        temp_byte[1] = (byte)(((blocadr + yadr) * 2) + 1);
                        temp_byte[0] = Dali.DALI_QUERY_SYSTEMFAILURELEVEL;
                        dalidatasend[yadr] = BitConverter.ToUInt16(temp_byte, 0);
                    }
                    Daliweb.readDALI_data(dalicp, dalidatasend, ref dalidatarec, 8);
                    if (dalicp == 2)
                    {
                        for (yadr = 0; yadr < 8; yadr++)
                        {
                            Dali2_NOKvalueadr[blocadr + yadr] = dalidatarec[yadr];
                        }
                    }
                    else
                    {
                        for (yadr = 0; yadr < 8; yadr++)
                        {
                            Dali1_NOKvalueadr[blocadr + yadr] = dalidatarec[yadr];
                        }
                    }
                }
                return true;
            }

            try
            {
                adr = ushort.Parse(param1.Substring(webserveritem.IdString.Length, 2));
            }
            catch
            {
                return true;
            }
            if (adr < ControllerConfig.CPDALI_BAL_NB)
            {
                timer.Change(Webserverpgm.TIMERTEMPO_MS, Webserverpgm.TIMERTEMPO_MS);
                temp_byte[1] = (byte)((adr * 2) + 1);
                temp_byte[0] = Dali.DALI_QUERY_SYSTEMFAILURELEVEL;
                dalidatasend[0] = BitConverter.ToUInt16(temp_byte, 0);
                // Only one word is sent and read, so only dalidatasend[0] and dalidatarec[0] are
                // used, and the other slots keep earlier contents.
                Daliweb.readDALI_data(dalicp, dalidatasend, ref dalidatarec, 1);
                if (dalicp == 2)
                {
                    Dali2_NOKvalueadr[adr] = dalidatarec[0];
                }
                else
                {
                    Dali1_NOKvalueadr[adr] = dalidatarec[0];
                }
            }
            return true;
        }
    }
}
