using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using FenvoVik;
using Plant;

namespace SelroVik
{
    public partial class Webserverpgm
    {
        /// <summary>
        /// Placed under \FlashDisk\www\, so the web server can send it as a download.
        /// </summary>
        private static string pathFlashConfXmlFile = "\\FlashDisk\\www\\ModuloConf.xml";
        /// <summary>
        /// Tab-separated lines under the web root, sent by the web server as
        /// application/vnd.ms-excel.
        /// </summary>
        private static string pathCaptRVBLogFile = "\\FlashDisk\\www\\CaptRVB.xls";
        /// <summary>
        /// Logging starts off; RestartLogFile sets this flag and StopLogFile clears it.
        /// </summary>
        private static bool captrvb_logenabled = false;

        //Webserver_Xmldata type set handler : MODULO_XMLDATA_EXPORT / MODULO_XMLDATA_IMPORT
        public static bool Webserver_Xmldata_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            // Prefix match; the rest picks the action, so with IdString "X_" the value "X_IMPORT"
            // gives "IMPORT".
            if (!param1.StartsWith(webserveritem.IdString)) return false;
            switch (param1.Substring(webserveritem.IdString.Length))
            {
                case "EXPORT":
                    return loadfromSystemCPclass();
                case "IMPORT":
                    // Cleared first, so nodes from an earlier load do not mix with the file being
                    // read.
                    xmldata.XDoc.RemoveNodes();
                    xmldata.openFromFile(pathFlashXmlFile);
                    // Without a MODULO root, nothing is copied into Program.Config.
                    if (xmldata.XDoc.Element("MODULO") == null) return false;
                    xmldata.reinitToCPclass(ref Program.Config);
                    try
                    {
                        loadtoCPandSystemfile();
                    }
                    catch
                    {
                        // écriture échouée : la boucle principale relit CP.dat et refuse un fichier incomplet
                        ControllerConfig.dataenabled = false;
                        // Program.Config already holds the imported values at this point.
                        return false;
                    }
                    return true;
            }
            return false;
        }

