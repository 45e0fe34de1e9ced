/*
 * Serves the device's web pages by filling template tags and answering form posts through
 * WebserverItem entries registered in Init_WebserverData, each with an id string and up to three
 * callbacks. A tag arrives in CDPP_OnBaliseFound, which offers it to the first-pass callbacks on
 * the caller's thread. If none of them claims it, the caller waits until
 * CDPP_OnBaliseFound_handler runs the second-pass callbacks. A post takes the same handoff:
 * CDPP_OnPostRequest parks the request in a static slot and waits while CDPP_OnPostRequesthandler
 * sends each key=value pair to the post callbacks and writes an XML answer file. A volatile flag
 * and a lock object, shared by each caller/handler pair, carry this handoff.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using FenvoVik;
using Plant;


namespace SelroVik
{
    public partial class Webserverpgm
    {
        /// <summary>
        /// Appended to the text built for the MODULO_DISPLAY_VERSION tag.
        /// </summary>
        private const string versionstr = "1.33c";
        private const int TIMERTEMPO_MS = 60000;
        /// <summary>
        /// Sets the length of both dalidatasend and dalidatarec.
        /// </summary>
        private const int DALIDATASEND_MAXNB = 32;

        private static string XEltstr;
        private static DateTime date;

        /// <summary>
        /// The single slot through which CDPP_OnPostRequest passes a request to
        /// CDPP_OnPostRequesthandler. Null means the request had no parameters, and the handler
        /// then answers "PB SERVER".
        /// </summary>
        private static OnPostRequestEventArgs m_OnPostRequestEventArgs;
        /// <summary>
        /// The tag currently being resolved. Callbacks report their result by writing BaliseText
        /// into this object, and the waiting caller then reads it from its own reference.
        /// </summary>
        private static OnBaliseFoundEventArgs m_OnBaliseFoundEventArgs;

        /// <summary>
        /// Order matters: both dispatch loops stop at the first callback that returns true, so
        /// earlier entries win over later ones. The list is only ever appended to, so each call of
        /// Init_WebserverData adds the full set again.
        /// </summary>
        private static List<WebserverItem> htxItems = new List<WebserverItem>();
        /// <summary>
        /// Created disarmed, with neither a due time nor a period, so it fires only after a Change
        /// call arms it.
        /// </summary>
        private static Timer timer = new Timer(WebserverTimercallback, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        /// <summary>
        /// Set back to 1 each time WebserverTimercallback fires.
        /// </summary>
        public static int Modulo_enable = 1;
        // Niveau d'accès propre à chaque client (adresse de la requête en cours), 0 au départ
        private static Dictionary<string, byte> Userlevels = new Dictionary<string, byte>();
        /// <summary>
        /// Both the getter and the setter key on WebServer.CDPP.Client at the moment of the call,
        /// so the value depends on which request is being served. A null client shares the ""
        /// entry.
        /// </summary>
        private static byte Userlevel
        {
            // TryGetValue leaves level at its default on a miss. Reading never adds an entry; only
            // the setter does.
            get { byte level; Userlevels.TryGetValue(WebServer.CDPP.Client ?? "", out level); return level; }
            set { Userlevels[WebServer.CDPP.Client ?? ""] = value; }
        }
        private static byte Userleveltemp = 0;

        /// <summary>
        /// One entry per index below ControllerConfig.CPDALI_BAL_NB, with a Dali1 and a Dali2 copy
        /// of each table. Init_WebserverData sets the group tables to 0x0100 and the NOK tables to
        /// 0. The remaining tables keep their zero defaults.
        /// </summary>
        private static ushort[] Dali1_groupsadr = new ushort[ControllerConfig.CPDALI_BAL_NB];
        private static ushort[] Dali2_groupsadr = new ushort[ControllerConfig.CPDALI_BAL_NB];
        private static byte[] Dali1_setgroupsadr = new byte[ControllerConfig.CPDALI_BAL_NB];
        private static byte[] Dali2_setgroupsadr = new byte[ControllerConfig.CPDALI_BAL_NB];
        private static ushort[] Dali1_NOKvalueadr = new ushort[ControllerConfig.CPDALI_BAL_NB];
        private static ushort[] Dali2_NOKvalueadr = new ushort[ControllerConfig.CPDALI_BAL_NB];
        private static byte[] Dali1_setNOKvalueadr = new byte[ControllerConfig.CPDALI_BAL_NB];
        private static byte[] Dali2_setNOKvalueadr = new byte[ControllerConfig.CPDALI_BAL_NB];
        private static ushort[] Dali1_PhysMinvalueadr = new ushort[ControllerConfig.CPDALI_BAL_NB];
        private static ushort[] Dali2_PhysMinvalueadr = new ushort[ControllerConfig.CPDALI_BAL_NB];
        private static string[] Dali1_Idcapteursstr = new string[ControllerConfig.CPDALI_BAL_NB];
        private static byte Dali_changeadr_initialadr = 0xFF;
        private static byte Dali_changeadr_newadr = 0xFF;
        private static byte Dali_changeadr_action = 0;
        private static ushort[] dalidatasend = new ushort[DALIDATASEND_MAXNB];
        private static ushort[] dalidatarec = new ushort[DALIDATASEND_MAXNB];

        /// <summary>
        /// Reused for every post answer. CDPP_OnPostRequesthandler empties its root each time
        /// instead of building a new document.
        /// </summary>
        private static XML xmlajaxanswer = new XML();
        private static XML xmldata = new XML();
        /// <summary>
        /// Rewritten after every handled post. Modulo.xml below is written by
        /// loadfromSystemCPclass.
        /// </summary>
        private static string pathAjaxFile = "\\FlashDisk\\www\\Ajax.xml";
        private static string pathFlashXmlFile = "\\FlashDisk\\www\\Modulo.xml";

        /// <summary>
        /// One shared reassembly buffer for all clients. WebserverTruncdata.check reads this static
        /// instance rather than its own fields.
        /// </summary>
        private static WebserverTruncdata truncdata = new WebserverTruncdata();
        private static int truncid, truncix, truncblocsnb, truncoffset;
        private static int ambselect = -1;
        private static byte[] ambprojvalue = new byte[ControllerConfig.CPPROJ_NB];

        /// <summary>
        /// Guards m_OnBaliseFoundEventArgs and its flag between CDPP_OnBaliseFound and
        /// CDPP_OnBaliseFound_handler.
        /// </summary>
        private static object Webserver_OnBaliseFound_locker = new object();
        /// <summary>
        /// Guards m_OnPostRequestEventArgs and its flag between CDPP_OnPostRequest and
        /// CDPP_OnPostRequesthandler.
        /// </summary>
        private static object Webserver_CDPP_OnPostRequest_locker = new object();
        private static object Webserver_CDPP_OnPostRequest_callers_locker = new object();
        /// <summary>
        /// Each flag is set to 1 by a caller and cleared to 0 once the work is done. Callers poll
        /// them outside the locks every 4 ms. Volatile makes each pass of the wait loop read the
        /// current value.
        /// </summary>
        private static volatile int CDPP_OnBaliseFound_datatohandle = 0;
        private static volatile int CDPP_OnPostRequest_datatohandle = 0;
		
		
        /// <summary>
        /// Copies Program.Config into xmldata and writes it to Modulo.xml, deleting any existing
        /// file first. The result is whatever saveToFile reports.
        /// </summary>
        private static bool loadfromSystemCPclass() {
            xmldata.editFromCPclass(ref Program.Config);

            if (File.Exists(pathFlashXmlFile) != false) File.Delete(pathFlashXmlFile);
            return xmldata.saveToFile(pathFlashXmlFile);
        }
        
        /// <summary>
        /// Runs the opposite direction to loadfromSystemCPclass: XML into the Config class, then
        /// into its data arrays, then into the flash config file written from those arrays. That is
        /// why cpdataarraysFromclass must run before fileFromcparrays. It then sets the two
        /// ControllerConfig flags and issues a run command.
        /// </summary>
        private static void loadtoCPandSystemfile() {
            xmldata.loadToCPclass(ref Program.Config);
            Program.Config.cpdataarraysFromclass();
            Program.Config.fileFromcparrays(ControllerConfig.pathFlashConfFile);
            ControllerConfig.dataenabled = false;
            ControllerConfig.datadownloadednewfile = true;
            
            // Clears the stored run type before it is passed to moni_runcmd.
            Program.Config.eeprom.ihmrun.type = 0;
            Monitor.moni_runcmd(ref Program.Config.eeprom.ihmrun, ref Monitor.MONIdata.dayrunning.def[0], false);
        }
		
		
        /// <summary>
        /// Puts the DALI tables in their starting state and registers every item; it always returns
        /// 0. Constructor slots, in order: a first-pass tag callback run by CDPP_OnBaliseFound, a
        /// second-pass tag callback run by CDPP_OnBaliseFound_handler, and a post callback run by
        /// CDPP_OnPostRequesthandler. Null skips that stage.
        /// </summary>
        public static int Init_WebserverData() {
		
            for (int i = 0; i < ControllerConfig.CPDALI_BAL_NB; i++) {
                Dali1_groupsadr[i] = 0x0100;
                Dali1_NOKvalueadr[i] = 0;
				Dali1_Idcapteursstr[i] = null;

                Dali2_groupsadr[i] = 0x0100;
                Dali2_NOKvalueadr[i] = 0;
            }

            // First in the list and matched by prefix. Webserver_Display_OnBaliseFound returns
            // true for any id starting with MODULO_DISPLAY_, so no later item ever sees such an
            // id.
            htxItems.Add(new WebserverItem("MODULO_DISPLAY_", Webserver_Display_OnBaliseFound, null, null));
            htxItems.Add(new WebserverItem("DISPLAY_LEVEL", Webserver_DisplayLevel_OnBaliseFound, null, null));
			htxItems.Add(new WebserverItem("USER_LEVEL", Webserver_UserLevel_OnBaliseFound, null, null));
            htxItems.Add(new WebserverItem("TEXT_LVL", Webserver_Text_OnBaliseFound, null, null));
            // Items with a first-pass callback are resolved on the requesting thread. Items that
            // only fill the second slot, such as the next one, make the caller wait for the
            // handler.
            htxItems.Add(new WebserverItem("SELECT_USER_LEVEL", Webserver_SelectUserLevel_OnBaliseFound, null, Webserver_SelectUserLevel_OnPostRequest));
            htxItems.Add(new WebserverItem("SET_USER_LEVEL_PWD", null, Webserver_SelectUserLevelPwd_OnBaliseFound, Webserver_SelectUserLevelPwd_OnPostRequest));

            htxItems.Add(new WebserverItem("RUNSTOP", null, Webserver_RunStop_OnBaliseFound, Webserver_RunStop_OnPostRequest));
            htxItems.Add(new WebserverItem("RUNRESTART", null, Webserver_RunRestart_OnBaliseFound, Webserver_RunRestart_OnPostRequest));

            htxItems.Add(new WebserverItem("MODULO_DATE", null, Webserver_PXADate_OnBaliseFound, Webserver_PXADate_OnPostRequest));
            htxItems.Add(new WebserverItem("MODULO_TIME", null, Webserver_PXATime_OnBaliseFound, Webserver_PXATime_OnPostRequest));
            htxItems.Add(new WebserverItem("MODULO_RUN", null, Webserver_ModuloRun_OnBaliseFound, Webserver_ModuloRun_OnPostRequest));
            // These items have no tag callbacks and only react to posted keys.
            htxItems.Add(new WebserverItem("MODULO_TRUNC", null, null, Webserver_Trunc_OnPostRequest));
            htxItems.Add(new WebserverItem("MODULO_XMLDATA_", null, null, Webserver_Xmldata_OnPostRequest));
            htxItems.Add(new WebserverItem("MODULO_XMLDATACONF_", null, null, Webserver_Xmldataconf_OnPostRequest));
            htxItems.Add(new WebserverItem("MODULO_RAZCOUNTERS", null, null, Webserver_Xmldata_RAZCounters_OnPostRequest));

            // The same callback is registered for both lines. Each call receives its own item, so
            // one method can serve both entries.
            htxItems.Add(new WebserverItem("DALI1_Adr?", null, null, Webserver_Dali_ADR_SetCmd_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI2_Adr?", null, null, Webserver_Dali_ADR_SetCmd_OnPostRequest));


            htxItems.Add(new WebserverItem("DALI1_ACTUALIZE_STATUT_AD", null, null, Webserver_Dali_ActualizeStatuts_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI2_ACTUALIZE_STATUT_AD", null, null, Webserver_Dali_ActualizeStatuts_OnPostRequest));
            // Second-pass only: a page holding these tags waits for CDPP_OnBaliseFound_handler.
            htxItems.Add(new WebserverItem("DALI1_STATUT_ADR", null, Webserver_Dali_Statuts_OnBaliseFound, null));
            htxItems.Add(new WebserverItem("DALI2_STATUT_ADR", null, Webserver_Dali_Statuts_OnBaliseFound, null));


            htxItems.Add(new WebserverItem("DALI1_GROUP_ADR", Webserver_Dali_Group_OnBaliseFound, null, Webserver_Dali_Group_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI2_GROUP_ADR", Webserver_Dali_Group_OnBaliseFound, null, Webserver_Dali_Group_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI1_SETGROUP_ADR", Webserver_Dali_SetGroup_OnBaliseFound, null, Webserver_Dali_SetGroup_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI2_SETGROUP_ADR", Webserver_Dali_SetGroup_OnBaliseFound, null, Webserver_Dali_SetGroup_OnPostRequest));


            htxItems.Add(new WebserverItem("DALI1_NOKVALUE_ADR", Webserver_Dali_NOKvalue_OnBaliseFound, null, Webserver_Dali_NOKvalue_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI2_NOKVALUE_ADR", Webserver_Dali_NOKvalue_OnBaliseFound, null, Webserver_Dali_NOKvalue_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI1_SETNOKVALUE_ADR", Webserver_Dali_SetNOKvalue_OnBaliseFound, null, Webserver_Dali_SetNOKvalue_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI2_SETNOKVALUE_ADR", Webserver_Dali_SetNOKvalue_OnBaliseFound, null, Webserver_Dali_SetNOKvalue_OnPostRequest));

			htxItems.Add(new WebserverItem("DALI1_PHYSMINVALUE_ADR", Webserver_Dali_PhysMinvalue_OnBaliseFound, null, Webserver_Dali_PhysMinvalue_OnPostRequest));
			htxItems.Add(new WebserverItem("DALI2_PHYSMINVALUE_ADR", Webserver_Dali_PhysMinvalue_OnBaliseFound, null, Webserver_Dali_PhysMinvalue_OnPostRequest));

            htxItems.Add(new WebserverItem("DALI1_ADRCHANGE_", null, null, Webserver_Dali_AdrChange_OnPostRequest));
            htxItems.Add(new WebserverItem("DALI2_ADRCHANGE_", null, null, Webserver_Dali_AdrChange_OnPostRequest));

            // Resolved in the first pass on the caller's thread.
            htxItems.Add(new WebserverItem("SET_HTML_MENUS", Webserver_SetHtmlMenu_OnBaliseFound, null, null));

            
            
            // Post-only entries apart from READ_RVB_TEMPERATURE, which is filled in the second
            // pass.
            htxItems.Add(new WebserverItem("READ_RVB_VALUES", null, null, Webserver_CaptRVB_Values_OnPostRequest));
            htxItems.Add(new WebserverItem("READ_RVB_TEMPERATURE", null, Webserver_CaptRVB_TempExt_OnBaliseFound, null));
            htxItems.Add(new WebserverItem("RESTART_LOGFILE", null, null, Webserver_CaptRVB_RestartLogFile_OnPostRequest));
            htxItems.Add(new WebserverItem("MANUAL_LOGFILE", null, null, Webserver_CaptRVB_ManualLogFile_OnPostRequest));
            htxItems.Add(new WebserverItem("STOP_LOGFILE", null, null, Webserver_CaptRVB_StopLogFile_OnPostRequest));
            htxItems.Add(new WebserverItem("RAZ_LOGFILE", null, null, Webserver_CaptRVB_RazLogFile_OnPostRequest));
            
            return 0;
        }
		
		
        /// <summary>
        /// Hands a post to CDPP_OnPostRequesthandler and blocks until it has been answered. The
        /// inner lock makes the stored arguments and the raised flag visible to the handler
        /// together. The final wait has no timeout, so this returns only after the handler has
        /// written the answer file and cleared the flag. Because that wait runs inside the callers'
        /// lock, the next poster cannot overwrite the slot before then.
        /// </summary>
        public static void CDPP_OnPostRequest(object sender, OnPostRequestEventArgs e) {

            // une requête à la fois : la suivante attend que la précédente soit traitée
            lock (Webserver_CDPP_OnPostRequest_callers_locker) {
            while (CDPP_OnPostRequest_datatohandle != 0) Thread.Sleep(4); 
            lock (Webserver_CDPP_OnPostRequest_locker) {
            
                // Only the presence of keys is checked here; the handler parses RequestContent
                // itself, not RequestParams.
                if (e.RequestParams.HasKeys() == true) {
                    m_OnPostRequestEventArgs = e;
                }
                else {
                    m_OnPostRequestEventArgs = null;
                }
                CDPP_OnPostRequest_datatohandle = 1;
                }
            while (CDPP_OnPostRequest_datatohandle != 0) Thread.Sleep(4);
            }
        }

        /// <summary>
        /// Resolves one tag. The flag is raised before the first-pass loop so that it stays 1 when
        /// no first-pass callback claims the tag, and the wait after the lock then holds until
        /// CDPP_OnBaliseFound_handler clears it. Example: for "USER_LEVEL", the Display callback
        /// fails its prefix test, DisplayLevel fails its exact match, and UserLevel returns true.
        /// The flag is cleared and the wait exits at once.
        /// </summary>
        public static void CDPP_OnBaliseFound(Object sender, OnBaliseFoundEventArgs e) {

            lock (Webserver_OnBaliseFound_locker)
            {
                m_OnBaliseFoundEventArgs = e;
                CDPP_OnBaliseFound_datatohandle = 1;

                foreach (WebserverItem item in htxItems) {
                
                    if (item.OnBaliseFoundFirstFn != null && item.OnBaliseFoundFirstFn(item, m_OnBaliseFoundEventArgs) == true) {
                        CDPP_OnBaliseFound_datatohandle = 0;
                        break;
                    }
                }
            }
            while (CDPP_OnBaliseFound_datatohandle != 0) Thread.Sleep(4);
        }

        /// <summary>
        /// Turns HTML entities and escaped quotes back into characters. The patterns hold no regex
        /// metacharacters apart from the escaped backslash. &amp;amp; is replaced last, so
        /// "&amp;amp;lt;" becomes the literal "&amp;lt;" and not "&lt;".
        /// </summary>
        private static string HtmlStringDecode(string htmlstr) {
        
            string str = Regex.Replace(htmlstr, "&lt;", "<");
            str = Regex.Replace(str, "&gt;", ">");
            str = Regex.Replace(str, "&nbsp;", " ");
            str = Regex.Replace(str , "&acute;", "'");
            str = Regex.Replace(str , "&quot;", "\"");
            // In C# this pattern is \\" as a regex, which matches a backslash followed by a quote.
            // The pair is replaced by the quote alone.
            str = Regex.Replace(str, "\\\\" + "\"", "\"");
            str = Regex.Replace(str, "&amp;", "&");            
        
            return str;
        }

        /// <summary>
        /// Does nothing unless a post is pending. It rebuilds the answer document, sends each pair
        /// to the post callbacks, saves the file and only then clears the flag. That order lets the
        /// waiting CDPP_OnPostRequest resume only after the answer file is complete.
        /// </summary>
        public static void CDPP_OnPostRequesthandler() {

            string sRequestParams;
            bool requesthandled = false;
            List<WebserverItem>.Enumerator webserveritemnext;
            string[] tokens, values;

            lock (Webserver_CDPP_OnPostRequest_locker)
            {
                if (CDPP_OnPostRequest_datatohandle != 0)
                {
                    // On the first call the document has no root, so MODULO is created. Later
                    // calls keep that root and drop its children.
                    if (xmlajaxanswer.XDoc.Root != null)
                    {
                        xmlajaxanswer.XDoc.Root.RemoveNodes();
                    }
                    else
                    {
                        xmlajaxanswer.XDoc.Add(new XElement("MODULO"));

                    }

                    // SetElementValue below replaces only this element's text, so the
                    // CLIENT_REQUEST and PARAM attributes survive into the file.
                    xmlajaxanswer.XDoc.Root.Add(new XElement("SERVER_ANSWER"));

                    if (m_OnPostRequestEventArgs == null)
                    {
                        xmlajaxanswer.XDoc.Root.SetElementValue("SERVER_ANSWER", "PB SERVER");
                    }
                    else
                    {

                        // The raw body is split on '&' and then '='. URL-decoding happens after
                        // the split, so an encoded %26 or %3D stays inside its value.
                        sRequestParams = m_OnPostRequestEventArgs.HttpWebRequest.RequestUri.RequestContent;

                        tokens = sRequestParams.Split('&');

                        foreach (string tokencouple in tokens)
                        {
                            // Only the first two parts are used: "a=b=c" gives key "a" and value
                            // "b", and the text after the second '=' is lost.
                            values = tokencouple.Split('=');
                            if (values.Length < 2) continue;
                            values[0] = System.Net.WebUtility.UrlDecode(values[0]);
                            values[1] = System.Net.WebUtility.UrlDecode(values[1]);


                            // Overwritten for each pair, so the file records only the last pair of
                            // the request.
                            xmlajaxanswer.XDoc.Root.Element("SERVER_ANSWER").SetAttributeValue("CLIENT_REQUEST", values[0]);
                            // The MODULO_TRUNCDATA payload is written as "..." instead of its
                            // value.
                            if (values[0] != "MODULO_TRUNCDATA")
                            {
                                xmlajaxanswer.XDoc.Root.Element("SERVER_ANSWER").SetAttributeValue("PARAM", values[1]);
                            }
                            else
                            {
                                xmlajaxanswer.XDoc.Root.Element("SERVER_ANSWER").SetAttributeValue("PARAM", "...");
                            }

                            // Each pair restarts from the first item, and the first callback
                            // returning true consumes it.
                            webserveritemnext = htxItems.GetEnumerator();
                            while (webserveritemnext.MoveNext() == true)
                            {

                                if (webserveritemnext.Current.OnPostRequestFn != null && webserveritemnext.Current.OnPostRequestFn(webserveritemnext.Current, values[0], values[1]))
                                {
                                    requesthandled = true;
                                    break;
                                }
                            }
                        }

                        // Never reset between pairs, so a single handled pair makes the whole
                        // request answer "OK".
                        if (requesthandled == true)
                        {

                            xmlajaxanswer.XDoc.Root.SetElementValue("SERVER_ANSWER", "OK");
                        }
                        else
                        {
                            xmlajaxanswer.XDoc.Root.SetElementValue("SERVER_ANSWER", "PB SERVER");
                        }
                    }


                    // Written before the flag is cleared; see the method comment.
                    xmlajaxanswer.EncodedURIsaveToFile(pathAjaxFile);
                    CDPP_OnPostRequest_datatohandle = 0;
                }
            }
        }

        /// <summary>
        /// Runs the second pass for a tag left unclaimed by CDPP_OnBaliseFound. Only the
        /// OnBaliseFoundFn slot is tried, and the first true ends the loop. The flag is cleared
        /// even when no item claims the tag, which releases the caller with BaliseText unchanged.
        /// </summary>
        public static void CDPP_OnBaliseFound_handler()
        {
            OnBaliseFoundEventArgs eventargs;
            List<WebserverItem>.Enumerator webserveritemnext;
            
            lock (Webserver_OnBaliseFound_locker)
            {
                if (CDPP_OnBaliseFound_datatohandle != 0)
                {
                    eventargs = m_OnBaliseFoundEventArgs;
                
                    webserveritemnext = htxItems.GetEnumerator();
                    while (webserveritemnext.MoveNext() == true)
                    {

                        if (webserveritemnext.Current.OnBaliseFoundFn != null && webserveritemnext.Current.OnBaliseFoundFn(webserveritemnext.Current, eventargs) == true)
                        {
                            break;
                        }
                    }

                    CDPP_OnBaliseFound_datatohandle = 0;
                }
            }
        }
        

        /// <summary>
        /// Disarms the timer on each firing, making it one-shot, then re-enables Modulo_enable.
        /// </summary>
        private static void WebserverTimercallback(Object state) {
            timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            Modulo_enable = 1;
        }

        /// <summary>
        /// Decodes a fixed byte array up to its first NUL, or to its end when it has none. Example:
        /// bytes 'A','B',0,'C' give off = 2 and "AB". An empty array or a leading NUL leaves
        /// "??--??", and a decoding exception gives "??---??".
        /// </summary>
        private static string WebserverNamestr(ControllerConfig.CPNAME name) {
            string strname = "??--??";
            int off;
            
            for (off = 0; off < name.name.Length; off++) {
                if (name.name[off] == '\0') break;
            }
            if (off != 0) {
                try {
                    strname = Encoding.UTF8.GetString(name.name, 0, off);
                }
                catch {
                    strname = "??---??";
                }
            }

            return strname;
        }
        
        /// <summary>
        /// Maps the one-letter run codes used in the XML data to monitor run types. The match is
        /// case-sensitive ("a" and "A" differ, and "l" is a lowercase L). "-", null and any unknown
        /// text give OFF.
        /// </summary>
        public static byte Webserver_XmlvalueToRuntypeConvert(string value) {
            switch(value) {
                case "a":   return Monitor.MONIRUNTYPE_SEN.AMB_ACTIVE;
                case "A":   return Monitor.MONIRUNTYPE_SEN.AMBLIST_FOLLOW;
                case "l":	return Monitor.MONIRUNTYPE_SEN.AMBCW_ACTIVE;
                case "S":	return Monitor.MONIRUNTYPE_SEN.SCNDYN_ACTIVE;
                case "c":   return Monitor.MONIRUNTYPE_SEN.cond_ACTIVE;
				case "C":   return Monitor.MONIRUNTYPE_SEN.condlist_FOLLOW;
				case "P":   return Monitor.MONIRUNTYPE_SEN.CALDAY;
                case "W":   return Monitor.MONIRUNTYPE_SEN.CALWEEK;
                case "M":   return Monitor.MONIRUNTYPE_SEN.CALMONTH;
                case "Y":   return Monitor.MONIRUNTYPE_SEN.CALYEAR;
                case "-":                
                default:    return Monitor.MONIRUNTYPE_SEN.OFF;
            }
        }

        /// <summary>
        /// Inverse of Webserver_XmlvalueToRuntypeConvert. Each of the ten letters maps back to its
        /// run type, and OFF or any unknown value gives "-".
        /// </summary>
        public static string Webserver_RuntypeConvertToXmlvalue(byte runtype)
        {
            switch (runtype) {
                case Monitor.MONIRUNTYPE_SEN.AMB_ACTIVE:        return "a";
                case Monitor.MONIRUNTYPE_SEN.AMBLIST_FOLLOW:    return "A";
                case Monitor.MONIRUNTYPE_SEN.AMBCW_ACTIVE:      return "l";
                case Monitor.MONIRUNTYPE_SEN.SCNDYN_ACTIVE:     return "S";
                case Monitor.MONIRUNTYPE_SEN.cond_ACTIVE:       return "c";
				case Monitor.MONIRUNTYPE_SEN.condlist_FOLLOW:	return "C";
				case Monitor.MONIRUNTYPE_SEN.CALDAY:			return "P";
                case Monitor.MONIRUNTYPE_SEN.CALWEEK:           return "W";
                case Monitor.MONIRUNTYPE_SEN.CALMONTH:          return "M";
                case Monitor.MONIRUNTYPE_SEN.CALYEAR:           return "Y";
                case Monitor.MONIRUNTYPE_SEN.OFF:
                default:                   return "-";
            }
        }

        /// <summary>
        /// Claims every id that starts with the item's prefix, clears the item's builder and
        /// switches on the rest of the id. It returns true even for suffixes it does not know,
        /// leaving BaliseText untouched in that case.
        /// </summary>
        public static bool Webserver_Display_OnBaliseFound(WebserverItem webserveritem, OnBaliseFoundEventArgs e) {

            if (e.BaliseId.StartsWith(webserveritem.IdString) != true) return false;
            webserveritem.strbuilderinit();

            switch (e.BaliseId.Substring(webserveritem.IdString.Length))
            {
                case "VERSION":
                    if (Program.MODULO_DALI1)
                    {
                        if (Program.MODULO_DALI2) e.BaliseText = "Modulo_DAL2 Webserver " + versionstr;
                        else if (Program.MODULO_DMX) e.BaliseText = "Modulo_DAMX Webserver " + versionstr;
                        else e.BaliseText = "Modulo_DAL1 Webserver " + versionstr;
                    }
                    else
                    {
                        if (Program.MODULO_DMX) e.BaliseText = "Modulo_DMX Webserver " + versionstr;
                        else e.BaliseText = "Modulo Webserver" + versionstr;
                    }
                    break;

                case "DATE":
                    e.BaliseText = Station.datesys.ToString("dd/MM/yyyy");
                    break;

                case "TIME":
                    e.BaliseText = Station.datesys.ToString("HH:mm:ss");
                    break;

                case "UTC":
                    // Sign 0 means "+"; example: sign 0 with offset 2 gives "+2".
                    if (Program.Config.eeprom.uce.location.UTCoffsetsign == 0) webserveritem.strbuilder.Append("+");
                    else webserveritem.strbuilder.Append("-");

                    webserveritem.strbuilder.Append(Program.Config.eeprom.uce.location.UTCoffset.ToString());
                    e.BaliseText = webserveritem.strbuilder.ToString();
                    break;
                case "SUNRISETIME":
                    // Two-digit fields: hour 7 and minute 5 give "07:05".
                    webserveritem.strbuilder.Append(Station.suntime.risehour.ToString("00"));
                    webserveritem.strbuilder.Append(":");
                    webserveritem.strbuilder.Append(Station.suntime.risemin.ToString("00"));
                    e.BaliseText = webserveritem.strbuilder.ToString();
                    break;
                case "SUNFALLTIME":
                    webserveritem.strbuilder.Append(Station.suntime.downhour.ToString("00"));
                    webserveritem.strbuilder.Append(":");
                    webserveritem.strbuilder.Append(Station.suntime.downmin.ToString("00"));
                    e.BaliseText = webserveritem.strbuilder.ToString();
                    break;
                case "LASTRUN":
                    // ihmrun.nb indexes the table that matches the stored run type. Run types with
                    // no case here leave BaliseText unchanged.
                    switch (Program.Config.eeprom.ihmrun.type)
                    {
                        case Monitor.MONIRUNTYPE_SEN.OFF:
                            e.BaliseText = "---";
                            break;
                        case Monitor.MONIRUNTYPE_SEN.CALYEAR:
                            e.BaliseText = "Calendrier annuel";
                            break;
                        case Monitor.MONIRUNTYPE_SEN.CALMONTH:
                            e.BaliseText = Program.Config.data_sen.calmonth[Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        case Monitor.MONIRUNTYPE_SEN.CALWEEK:
                            e.BaliseText = Program.Config.data_sen.calweek[Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        case Monitor.MONIRUNTYPE_SEN.CALDAY:
                            e.BaliseText = Program.Config.data_sen.calday[Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        case Monitor.MONIRUNTYPE_SEN.AMB_ACTIVE:
                            e.BaliseText = Program.Config.data_sen.amb [Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        case Monitor.MONIRUNTYPE_SEN.AMBLIST_FOLLOW:
                            e.BaliseText = Program.Config.data_sen.amblist [Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        case Monitor.MONIRUNTYPE_SEN.AMBCW_ACTIVE:
                            e.BaliseText = Program.Config.data_sen.ambcw [Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        case Monitor.MONIRUNTYPE_SEN.SCNDYN_ACTIVE:
                            e.BaliseText = Program.Config.data_sen.scndyn [Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        case Monitor.MONIRUNTYPE_SEN.cond_ACTIVE:
                            e.BaliseText = Program.Config.data_sen.cond [Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        case Monitor.MONIRUNTYPE_SEN.condlist_FOLLOW:
                            e.BaliseText = Program.Config.data_sen.condlist [Program.Config.eeprom.ihmrun.nb].getNamestr();
                            break;
                        default:
                            break;
                    }
                    break;

                default:
                    // Tests the full id, not the suffix. "MODULO_DISPLAY_PROJVAL_" is 23
                    // characters, so characters 23–24 hold the project number and character 26,
                    // after an underscore, holds the node. Example: "MODULO_DISPLAY_PROJVAL_03_2"
                    // gives project 3, node 2.
                    if (e.BaliseId.StartsWith("MODULO_DISPLAY_PROJVAL_")) {
                        try {
                            int idproj = int.Parse(e.BaliseId.Substring(23, 2));
                            int node = int.Parse(e.BaliseId.Substring("MODULO_DISPLAY_PROJVAL_xx_".Length, 1));
                            // Both numbers are 1-based. The node must not exceed the channel count
                            // of the project's type.
                            if (idproj <= 0 || idproj > ControllerConfig.CPPROJ_NB || node <= 0 || node > Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[idproj-1]])
                            {
                                e.BaliseText = "---";
                                return true;
                            }


                            // Zero-padded to three digits: a value of 7 is shown as "007".
                            e.BaliseText = Monitor.MONIdata.projdata[idproj - 1].valinstaftermodify[node - 1].ToString("000");
                        }
                        catch (Exception) {
                            e.BaliseText = "---";
                            return true;
                        }
                    }
                    else if (e.BaliseId.StartsWith("MODULO_DISPLAY_DETECTOR_"))
                    {
                        byte detect = 0;
                        try
                        {
                            int id = int.Parse(e.BaliseId.Substring(24, 2));
                            if (id <= 0 || id > ControllerConfig.CPCAPT_NB)
                            {
                                e.BaliseText = "---";
                                return true;
                            }

                            // Only a return of 1 counts as a valid reading.
                            if (Monitor.moni_getdetectvalue((byte)(id - 1), ref detect) != 1)
                            {
                                e.BaliseText = "---";
                                return true;
                            }

                            e.BaliseText = detect.ToString();
                        }
                        catch (Exception)
                        {
                            e.BaliseText = "---";
                            return true;
                        }
                    }
                    else return true;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Emits a style block for the current client's level: levels 0–3 show the LEVELDISPLAY
        /// classes up to that number. Example: level 2 shows classes 1 and 2 and hides 3. Any level
        /// above 3 hides all three, the same as level 0.
        /// </summary>
        public static bool Webserver_DisplayLevel_OnBaliseFound(WebserverItem webserveritem, OnBaliseFoundEventArgs e) {

            if (e.BaliseId.Equals(webserveritem.IdString) != true) return false;
            webserveritem.strbuilderinit();

            webserveritem.strbuilder.AppendLine("<style>");
            switch (Userlevel) {
                case 0: webserveritem.strbuilder.AppendLine(".LEVELDISPLAY1 {display:none}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY2 {display:none}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY3 {display:none}");
                        break;
                case 1: webserveritem.strbuilder.AppendLine(".LEVELDISPLAY1 {display:block}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY2 {display:none}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY3 {display:none}");
                        break;
                case 2: webserveritem.strbuilder.AppendLine(".LEVELDISPLAY1 {display:block}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY2 {display:block}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY3 {display:none}");
                        break;
                case 3: webserveritem.strbuilder.AppendLine(".LEVELDISPLAY1 {display:block}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY2 {display:block}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY3 {display:block}");
                        break;
                default:webserveritem.strbuilder.AppendLine(".LEVELDISPLAY1 {display:none}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY2 {display:none}");
                        webserveritem.strbuilder.AppendLine(".LEVELDISPLAY3 {display:none}");
                        break;
            }
            webserveritem.strbuilder.AppendLine("</style>");

            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }

        /// <summary>
        /// Exposes the current client's level to page scripts as a hidden input named after the
        /// item. Example: level 1 gives &lt;input type="hidden" name="USER_LEVEL" id="USER_LEVEL"
        /// value="1"&gt;.
        /// </summary>
        public static bool Webserver_UserLevel_OnBaliseFound(WebserverItem webserveritem, OnBaliseFoundEventArgs e) {

            if (e.BaliseId.Equals(webserveritem.IdString) != true) return false;
            webserveritem.strbuilderinit();

            webserveritem.strbuilder.Append("<input type=\"hidden\" name=\"");
            webserveritem.strbuilder.Append(webserveritem.IdString);
            webserveritem.strbuilder.Append("\" id=\"");
            webserveritem.strbuilder.Append(webserveritem.IdString);
            webserveritem.strbuilder.Append("\" value=\"");
            webserveritem.strbuilder.Append(Userlevel.ToString());
            webserveritem.strbuilder.AppendLine("\">");

            e.BaliseText = webserveritem.strbuilder.ToString();
            return true;
        }

    }
}
