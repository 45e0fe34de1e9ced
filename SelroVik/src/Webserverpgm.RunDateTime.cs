/*
 * Fills HTML tags and handles form posts for the controller's web pages. The pages cover choosing
 * and launching a run program, picking an ambiance and showing its projector sliders, showing and
 * setting the system date and time, text gated by user level, and stopping or restarting the
 * application. Each tag handler returns false when the tag id is not its own, and true once it has
 * dealt with it; the POST handlers follow the same convention with the posted field name. Shared
 * state is static: Program.Config, Station.datesys, and the fields date, ambselect, ambprojvalue,
 * Userlevel, timer and Modulo_enable. Stop paths arm timer at TIMERTEMPO_MS and set Modulo_enable
 * to 0; restart and run-launch paths disable timer and set it to 1.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Plant;
using FenvoVik;

namespace SelroVik
{
    public partial class Webserverpgm
    {
        /// <summary>
        /// Builds the run-program drop-down. Each option's text is a type letter, a 1-based
        /// three-digit index and the program name in brackets, for example "M003 (name)".
        /// Webserver_ModuloRun_OnPostRequest parses that same text back, so the letter, the digit
        /// count and the offset must stay in step with it. The option matching
        /// Program.Config.eeprom.ihmrun, both type and index, is marked selected.
        /// </summary>
        public static bool Webserver_ModuloRun_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
            // la valeur des balises est le sous-arbre complet qui sera injecté dans le fragment HTML
            if (!e.BaliseId.Equals(webserveritem.IdString))
				return false;
            // The item's builder is prepared before any Append, so the fragment is assembled only
            // in webserveritem.strbuilder and turned into BaliseText at the end.
            webserveritem.strbuilderinit();
			webserveritem.strbuilder.Append("<select name=\"").Append(e.BaliseId).AppendLine("\">");
            // The "---" entry is always present and maps back to RUNTYPE.OFF in the POST handler;
            // it is pre-selected when no program is running.
            if (Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.OFF)
                webserveritem.strbuilder.AppendLine("<option selected>---</option>");
            else
                webserveritem.strbuilder.AppendLine("<option>---</option>");

            // The annual calendar is offered only when the first byte of valcalyear is non-zero.
            // It is a single entry fixed as Y001, which the POST handler turns into index 0.
            if (Program.Config.data_se.userrun.valcalyear[0] != 0)
            {
                if (Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.ANNUAL)
                    webserveritem.strbuilder.AppendLine("<option selected>Y001 (Calendrier annuel)</option>");
                else
                    webserveritem.strbuilder.AppendLine("<option>Y001 (Calendrier annuel)</option>");
            }
            // Both counters are reused across every section below; boucle1 ends each name scan
            // holding the name's length in bytes.
            int boucle;
            int boucle1;
            // Month calendars appear only when valcalmonth[0] is non-zero, and then only those
            // whose name passes isvalidname.
            if (Program.Config.data_se.userrun.valcalmonth[0] != 0)
            {
                for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.MONTH; boucle++)
                {
                    if (Program.Config.data_sen.calmonth[boucle].isvalidname())
                    {
                        // Selection needs both the type and the index to match ihmrun, so the same
                        // index under another type is not selected.
                        if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.MONTH) && (Program.Config.eeprom.ihmrun.nb == boucle))
                            webserveritem.strbuilder.Append("<option selected>M");
                        else
                            webserveritem.strbuilder.Append("<option>M");
                        // The displayed number is the array index plus one, so index 0 shows as
                        // "M001" and index 11 as "M012".
                        webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                        webserveritem.strbuilder.Append(" (");
                        // Scans for the first zero byte. When no zero is found, boucle1 stops at
                        // name.Length and the whole array is used.
                        for (boucle1 = 0; boucle1 < Program.Config.data_sen.calmonth[boucle].name.Length; boucle1++)
                        {
                            if (Program.Config.data_sen.calmonth[boucle].name[boucle1] == 0)
                                break;
                        }
                        // A name whose first byte is zero gives boucle1 == 0, and the option then
                        // shows an empty "()".
                        if (boucle1 != 0)
                        {
                            try
                            {
                                // Decodes only the bytes before the terminator; a decoding
                                // exception is replaced by the "??---??" marker so the list still
                                // renders.
                                webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.calmonth[boucle].name, 0, boucle1));
                            }
                            catch { webserveritem.strbuilder.Append("??---??"); }
                        }
                        // Closes the bracket opened at " (" and the option, one per line.
                        webserveritem.strbuilder.AppendLine(")</option>");
                    }
                }
            }

            // Week calendars follow the same pattern as months, gated by valcalweek[0] and shown
            // with the prefix "W".
            if (Program.Config.data_se.userrun.valcalweek[0] != 0)
            {
                for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.WEEK; boucle++)
                {
                    if (Program.Config.data_sen.calweek[boucle].isvalidname())
                    {
                        if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.WEEK) && (Program.Config.eeprom.ihmrun.nb == boucle))
                            webserveritem.strbuilder.Append("<option selected>W");
                        else
                            webserveritem.strbuilder.Append("<option>W");
                        webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                        webserveritem.strbuilder.Append(" (");
                        for (boucle1 = 0; boucle1 < Program.Config.data_sen.calweek[boucle].name.Length; boucle1++)
                        {
                            if (Program.Config.data_sen.calweek[boucle].name[boucle1] == 0)
                                break;
                        }
                        if (boucle1 != 0)
                        {
                            try
                            {
                                webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.calweek[boucle].name, 0, boucle1));
                            }
                            catch { webserveritem.strbuilder.Append("??---??"); }
                        }
                        webserveritem.strbuilder.AppendLine(")</option>");
                    }
                }
            }

            // Day programs follow the same pattern, gated by valcalday[0] and shown with the
            // prefix "P".
            if (Program.Config.data_se.userrun.valcalday[0] != 0)
            {
                for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.DAY; boucle++)
                {
                    if (Program.Config.data_sen.calday[boucle].isvalidname())
                    {
                        if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.DAY) && (Program.Config.eeprom.ihmrun.nb == boucle))
                            webserveritem.strbuilder.Append("<option selected>P");
                        else
                            webserveritem.strbuilder.Append("<option>P");
                        webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                        webserveritem.strbuilder.Append(" (");
                        for (boucle1 = 0; boucle1 < Program.Config.data_sen.calday[boucle].name.Length; boucle1++)
                        {
                            if (Program.Config.data_sen.calday[boucle].name[boucle1] == 0)
                                break;
                        }
                        if (boucle1 != 0)
                        {
                            try
                            {
                                webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.calday[boucle].name, 0, boucle1));
                            }
                            catch { webserveritem.strbuilder.Append("??---??"); }
                        }
                        webserveritem.strbuilder.AppendLine(")</option>");
                    }
                }
            }

            // Ambiances are gated one by one by a bitmask rather than a single flag. Entry boucle
            // uses byte boucle/8 and bit boucle%8, so index 10 checks byte 1 against mask 0x04;
            // the entry must also have a valid name.
            for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.AMBPGM; boucle++)
            {
                // Both the bit and isvalidname must hold; a set bit with an invalid name is still
                // skipped.
                if (((Program.Config.data_se.userrun.valamb[0, boucle/8] & (byte)(1 << (boucle % 8))) != 0) && Program.Config.data_sen.amb[boucle].isvalidname())
                {
                    // The prefix letters are case-sensitive: "a" here and "A" for ambiance lists,
                    // "c" and "C" for conditions. The POST side reads the single character, so
                    // these pairs must not be merged.
                    if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.AMB) && (Program.Config.eeprom.ihmrun.nb == boucle))
                        webserveritem.strbuilder.Append("<option selected>a");
                    else
                        webserveritem.strbuilder.Append("<option>a");
                    webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                    webserveritem.strbuilder.Append(" (");
                    for (boucle1 = 0; boucle1 < Program.Config.data_sen.amb[boucle].name.Length; boucle1++)
                    {
                        if (Program.Config.data_sen.amb[boucle].name[boucle1] == 0)
                            break;
                    }
                    if (boucle1 != 0)
                    {
                        try
                        {
                            webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.amb[boucle].name, 0, boucle1));
                        }
                        catch { webserveritem.strbuilder.Append("??---??"); }
                    }
                    webserveritem.strbuilder.AppendLine(")</option>");
                }
            }
            // Ambiance lists use the valamblist bitmask with the same byte and bit layout, shown
            // with the prefix "A".
            for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.AMBLIST; boucle++)
            {
                if (((Program.Config.data_se.userrun.valamblist[0, boucle / 8] & (byte)(1 << (boucle % 8))) != 0) && Program.Config.data_sen.amblist[boucle].isvalidname())
                {
                    if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.AMBLIST) && (Program.Config.eeprom.ihmrun.nb == boucle))
                        webserveritem.strbuilder.Append("<option selected>A");
                    else
                        webserveritem.strbuilder.Append("<option>A");
                    webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                    webserveritem.strbuilder.Append(" (");
                    for (boucle1 = 0; boucle1 < Program.Config.data_sen.amblist[boucle].name.Length; boucle1++)
                    {
                        if (Program.Config.data_sen.amblist[boucle].name[boucle1] == 0)
                            break;
                    }
                    if (boucle1 != 0)
                    {
                        try
                        {
                            webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.amblist[boucle].name, 0, boucle1));
                        }
                        catch { webserveritem.strbuilder.Append("??---??"); }
                    }
                    webserveritem.strbuilder.AppendLine(")</option>");
                }
            }
            // AMBCW entries use the valambcw bitmask, shown with the prefix "l" (lower-case L).
            for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.AMBCW; boucle++)
            {
                if (((Program.Config.data_se.userrun.valambcw[0, boucle / 8] & (byte)(1 << (boucle % 8))) != 0) && Program.Config.data_sen.ambcw[boucle].isvalidname())
                {
                    if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.AMBCW) && (Program.Config.eeprom.ihmrun.nb == boucle))
                        webserveritem.strbuilder.Append("<option selected>l");
                    else
                        webserveritem.strbuilder.Append("<option>l");
                    webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                    webserveritem.strbuilder.Append(" (");
                    for (boucle1 = 0; boucle1 < Program.Config.data_sen.ambcw[boucle].name.Length; boucle1++)
                    {
                        if (Program.Config.data_sen.ambcw[boucle].name[boucle1] == 0)
                            break;
                    }
                    if (boucle1 != 0)
                    {
                        try
                        {
                            webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.ambcw[boucle].name, 0, boucle1));
                        }
                        catch { webserveritem.strbuilder.Append("??---??"); }
                    }
                    webserveritem.strbuilder.AppendLine(")</option>");
                }
            }
            // Dynamic scenes use the valscndyn bitmask, shown with the prefix "S".
            for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.SCNDYN; boucle++)
            {
                if (((Program.Config.data_se.userrun.valscndyn[0, boucle / 8] & (byte)(1 << (boucle % 8))) != 0) && Program.Config.data_sen.scndyn[boucle].isvalidname())
                {
                    if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.SCNDYN) && (Program.Config.eeprom.ihmrun.nb == boucle))
                        webserveritem.strbuilder.Append("<option selected>S");
                    else
                        webserveritem.strbuilder.Append("<option>S");
                    webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                    webserveritem.strbuilder.Append(" (");
                    for (boucle1 = 0; boucle1 < Program.Config.data_sen.scndyn[boucle].name.Length; boucle1++)
                    {
                        if (Program.Config.data_sen.scndyn[boucle].name[boucle1] == 0)
                            break;
                    }
                    if (boucle1 != 0)
                    {
                        try
                        {
                            webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.scndyn[boucle].name, 0, boucle1));
                        }
                        catch { webserveritem.strbuilder.Append("??---??"); }
                    }
                    webserveritem.strbuilder.AppendLine(")</option>");
                }
            }
            // Conditions use the valcond bitmask, shown with the prefix "c".
            for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.COND; boucle++)
            {
                if (((Program.Config.data_se.userrun.valcond[0, boucle / 8] & (byte)(1 << (boucle % 8))) != 0) && Program.Config.data_sen.cond[boucle].isvalidname())
                {
                    if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.COND) && (Program.Config.eeprom.ihmrun.nb == boucle))
                        webserveritem.strbuilder.Append("<option selected>c");
                    else
                        webserveritem.strbuilder.Append("<option>c");
                    webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                    webserveritem.strbuilder.Append(" (");
                    for (boucle1 = 0; boucle1 < Program.Config.data_sen.cond[boucle].name.Length; boucle1++)
                    {
                        if (Program.Config.data_sen.cond[boucle].name[boucle1] == 0)
                            break;
                    }
                    if (boucle1 != 0)
                    {
                        try
                        {
                            webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.cond[boucle].name, 0, boucle1));
                        }
                        catch { webserveritem.strbuilder.Append("??---??"); }
                    }
                    webserveritem.strbuilder.AppendLine(")</option>");
                }
            }
            // Condition lists use the valcondlist bitmask, shown with the prefix "C".
            for (boucle = 0; boucle < (int)ControllerConfig.RUNMAX.CONDLIST; boucle++)
            {
                if (((Program.Config.data_se.userrun.valcondlist[0, boucle / 8] & (byte)(1 << (boucle % 8))) != 0) && Program.Config.data_sen.condlist[boucle].isvalidname())
                {
                    if ((Program.Config.eeprom.ihmrun.type == (int)ControllerConfig.RUNTYPE.CONDLIST) && (Program.Config.eeprom.ihmrun.nb == boucle))
                        webserveritem.strbuilder.Append("<option selected>C");
                    else
                        webserveritem.strbuilder.Append("<option>C");
                    webserveritem.strbuilder.Append((boucle + 1).ToString("000"));
                    webserveritem.strbuilder.Append(" (");
                    for (boucle1 = 0; boucle1 < Program.Config.data_sen.condlist[boucle].name.Length; boucle1++)
                    {
                        if (Program.Config.data_sen.condlist[boucle].name[boucle1] == 0)
                            break;
                    }
                    if (boucle1 != 0)
                    {
                        try
                        {
                            webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.condlist[boucle].name, 0, boucle1));
                        }
                        catch { webserveritem.strbuilder.Append("??---??"); }
                    }
                    webserveritem.strbuilder.AppendLine(")</option>");
                }
            }
            // The select is closed only after every section, so an empty configuration still
            // yields a valid select holding just "---".
            webserveritem.strbuilder.AppendLine("</select>");

            // The whole fragment replaces the tag in the page.
            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }

        //Run selection page Post type set handler
        public static bool Webserver_ModuloRun_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            // Handles two post forms. The first is the select itself, where param1 equals the id
            // and param2 is the option text. The second is a field named id + "_" + letter + three
            // digits, for example "<id>_W002". Both launch the chosen program the same way.
            string lname;
            ushort lnb;
            ControllerConfig.CPRUN lruntype;
            // Select-form branch: the browser sends the option text because the options carry no
            // value attribute.
            if (param1.Equals(webserveritem.IdString))
            {
                lname = param2;
                // The "---" entry stops any run by storing type OFF with index 0.
                if (lname == "---")
                {
                    lruntype.type = (int)ControllerConfig.RUNTYPE.OFF;
                    lruntype.nb = 0;
                }
                else
                {
                    try
                    {
                        try
                        {
                            // Takes the three characters after the type letter. "Y001 (Calendrier
                            // annuel)" gives 1 and "M012 (x)" gives 12. Text that is too short or
                            // not numeric throws, and the request is consumed without any change.
                            lnb = ushort.Parse(lname.Substring(1, 3));
                        }
                        catch (Exception) { return true; }
                        // Zero is rejected because the displayed numbers start at 1; subtracting 1
                        // from 0 would wrap the ushort.
                        if (lnb == 0)
                            return true;
                        // Converts back to the 0-based array index, so "M012" becomes nb 11.
                        lnb = (ushort)(lnb - 1);
                        lruntype.nb = (byte)lnb;
                        // The first character decides the run type through
                        // Webserver_XmlvalueToRuntypeConvert; any exception from this block also
                        // ends the request unchanged.
                        lruntype.type = Webserver_XmlvalueToRuntypeConvert(lname.Substring(0, 1));
                    }
                    catch { return true; }
                }
                // When moni_runcmdenable returns 0 for the requested program, the request is
                // consumed and neither the stored choice nor the running program changes.
                if (Monitor.moni_runcmdenable(ref lruntype) == 0)
                    return true;
                // The accepted choice becomes the stored interface run before the monitor is
                // started on it, then it is persisted to file at the end.
                Program.Config.eeprom.ihmrun = lruntype;
                Monitor.moni_runcmd(ref Program.Config.eeprom.ihmrun, ref Monitor.MONIdata.dayrunning.def[0], false);
                // The running-day counter is reset to 0 after the new run command so the monitor
                // starts on the first entry.
                Monitor.MONIdata.daynbrunning = 0;
                Monitor.moni_calminhandle(ref Program.Config.eeprom.ihmrun);
                Program.Config.eeprom.writetofile();

                // Launching a program also does what the restart handler does: it disables the
                // timer and sets Modulo_enable to 1.
                timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                Modulo_enable = 1;
                return true;
            }
            // Field-name branch. With an id of length n, character n must be "_", character n+1 is
            // the type letter and characters n+2 to n+4 are the 1-based number.
            if (param1.StartsWith(webserveritem.IdString))
            {
                try
                {
                    // Any other separator, or a name too short for Substring, ends the request
                    // without change.
                    if (param1.Substring(webserveritem.IdString.Length, 1) != "_")
                        return true;
                    try
                    {
                        lnb = ushort.Parse(param1.Substring(webserveritem.IdString.Length + 2, 3));
                    }
                    catch { return true; }
                    // Same 1-based rule as the select branch: 0 is refused and the rest is
                    // decremented, so "_C001" gives index 0.
                    if (lnb == 0)
                        return true;
                    lnb = (ushort)(lnb - 1);
                    lruntype.nb = (byte)lnb;
                    lruntype.type = Webserver_XmlvalueToRuntypeConvert(param1.Substring(webserveritem.IdString.Length + 1, 1));
                }
                catch { return true; }
                // Same acceptance check and launch sequence as the select branch, ending with the
                // timer disabled and Modulo_enable set to 1.
                if (Monitor.moni_runcmdenable(ref lruntype) == 0)
                    return true;
                Program.Config.eeprom.ihmrun = lruntype;
                Monitor.moni_runcmd(ref lruntype, ref Monitor.MONIdata.dayrunning.def[0], false);
                Monitor.MONIdata.daynbrunning = 0;
                Monitor.moni_calminhandle(ref Program.Config.eeprom.ihmrun);
                Program.Config.eeprom.writetofile();

                timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                Modulo_enable = 1;
                return true;
            }
			// Neither the exact id nor the id prefix matched, so the field belongs to another
			// handler.
			return false;
		}

        /// <summary>
        /// Builds the ambiance picker, which submits its form as soon as the choice changes. Option
        /// values here are the 0-based index in three digits ("000" for the first), unlike the
        /// 1-based labels of the run list. A blank option with value -1 stands for no selection and
        /// is selected while ambselect is negative.
        /// </summary>
        public static bool Webserver_ModuloSelAmb_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
            // la valeur des balises est le sous-arbre complet qui sera injecté dans le fragment HTML
            if (!e.BaliseId.Equals(webserveritem.IdString))
                return false;
            // Rendering this tag re-arms the timer at TIMERTEMPO_MS, the same period the stop
            // handlers set.
            timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
            webserveritem.strbuilderinit();
            webserveritem.strbuilder.Append("<select name=\"").Append(e.BaliseId).AppendLine("\" onChange=\"this.form.submit()\">");
            if (ambselect <0)
                webserveritem.strbuilder.Append("<option selected value=\"-1\"></option>");
            else
                webserveritem.strbuilder.Append("<option value=\"-1\"></option>");
            for (int boucle = 0; boucle < (int)ControllerConfig.RUNMAX.AMBPGM; boucle++)
            {
                // Only the name check gates an entry here; the valamb bitmask used by the run list
                // is not consulted.
                if (Program.Config.data_sen.amb[boucle].isvalidname())
                {
                    if (boucle == ambselect)
                        webserveritem.strbuilder.Append("<option selected value=\"");
                    else
                        webserveritem.strbuilder.Append("<option value=\"");
                    // The value is the raw index, so entry 4 posts "004".
                    webserveritem.strbuilder.Append(boucle.ToString("000"));
                    // The visible text is a space followed by the name bytes up to the first zero,
                    // with the same "??---??" fallback on decode failure.
                    webserveritem.strbuilder.Append("\"> ");
                    int boucle1;
                    for (boucle1 = 0; boucle1 < Program.Config.data_sen.amb[boucle].name.Length; boucle1++)
                    {
                        if (Program.Config.data_sen.amb[boucle].name[boucle1] == 0)
                            break;
                    }
                    if (boucle1 != 0)
                    {
                        try
                        {
                            webserveritem.strbuilder.Append(Encoding.UTF8.GetString(Program.Config.data_sen.amb[boucle].name, 0, boucle1));
                        }
                        catch { webserveritem.strbuilder.Append("??---??"); }
                    }
                    webserveritem.strbuilder.AppendLine("</option>");
                }
            }
            webserveritem.strbuilder.AppendLine("</select>");

            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }

        /// <summary>
        /// Emits one table row per projector enabled in the selected ambiance. When no ambiance is
        /// selected (ambselect negative) it returns true without setting BaliseText.
        /// </summary>
        public static bool Webserver_ModuloSetAmb_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
            // la valeur des balises est le sous-arbre complet qui sera injecté dans le fragment HTML
            if (!e.BaliseId.Equals(webserveritem.IdString))
                return false;
            if (ambselect < 0)
                return true;
            // Like the picker, rendering re-arms the timer at TIMERTEMPO_MS.
            timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);

            webserveritem.strbuilderinit();
            webserveritem.strbuilder.Append("<TABLE BORDER=\"0\" CELLPADDING=\"0\" CELLSPACING=\"0\" WIDTH=\"500px\" ALIGN=\"CENTER\" style=\"border-collapse\">");
            // Projector boucle is enabled when bit boucle%8 of projvalid[boucle/8] matches
            // CP_mask8bitsOn; projector 9, for example, reads byte 1 at mask index 1.
            for (int boucle = 0; boucle < ControllerConfig.CPPROJ_NB; boucle++)
            {
                if ((Program.Config.data.CPamb[ambselect].projvalid[boucle/8] & ControllerConfig.CP_mask8bitsOn[boucle%8]) != 0)
                {
                    webserveritem.strbuilder.Append("<TR>");
                    webserveritem.strbuilder.Append("<TD width=\"100px\">");
                    // The first cell holds the projector's name as formatted by WebserverNamestr.
                    webserveritem.strbuilder.Append(WebserverNamestr(Program.Config.data_sen.proj[boucle]));
                    webserveritem.strbuilder.AppendLine("</TD>");
                    webserveritem.strbuilder.Append("<TD width=\"300px\">");
                    // A slider is drawn only when this projector's type is 0 and
                    // projtypechannelsnb[0] equals 1; other projectors get a row with an empty
                    // second cell.
                    if ((Program.Config.data.CPprojset.projtype[boucle] == 0) && (Program.Config.data.CPprojset.projtypechannelsnb[0] == 1))
                    {
                        // Each slider sits in its own small form posting to Amb.html, so pressing
                        // "Actualise" sends only that projector's value.
                        webserveritem.strbuilder.Append("<form method=\"Post\" action=\"Amb.html\">");
                        // Range 0 to 100 in steps of 1. The field name and id are the item id, "P"
                        // and the two-digit projector index, for example "<id>P07" for projector
                        // 7.
                        webserveritem.strbuilder.Append("<input type=\"range\" min=\"0\" max=\"100\" step=\"1\" width=\"200px\"  name=\"");
                        webserveritem.strbuilder.Append(webserveritem.IdString);
                        webserveritem.strbuilder.Append("P");
                        webserveritem.strbuilder.Append(boucle.ToString("00"));
                        webserveritem.strbuilder.Append("\" id=\"");
                        webserveritem.strbuilder.Append(webserveritem.IdString);
                        webserveritem.strbuilder.Append("P");
                        webserveritem.strbuilder.Append(boucle.ToString("00"));
                        webserveritem.strbuilder.Append("\" value=\"");
                        // The starting position comes from ambprojvalue at the projector's index.
                        webserveritem.strbuilder.Append(ambprojvalue[boucle].ToString());
                        // AffRangeDiv receives the slider's id and value on both change and input.
                        webserveritem.strbuilder.Append("\" onchange=\"AffRangeDiv(this.id, this.value)\"  oninput=\"AffRangeDiv(this.id, this.value)\"/>");
                        // The span's id is the slider id plus "div", for example "<id>P07div", and
                        // it shows the current value next to the slider.
                        webserveritem.strbuilder.Append("<span style=\"margin-left:10px\" id=\"");
                        webserveritem.strbuilder.Append(webserveritem.IdString);
                        webserveritem.strbuilder.Append("P");
                        webserveritem.strbuilder.Append(boucle.ToString("00"));
                        webserveritem.strbuilder.Append("div\" >");
                        webserveritem.strbuilder.Append(ambprojvalue[boucle].ToString());
                        // This branch closes its own cell and opens a third cell for the submit
                        // button; the shared "</TD>" below then closes that third cell.
                        webserveritem.strbuilder.Append("</span></TD>");
                        webserveritem.strbuilder.Append("<TD align=\"left\"><input value=\"Actualise\" type=\"submit\"></form>");
                    }
                    webserveritem.strbuilder.AppendLine("</TD>");
                    webserveritem.strbuilder.AppendLine("</TR>");
                }
            }
            webserveritem.strbuilder.AppendLine("</TABLE>");
            // The table is always closed, even when no projector is enabled, giving an empty
            // table.
            e.BaliseText = webserveritem.strbuilder.ToString();
               return true;
        }

        /// <summary>
        /// Shows the system date as dd/MM/yyyy. Level 0 users get plain text; other levels get a
        /// text input with the datepicker class, posted back to Webserver_PXADate_OnPostRequest
        /// under the same tag id.
        /// </summary>
        public static bool Webserver_PXADate_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
            // la valeur des balises est le sous-arbre complet qui sera injecté dans le fragment HTML



            if (!e.BaliseId.Equals(webserveritem.IdString))
                return false;
            webserveritem.strbuilderinit();
            if (Userlevel == 0)
            {
                // The plain-text path returns before anything is appended to the builder.
                e.BaliseText = Station.datesys.ToString("dd/MM/yyyy");
                return true;
            }
            webserveritem.strbuilder.Append("<input type=\"text\" name=\"");
            webserveritem.strbuilder.Append(e.BaliseId);
            webserveritem.strbuilder.Append("\" class=\"datepicker\" value=\"");
            webserveritem.strbuilder.Append(Station.datesys.ToString("dd/MM/yyyy"));
            webserveritem.strbuilder.Append("\">");
            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }

        /// <summary>
        /// Shows the system time. Level 0 users get the short time string; other levels get a form
        /// with two selects named id + "_HOUR" and id + "_MIN", each submitting the form on change.
        /// </summary>
        public static bool Webserver_PXATime_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
            // la valeur des balises est le sous-arbre complet qui sera injecté dans le fragment HTML
            if (!e.BaliseId.Equals(webserveritem.IdString))
                return false;
            // Copies Station.datesys into the static date through a file-time round trip;
            // Webserver_PXATime_OnPostRequest later reads that field in its minute case.
            date = DateTime.FromFileTime(Station.datesys.ToFileTime());
            int boucle;
            if (Userlevel == 0)
            {
                e.BaliseText = date.ToShortTimeString();
                return true;
            }
            webserveritem.strbuilderinit();
            webserveritem.strbuilder.Append("<form action=\"\" method=\"post\"><select name=\"");
            webserveritem.strbuilder.Append(e.BaliseId).Append("_HOUR").AppendLine("\" onChange=\"this.form.submit()\">");
            // Hours 00 to 23, each value and label in two digits; the current hour is
            // pre-selected.
            for (boucle = 0; boucle < 24; boucle++)
            {
                if (date.Hour == boucle)
                    webserveritem.strbuilder.Append("<option selected value=\"");
                else
                    webserveritem.strbuilder.Append("<option value=\"");
                webserveritem.strbuilder.Append(boucle.ToString("00"));
                webserveritem.strbuilder.Append("\"> ");
                webserveritem.strbuilder.Append(boucle.ToString("00"));
                webserveritem.strbuilder.AppendLine("</option>");
            }
            webserveritem.strbuilder.AppendLine("</select>&nbsp;:&nbsp;");
            webserveritem.strbuilder.Append("<select name=\"");
            webserveritem.strbuilder.Append(e.BaliseId).Append("_MIN").AppendLine("\" onChange=\"this.form.submit()\">");
            // Minutes 00 to 59, built the same way, with the current minute pre-selected.
            for (boucle = 0; boucle <= 59; boucle++)
            {
                if (date.Minute == boucle)
                    webserveritem.strbuilder.Append("<option selected value=\"");
                else
                    webserveritem.strbuilder.Append("<option value=\"");
                webserveritem.strbuilder.Append(boucle.ToString("00"));
                webserveritem.strbuilder.Append("\"> ");
                webserveritem.strbuilder.Append(boucle.ToString("00"));
                webserveritem.strbuilder.AppendLine("</option>");
            }
            webserveritem.strbuilder.AppendLine("</select></form>");

            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }
        

        //Time page Post type set handler
        public static bool Webserver_PXATime_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            int ltime;
            if (!param1.StartsWith(webserveritem.IdString))
                return false;
            // The case labels are fixed strings, so they only match when the tag id is
            // "MODULO_TIME" and the select names are built from it.
            switch (param1)
            {
                case "MODULO_TIME_HOUR":
                    // Starts from the current system time and shifts it by the difference in
                    // hours. From 14:25:37, posting "09" adds -5 hours, staging 09:25:37 in date
                    // only.
                    date = Station.datesys;
                    try
                    {
                        ltime = int.Parse(param2);
                    }
                    catch (Exception E)
                    {
                        // A non-numeric value is logged to the console and the request is consumed
                        // without change.
                        Console.Write("Webserver String to Time conversion problem" + E.ToString());
                        return true;
                    }
                    // Values outside 0–23 are ignored silently and the case still returns true.
                    if ((ltime >= 0) && (ltime < 24))
                    {
                        date = date.AddHours(ltime - Station.datesys.Hour);
                    }
                    break;
                case "MODULO_TIME_MIN":
                    try
                    {
                        ltime = int.Parse(param2);
                    }
                    catch (Exception E)
                    {
                        Console.Write("Webserver String to Time conversion problem" + E.ToString());
                        return true;
                    }
                    // Values outside 0–59 leave both date and the system time unchanged.
                    if ((ltime >= 0) && (ltime <= 59))
                    {
                        // Adds the minute difference to the staged date. Continuing the example,
                        // posting "40" while datesys still reads 14:25 adds 15 minutes to
                        // 09:25:37, giving 09:40:37.
                        date = date.AddMinutes(ltime - Station.datesys.Minute);
                        Station.datesys = date;
                        // Seconds are then removed, so the committed time is 09:40:00.
                        date = Station.datesys.AddSeconds(-Station.datesys.Second);
                        
                        // on calcule les éphémérides et on remplace !!!
                        Station.datesys = date;
                        // Once the new time is in Station.datesys, it is written to the RTC,
                        // passed to date_chgthivetemaj, and astrocalc recomputes suntime from it;
                        // these calls use the committed value.
                        RTC.SetTime(Station.datesys);
                        Program.Config.eeprom.date_chgthivetemaj(ref Program.Config);
                        astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
                    }
                    break;
                default: break;
            }
            return true;
        }

        /// <summary>
        /// Replaces the calendar date while keeping the current hour and minute; seconds are
        /// dropped. An empty post returns false, and any parsed post returns true.
        /// </summary>
        public static bool Webserver_PXADate_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
        {
            String ldatestr;
            if (!param1.Equals(webserveritem.IdString))
                return false;
            ldatestr = param2;
            if (ldatestr == "")
                return false;
            try
            {
                DateTime activeday;
                // The current time is captured before Station.datesys is overwritten, because the
                // parsed date carries no time of day.
                activeday = DateTime.FromFileTime(Station.datesys.ToFileTime());

                // Convert.ToDateTime parses with the current culture's format. If parsing throws,
                // the exception skips the assignment, so Station.datesys, the RTC and suntime are
                // left unchanged and the error is only logged.
                Station.datesys = System.Convert.ToDateTime(ldatestr);
                // The hour and minute are re-added to the parsed date's own time of day (midnight
                // for a date-only string). From 14:25:37, a new date becomes that day at 14:25:00.
                Station.datesys = Station.datesys.AddHours(activeday.Hour);
                Station.datesys = Station.datesys.AddMinutes(activeday.Minute);
                // on calcule les éphémérides et on remplace !!!
                RTC.SetTime(Station.datesys);
                // Same follow-up as the time handler: date_chgthivetemaj is called and astrocalc
                // recomputes suntime from the new date.
                Program.Config.eeprom.date_chgthivetemaj(ref Program.Config);
                astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
            }
            catch (Exception E)
            {
                Console.Write("Webserver String to Date conversion problem" + E.ToString());
            }
            return true;
        }


        /// <summary>
        /// Shows the tail of the tag id only to users with a high enough level. For a tag
        /// "&lt;id&gt;2_Settings", "Settings" appears when Userlevel is 2 or more.
        /// </summary>
        public static bool Webserver_Text_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
			ushort level;
			// la valeur des balises est le sous-arbre complet qui sera injecté dans le fragment HTML
			if (!e.BaliseId.StartsWith(webserveritem.IdString))
				return false;
			// Analyse la balise de la forme Userlevel_0_VALEUR
			// Si le level est suffisant on affiche la VALEUR
			// Sinon on n'affiche rien
			// Si le level n'est pas géré (caractères non numériques): on n'affiche rien
            try
            {
                // The level is the single character right after the id prefix; anything
                // unparseable consumes the tag and leaves BaliseText unset.
                level = ushort.Parse(e.BaliseId.Substring(webserveritem.IdString.Length, 1));
            }
            catch { return true; }
            // Levels above 3 are treated as unmanaged and show nothing.
            if (level > 3)
                return true;
            string xstr;
            try
            {
                xstr = e.BaliseId.Substring(webserveritem.IdString.Length + 1, 1);
            }
            catch { return true; }
            if (xstr != "_")
                return true;
            try
            {
                // Everything after the underscore is the text shown, including any further
                // underscores.
                xstr = e.BaliseId.Substring(webserveritem.IdString.Length + 2);
            }
            catch { return true; }
            // When the level is too low, BaliseText is simply not assigned.
            if (Userlevel >= level)
				e.BaliseText = xstr;
            return true;
		}

		//Webserver_RunStop handlers
		public static bool Webserver_RunStop_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, OnBaliseFoundEventArgs e)
		{
			// la valeur des balises est le sous-arbre complet qui sera injecté dans le fragment HTML
			if (!e.BaliseId.Equals(webserveritem.IdString))
				return false;
			// Rendering this tag alone stops the application: Modulo_enable becomes 0 and the
			// timer is armed at TIMERTEMPO_MS, with no post needed.
			e.BaliseText = "Applicatif stopp&eacute;";
			timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
			Modulo_enable = 0;
			return true;
		}

		//Webserver_RunStop type set handler
		public static bool Webserver_RunStop_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
		{
            if (!param1.Equals(webserveritem.IdString))
				return false;
            // The posted form does the same as the tag handler and arms the timer at
            // TIMERTEMPO_MS.
            timer.Change(TIMERTEMPO_MS, TIMERTEMPO_MS);
			Modulo_enable = 0;
			return true;
		}

		//Webserver_RunRestart handlers
		public static bool Webserver_RunRestart_OnBaliseFound(Webserverpgm.WebserverItem webserveritem, OnBaliseFoundEventArgs e)
		{
			// la valeur des balises est le sous-arbre complet qui sera injecté dans le fragment HTML
            if (!e.BaliseId.Equals(webserveritem.IdString))
				return false;
			// The restart tag shows nothing, but rendering it disables the timer and sets
			// Modulo_enable to 1.
			e.BaliseText = "";
            timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			Modulo_enable = 1;
			return true; 
		}

		//Webserver_RunRestart type set handler
		public static bool Webserver_RunRestart_OnPostRequest(Webserverpgm.WebserverItem webserveritem, string param1, string param2)
		{
			if (!param1.Equals(webserveritem.IdString))
				return false;
			// The restart post does the same as rendering the restart tag: the timer is disabled
			// and Modulo_enable is set to 1.
			timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			Modulo_enable = 1;
			return true;
		}
    }
    
}