        //Webserver_Xmldataconf type set handler : MODULO_XMLDATACONF_EXPORT / MODULO_XMLDATACONF_IMPORT
        public static bool Webserver_Xmldataconf_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            if (!param1.StartsWith(webserveritem.IdString)) return false;
            switch (param1.Substring(webserveritem.IdString.Length))
            {
                case "EXPORT":
                    // Exported only when the working configuration opens and is enabled.
                    if (!XML.ModuloConfOpen() || !XML.ModuloConfIsenabled()) return false;
                    XML.XDocConf.Save(pathFlashConfXmlFile);
                    return true;
                case "IMPORT":
                    if (!File.Exists(pathFlashConfXmlFile)) return false;
                    // The working file is overwritten before it is checked; if the check fails,
                    // the copy stays but Ethernet parameters and passwords are not applied.
                    File.Copy(pathFlashConfXmlFile, XML.pathConfXmlFile, true);
                    if (!XML.ModuloConfOpen() || !XML.ModuloConfIsenabled()) return false;
                    XML.ModuloConfEthernetparamsApply();
                    XML.ModuloConfSystemPwdsApply();
                    return true;
            }
            return false;
        }

        //Webserver_Xmldata_RAZCounters type set handler
        public static bool Webserver_Xmldata_RAZCounters_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            // Exact match, unlike the EXPORT/IMPORT handlers.
            if (!param1.Equals(webserveritem.IdString)) return false;
            Program.counters.RAZ();
            // Saved right after the reset, so the zeroed counters persist.
            Program.counters.loadtofile();
            return true;
        }

        /// <summary>
        /// Reads from the memory bank 0 of the first DALI sensor of the project (line 1) the parameter
        /// count and the parameters 1..4 (DALICAPT_OFFSETMEM0_PARAMNB..PARAM4): values[0] count,
        /// values[1..3] the colours, values[4] the temperature. False when no sensor answers.
        /// </summary>
        private static bool captrvb_read(byte[] values)
        {
            byte adr = 0;
            int i;
            // Takes the first sensor entry with a non-zero address; 0 means no sensor anywhere.
            for (i = 0; i < ControllerConfig.CPDALI_CAPT_NB && adr == 0; i++)
                adr = Program.Config.data.CPdalicaptarray.cpdalicapt[i].adr;
            // Valid addresses run 1..CPDALI_BAL_NB, then become 0-based.
            if (adr == 0 || adr > ControllerConfig.CPDALI_BAL_NB) return false;
            adr--;
            dalidatasend[0] = 0xC300;                                               // DTR1 = banc 0
            dalidatasend[1] = (ushort)(0xA300 | Ihm.DALICAPT_OFFSETMEM0_PARAMNB);   // DTR = offset
            for (i = 0; i < 5; i++)
                dalidatasend[2 + i] = (ushort)(((adr + adr + 1) << 8) | Dali.DALI_READ_MEMORYLOCATION);      // read memory, DTR+1
            Daliweb.readDALI_data(1, dalidatasend, ref dalidatarec, 7);
            for (i = 0; i < 5; i++)
            {
                // Only words from 0xFF00 up count as answers, and the value is the low byte
                // (0xFF2A gives 42); one missing answer fails the whole read.
                if (dalidatarec[2 + i] < 0xFF00) return false;
                values[i] = (byte)dalidatarec[2 + i];
            }
            return true;
        }

        private static void captrvb_logline()
        {
            byte[] values = new byte[5];
            if (!captrvb_read(values)) return;
            // Writes date, R, G, B and temperature, tab-separated; nothing is written when the
            // sensor does not answer.
            File.AppendAllText(pathCaptRVBLogFile, Station.datesys.ToString("dd/MM/yyyy HH:mm") + "\t" + values[1] + "\t" + values[2] + "\t" + values[3] + "\t" + values[4] + "\r\n");
        }

        // appele par la boucle principale une fois par minute
        public static void Webserver_CaptRVB_LogMinute()
        {
            // Does nothing while logging is off.
            if (captrvb_logenabled) captrvb_logline();
        }

        public static bool Webserver_CaptRVB_Values_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            if (!param1.Equals(webserveritem.IdString)) return false;
            byte[] values = new byte[5];
            if (!captrvb_read(values)) return false;
            // Sends only the colours; the count and the temperature are not included.
            xmlajaxanswer.XDoc.Root.Add(new XElement("RVB", new XAttribute("R", values[1]), new XAttribute("V", values[2]), new XAttribute("B", values[3])));
            return true;
        }

        public static bool Webserver_CaptRVB_TempExt_OnBaliseFound(WebserverItem webserveritem, OnBaliseFoundEventArgs e)
        {
            if (!e.BaliseId.Equals(webserveritem.IdString)) return false;
            byte[] values = new byte[5];
            // "---" when the sensor does not answer; the marker still counts as handled.
            e.BaliseText = captrvb_read(values) ? values[4].ToString() : "---";
            return true;
        }

        public static bool Webserver_CaptRVB_RestartLogFile_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            if (!param1.Equals(webserveritem.IdString)) return false;
            // The file is emptied before minute logging is switched on.
            File.WriteAllText(pathCaptRVBLogFile, "");
            captrvb_logenabled = true;
            return true;
        }

        public static bool Webserver_CaptRVB_ManualLogFile_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            if (!param1.Equals(webserveritem.IdString)) return false;
            // Logs one line whatever the state of the flag.
            captrvb_logline();
            return true;
        }

        public static bool Webserver_CaptRVB_StopLogFile_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            if (!param1.Equals(webserveritem.IdString)) return false;
            // Only stops minute logging; the file keeps its lines.
            captrvb_logenabled = false;
            return true;
        }

        public static bool Webserver_CaptRVB_RazLogFile_OnPostRequest(WebserverItem webserveritem, string param1, string param2)
        {
            if (!param1.Equals(webserveritem.IdString)) return false;
            // Empties the file without changing the logging flag.
            File.WriteAllText(pathCaptRVBLogFile, "");
            return true;
        }
    }
}
