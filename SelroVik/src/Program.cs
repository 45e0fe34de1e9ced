/*
 * Runs a lighting controller. At startup it works out which output modules (DALI1, DALI2, DMX) are
 * fitted from the type reported over I2C, adjusts registry settings and waits for the RTC. It then
 * opens the configuration, starts the Modbus TCP and web servers and restores usage counters from
 * a tab-separated file. Main then loops forever: each pass re-arms the watchdog, reloads the
 * configuration while ControllerConfig.dataenabled is false, and polls the keyboard, Modbus and
 * web handlers. On each new RTC second it reads detectors, evaluates conditions through Monitor,
 * computes group levels, sends them through daliframeprojdatasend and Plant.Dmx, and counts
 * seconds in counters. The static MODULO_ flags, Config, counters and the m_ arrays are shared by
 * all of this, so the flags are set before the configuration and counters are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Plant;
using FenvoVik;

namespace SelroVik
{
    public class Program
    {

        public const string IHMVERSION = " V1.33c";

        /// <summary>
        /// Label of the detected module combination, set once during startup; it stays null when no
        /// version reply arrives.
        /// </summary>
        public static string PgmTypestr = null;

        public static string PathEepromFile = "\\FlashDisk\\CPeeprom.dat";


        #region Variables liées au matériel / spécifique au type logiciel

        /// <summary>
        /// Set only during startup in Main; the counter file layout, the configuration load, DALI
        /// and DMX sending and counting all branch on these flags afterwards.
        /// </summary>
        public static bool MODULO_DALI1 = false;
        public static bool MODULO_DALI2 = false;
        public static bool MODULO_DMX = false;

        #endregion



        #region Variables Eeprom
        /// <summary>
        /// Filled by the reload block of Main's loop; its data tables map groups to projects and
        /// its eeprom part holds runs, menu levels, passwords and location.
        /// </summary>
        public static ControllerConfig Config = new ControllerConfig();
        #endregion


        #region Comptage

        /// <summary>
        /// Single shared instance: Main restores it at startup, increments it on each second tick
        /// and saves it on every 41st minute change. Counters.initfromfile writes into this field
        /// directly.
        /// </summary>
        public static Counters counters = new Counters();

        /// <summary>
        /// Per-group usage seconds as a grid. Rows are groups: DALI1 groups first, then rows that
        /// DALI2 and DMX groups both count into. In each row, column 0 holds seconds on, column 1 +
        /// level holds seconds at each level, and column 256 + scene - 1 holds seconds in each of
        /// 16 scenes.
        /// </summary>
        public class Counters
        {
            public const ushort ON_OFFSET = 0;
            public const ushort VALUE_OFFSET = 1;
            /// <summary>
            /// SCENE_OFFSET is also the number of data lines read back when no DALI module is
            /// fitted. SIZE adds the 16 scene columns, giving the line count read when one is.
            /// </summary>
            public const ushort SCENE_OFFSET = 256;
            public const ushort SIZE = 256 + 16;


            /// <summary>
            /// Tab-separated text despite the .xls name; loadtofile truncates and rewrites it on
            /// every save.
            /// </summary>
            private static string pathCountersFile = "\\FlashDisk\\www\\Counters.xls";
            /// <summary>
            /// Written as the first line; initfromfile rejects the whole file unless its first line
            /// matches this exactly.
            /// </summary>
            private static string fileversionstr = "Calnetia Fichier comptage v1.00";

            private const string fielddelimiter = "\t";
            
            /// <summary>
            /// Total seconds counted: Main increments it once per second tick, loadtofile writes it
            /// on the second line, and RAZ zeroes it.
            /// </summary>
            public ulong timecounter;

            /// <summary>
            /// Empties the shared builder by removing its whole current length, so each save starts
            /// from an empty buffer; an exception here is only printed to the console.
            /// </summary>
            public void strbuilderinit()
            {
                try
                {
                    this.strbuilder.Remove(0, this.strbuilder.ToString().Length);
                }
                catch (Exception e)
                {
                    Console.Write(e.ToString());
                }
            }


            /// <summary>
            /// One row per group (CPDALI_GR_NB + CPDMX_GR_NB) and SIZE columns; every cell is a
            /// count of seconds.
            /// </summary>
            public ulong[,] counter = new ulong[(ControllerConfig.CPDALI_GR_NB + ControllerConfig.CPDMX_GR_NB), SIZE];
            /// <summary>
            /// Reused across saves; after loadtofile it still holds the last file text until
            /// strbuilderinit clears it.
            /// </summary>
            public System.Text.StringBuilder strbuilder = new System.Text.StringBuilder();

            /// <summary>
            /// Zeroes every cell and the total, the same work RAZ does later.
            /// </summary>
            public Counters()
            {
                for (ushort i = 0; i < (ControllerConfig.CPDALI_GR_NB + ControllerConfig.CPDMX_GR_NB); i++)
                {
                    this.timecounter = 0;
                    for (ushort j = 0; j < SIZE; j++)
                    {
                        this.counter[i, j] = 0;
                    }
                }
            }
            /// <summary>
            /// Resets every cell and timecounter to zero. initfromfile calls it on any read
            /// problem, so a damaged file yields all-zero counters rather than a mix of old and new
            /// values.
            /// </summary>
            public void RAZ()
            {
                for (ushort i = 0; i < (ControllerConfig.CPDALI_GR_NB + ControllerConfig.CPDMX_GR_NB); i++)
                {
                    this.timecounter = 0;
                    for (ushort j = 0; j < SIZE; j++)
                    {
                        this.counter[i, j] = 0;
                    }
                }
            }
            /// <summary>
            /// Rewrites the counter file from scratch. It writes the header, the total seconds, a
            /// line with the current date and group names, then one line per counter column: ON,
            /// OFF, levels 1 to 254, and SCN1 to SCN16 when a DALI module is fitted. Each line
            /// carries j tab-separated values taken from consecutive rows starting at rowbase. j is
            /// the sum of the group counts of the fitted modules.
            /// </summary>
            public void loadtofile()
            {
                System.IO.StreamWriter datafile = System.IO.File.CreateText(pathCountersFile);
                int gri;
                int i;
                int j = 0;
                // Without DALI1, the columns start at row 16, where the DMX groups are counted.
                int rowbase = Program.MODULO_DALI1 ? 0 : ControllerConfig.CPDALI_GR_NB;
                // k starts as the DALI1 group count, used to number DALI2 and DMX names after the
                // DALI1 ones; below it is reused as the loop variable for level and scene lines.
                int k = 0;


                
                try
                {
                    this.strbuilderinit();
                    this.strbuilder.Append(fileversionstr);
                    this.strbuilder.Append(Environment.NewLine);
                    this.strbuilder.Append("Temps total (s): ");
                    this.strbuilder.Append(fielddelimiter);
                    this.strbuilder.Append(Program.counters.timecounter.ToString());
                    this.strbuilder.Append(Environment.NewLine);
                    // Uses m_datetemp, the time Main last read from the RTC, rather than reading
                    // the clock again.
                    this.strbuilder.Append(m_datetemp.ToShortDateString() + " " + m_datetemp.Hour.ToString("00") + ":" + m_datetemp.Minute.ToString("00") + " ");
                    this.strbuilder.Append(fielddelimiter);


                    k = 0;
                    j = 0;
                    // Each fitted module adds its group count to j, the number of value columns
                    // every later line carries.
                    if (Program.MODULO_DALI1 == true)
                    {
                        // Names are written as Gr<number>(<group name>), one tab before each.
                        for (i = 1; i <= ControllerConfig.CPDALI_GR_NB; i++)
                        {
                            this.strbuilder.Append(fielddelimiter);
                            this.strbuilder.Append("Gr");
                            this.strbuilder.Append(i.ToString());
                            this.strbuilder.Append("(");
                            this.strbuilder.Append(Config.data_sen.dali_gr[i - 1].getNamestr());
                            this.strbuilder.Append(")");
                        }
                        k += ControllerConfig.CPDALI_GR_NB;
                        j += ControllerConfig.CPDALI_GR_NB;
                    }
                    if (Program.MODULO_DALI2 == true)
                    {
                        for (i = 1; i <= ControllerConfig.CPDALI_GR_NB; i++)
                        {
                            this.strbuilder.Append(fielddelimiter);
                            this.strbuilder.Append("Gr");
                            // Numbered after the DALI1 groups: with k = CPDALI_GR_NB the first
                            // DALI2 group is Gr(CPDALI_GR_NB + 1).
                            this.strbuilder.Append((i + k).ToString());
                            this.strbuilder.Append("(");
                            this.strbuilder.Append(Config.data_sen.dali_gr2[i - 1].getNamestr());
                            this.strbuilder.Append(")");
                        }
                        j += ControllerConfig.CPDALI_GR_NB;
                    }
                    if (Program.MODULO_DMX == true)
                    {
                        for (i = 1; i <= ControllerConfig.CPDMX_GR_NB; i++)
                        {
                            this.strbuilder.Append(fielddelimiter);
                            this.strbuilder.Append("Gr");
                            this.strbuilder.Append((i + k).ToString());
                            this.strbuilder.Append("(");
                            this.strbuilder.Append(Config.data_sen.dmx_gr[i - 1].getNamestr());
                            this.strbuilder.Append(")");
                        }
                        j += ControllerConfig.CPDMX_GR_NB;
                    }
                    this.strbuilder.Append(Environment.NewLine);

                    // ON line: column ON_OFFSET, the seconds each group spent at a nonzero level.
                    this.strbuilder.Append("ON :");
                    for (gri = 0; gri < j; gri++)
                    {
                        this.strbuilder.Append(fielddelimiter);
                        this.strbuilder.Append(this.counter[rowbase + gri, ON_OFFSET].ToString());
                    }
                    this.strbuilder.Append(Environment.NewLine);

                    // OFF line: column VALUE_OFFSET, the level-0 bucket, which Main increments
                    // whenever an assigned DALI group sits at level 0.
                    this.strbuilder.Append("OFF :");
                    for (gri = 0; gri < j; gri++)
                    {
                        this.strbuilder.Append(fielddelimiter);
                        this.strbuilder.Append(this.counter[rowbase + gri, VALUE_OFFSET].ToString());
                    }
                    this.strbuilder.Append(Environment.NewLine);

                    for (k = 1; k <= 254; k++)
                    {
                        this.strbuilder.Append(k.ToString());
                        this.strbuilder.Append(" :");
                        for (gri = 0; gri < j; gri++)
                        {
                            this.strbuilder.Append(fielddelimiter);
                            this.strbuilder.Append(this.counter[rowbase + gri, VALUE_OFFSET + k].ToString());
                        }
                        this.strbuilder.Append(Environment.NewLine);
                    }
                    // SCN1 to SCN16 come from columns SCENE_OFFSET to SCENE_OFFSET + 15; without a
                    // DALI module they are left out, and initfromfile then reads SCENE_OFFSET
                    // lines instead of SIZE.
                    if (Program.MODULO_DALI1 | Program.MODULO_DALI2)
                    {
                        for (k = 1; k <= 16; k++)
                        {
                            this.strbuilder.Append("SCN");
                            this.strbuilder.Append(k.ToString());
                            for (gri = 0; gri < j; gri++)
                            {
                                this.strbuilder.Append(fielddelimiter);
                                this.strbuilder.Append(this.counter[rowbase + gri, SCENE_OFFSET + k - 1].ToString());
                            }
                            this.strbuilder.Append(Environment.NewLine);
                        }
                    }

                    datafile.WriteLine(strbuilder.ToString());
                    datafile.Flush();


                }
                finally
                {
                    // The finally closes the file even when building the text throws.
                    if (datafile != null)
                        datafile.Dispose();

                }
            }
            /// <summary>
            /// Restores counters from the file loadtofile wrote. It derives rowbase and the
            /// expected column count k from the same module flags, so values land in the rows they
            /// came from only if the flags match those at save time. Every failure path, whether a
            /// read_err or an exception, ends in RAZ, so a bad file gives all zeros instead of
            /// partly read values.
            /// </summary>
            public void initfromfile()
            {
                string str;
                string[] fields;
                int read_err = 0;
                int i;
                int j;
                int k = 0;
                int rowbase = Program.MODULO_DALI1 ? 0 : ControllerConfig.CPDALI_GR_NB;    // as in loadtofile

                // k counts the value columns each line should carry; with DALI1 and DMX fitted it
                // is CPDALI_GR_NB + CPDMX_GR_NB.
                if (Program.MODULO_DALI1)
                {
                    k += ControllerConfig.CPDALI_GR_NB;
                }
                if (Program.MODULO_DALI2)
                {
                    k += ControllerConfig.CPDALI_GR_NB;
                }
                if (Program.MODULO_DMX)
                {
                    k += ControllerConfig.CPDMX_GR_NB;
                }
                try
                {
                    // A missing file makes this constructor throw, and the outer catch turns that
                    // into RAZ.
                    System.IO.StreamReader datafile = new System.IO.StreamReader(pathCountersFile);
                    try
                    {

                        read_err = 0;

                        str = datafile.ReadLine(); //header
                        if (str == null || str != fileversionstr)
                        {
                            read_err = 1;
                        }

                        if (read_err == 0)
                        {
                            str = datafile.ReadLine(); //temps total - line 1
                            if (str == null)
                            {
                                read_err = 1;
                            }
                            else
                            {
                                // The total is the second tab field. A line with fewer than two
                                // fields leaves timecounter unchanged, and a non-numeric field
                                // throws into the outer catch.
                                fields = str.Split(fielddelimiter.ToCharArray());
                                if (fields.Length >= 2)
                                {
                                    Program.counters.timecounter = UInt64.Parse(fields[1]);
                                }
                            }
                        }
                        if (read_err == 0)
                        {
                            // The date and group-name line is only checked for presence; its
                            // content is not used.
                            str = datafile.ReadLine(); //date et noms des groupes - line 2
                            if (str == null)
                            {
                                read_err = 1;
                            }
                        }
                        // Reads the lines loadtofile writes into columns 0.. in order: the SCN
                        // lines, columns 256..271, only when a DALI module is fitted.
                        for (i = 0; i <= (((Program.MODULO_DALI1 | Program.MODULO_DALI2) ? SIZE : SCENE_OFFSET) - 1); i++)
                        {
                            // After the first error the remaining iterations do nothing, and the
                            // RAZ below discards what was already parsed.
                            if (read_err == 0)
                            {
                                str = datafile.ReadLine(); //On ; Off ; valeurs ; scènes
                                if (str == null)
                                {
                                    read_err = 1;
                                }
                                else
                                {
                                    fields = str.Split(fielddelimiter.ToCharArray());

                                    // Field 0 is the line label such as "ON :", so fields 1..k go
                                    // to rows rowbase..rowbase + k - 1. A short line leaves its
                                    // missing cells as they were.
                                    for (j = 1; (j <= k) && (j < fields.Length); j++)
                                    {
                                        // Writes through Program.counters rather than this, so it
                                        // fills the shared instance Main uses.
                                        Program.counters.counter[rowbase + j - 1, i] = UInt64.Parse(fields[j]);
                                    }
                                }
                            }

                        }

                        datafile.Close();
                    }
                    finally
                    {
                        if (datafile != null)
                            datafile.Dispose();

                    }

                }
                catch (Exception ex)
                {
                    // A missing file, a bad number or an I/O error resets every counter.
                    RAZ();
                }


                // A wrong header or a file that ends early also resets, so partial data is never
                // kept.
                if (read_err != 0)
                {
                    RAZ();
                }
            }


        }


        #endregion





        /// <summary>
        /// Last level sent per DALI group, indexed by channel offset + group, with DALI2 starting
        /// at CPDALI_GR_NB. daliframeprojdatasend sends a level only when it differs from this, and
        /// stores 0xFF during a scene so the level counts as changed once the scene ends.
        /// </summary>
        static byte[] m_dalioldgrvalues = new byte[32];
        /// <summary>
        /// Per DALI group, the number of consecutive seconds the level matched the one last sent;
        /// it drives the staggered periodic resend in daliframeprojdatasend.
        /// </summary>
        static byte[] m_valinstcounter = new byte[32];

        /// <summary>
        /// Current RTC time, read at startup and on each loop pass; comparing it with
        /// Station.datesys yields the second, minute and day ticks.
        /// </summary>
        static DateTime m_datetemp = new DateTime();


        /// <summary>
        /// Frames already used on each DALI line this second by the detector or status read;
        /// daliframeprojdatasend counts them against its 30-frame budget.
        /// </summary>
        static byte dali1_framedatasent = 0;
        static byte dali2_framedatasent = 0;
        /// <summary>
        /// Set when a frame list was cut short or a send failed. It makes that second's LCD refresh
        /// pass true as its last argument and is cleared at the end of every loop pass.
        /// </summary>
        static bool dali1_overflow = false;
        static bool dali2_overflow = false;


        /// <summary>
        /// Startup order matters here. The module flags are set first because the counter file and
        /// the DALI and DMX code depend on them. The RTC must report a renewed time before the
        /// configuration and counters are loaded, and the loop below never returns.
        /// </summary>
        static void Main(string[] args)
        {

            uint templ;
            // Scratch buffer: the GETVERSION payload, then up to DMX_CHANNELSNB default levels or
            // group numbers for DMX.
            byte[] tabout = new byte[256];
            // One bit per DMX group, group g being bit g & 7 of byte g >> 3; the 12 bytes give
            // room for 96 groups.
            byte[] tabmoddataX = new byte[12];
            // Level per DMX group sent together with the bitmask; entries for groups without a
            // project keep their previous value.
            byte[] tabmoddataXvalue = new byte[Dmx.DMX_GROUPSNB];


            // Event flags derived each pass by comparing m_datetemp with Station.datesys; all are
            // cleared at the end of the pass, while minutecounter persists between passes.
            bool timejump_timer;
            bool minute_timer;
            bool secondtick_timer;
            bool midnight_timer;
            bool countersave_timer = false;
            int minutecounter = 0;

            // Guards the single log line written on the first pass that gets past the early
            // continue checks; it is never reset.
            bool exitrequest = false;

            // Records whether a registry value was changed, so the registry is saved only then; it
            // is reused later as the copy of the RTC ready flag.
            bool regmodifflag = false;

            // Becomes 1 when the eeprom image was rebuilt from a new download or reinitialised,
            // meaning it must be written back.
            int eepromtowrite;

            bool dmxdimmerdownload_c = false;

            int t1 = 0;

            byte t2;

            byte t3 = 0;

            // Detector index read each second, cycling through 0..CPDALI_BAL_NB - 1, so each
            // detector is read once every CPDALI_BAL_NB seconds.
            byte dalireadcounter = 0;

            string str;

            FileInfo fidlog;



            //logfile management
            string pathlogfile = "\\FlashDisk\\Log.txt";
            // Creates the log with a header line only when it does not exist; later boots append
            // to it.
            if (!System.IO.File.Exists(pathlogfile))
            {
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(pathlogfile))
                {
                    sw.WriteLine("CALNETIA - Log File");
                    sw.Flush();
                }
            }
            // Its Length is checked before appending, so the log grows only while it is under 8191
            // bytes.
            fidlog = new FileInfo(pathlogfile);


            UpdateLib.UDLInit();
            SysInfoLib.SysInfoLibInit();


            System.Threading.Thread.Sleep(100);

            Station pxtemp = new Station();


            System.Threading.Thread.Sleep(200);

            Timeout timeouttemp = new Timeout();


            I2C.I2Cinit();


            IO.SetI2CPXAMaster(true);
            System.Threading.Thread.Sleep(50);


            // If the GETVERSION command cannot be sent, Plant.IO.ResetUC is called before waiting
            // for the reply.
            if (I2C.UCsendcmd((ushort)I2C.UCCMD.GETVERSION, tabout, 0) == false)
            {
                Plant.IO.ResetUC();
            }


            //attente avant d'avoir la version du controleur
            for (t1 = 0; (!UC.versionenabled) && (t1 < 100); t1++)
            {
                System.Threading.Thread.Sleep(10);
            }
            // The loop above polls UC.versionenabled up to 100 times at 10 ms, about one second.
            // Without a reply ResetUC is called and no module flag is set, which leaves PgmTypestr
            // null.
            if (!UC.versionenabled)
                Plant.IO.ResetUC();

            else if ((UC.type & UC.UCTYPE_ENABLED) != 0)
            {
                // With the enabled bit set, each module bit sets its flag independently, so
                // several modules can be flagged at once.
                if ((UC.type & UC.UCTYPE_DALI1) != 0)
                    MODULO_DALI1 = true;
                if ((UC.type & UC.UCTYPE_DALI2) != 0)
                    MODULO_DALI2 = true;
                if ((UC.type & UC.UCTYPE_DMX) != 0)
                    MODULO_DMX = true;

                // Only DALI1+DALI2, DALI1+DMX, DALI1 alone and DMX alone get a named label. DALI2
                // alone gives "  ???   ", and DALI2 with DMX gives "MOD_DMX ". Labels are padded
                // to eight characters like the other LCD texts.
                if (MODULO_DALI1 == true)
                {
                    if (MODULO_DALI2 == true)
                    {
                        PgmTypestr = "MOD_DAL2";
                    }
                    else if (MODULO_DMX == true)
                    {
                        PgmTypestr = "MOD_DAMX";
                    }
                    else
                    {
                        PgmTypestr = "MOD_DAL1";
                    }
                }
                else if (MODULO_DMX == true)
                {
                    PgmTypestr = "MOD_DMX ";
                }
                else
                {
                    PgmTypestr = "  ???   ";
                }
            }
            else
            {
                // Without the enabled bit, DALI1 is assumed and the second DALI output is probed;
                // a zero daliout2_linkdefault after daliout2_test(200) adds DALI2.
                MODULO_DALI1 = true;
                PgmTypestr = "MOD_DAL1";



                

                t3 = Dali.daliout2_test(200);
                if (Dali.daliout2_linkdefault == 0)
                {
                    PgmTypestr = "MOD_DAL2";
                    MODULO_DALI2 = true;
                }
            }


            // Clears the first 16 entries of the DALI level history and repeat counters before any
            // frame is built.
            for (t3 = 0; t3 < 16; t3++)
            {
                m_dalioldgrvalues[t3] = 0;
                m_valinstcounter[t3] = 0;
            }

            //démarage moniteur
            Monitor monitemp = new Monitor();




            //démarage serveur Tcp/Ip
            Tcpmodbusserver.init();


            // The menu starts on the level-0 page. The loop later compares the current handler
            // with level0 and info to decide whether to do any control work.
            Ihm ihmDisplaytemp = new Ihm();
            Ihm.ihmpgm_handler = new Ihm.ihmpgm_delegate(MenuPages.ihmpgm_level0);
            Ihm.ihmpgm_returnhandler = new Ihm.ihmpgm_delegate(MenuPages.ihmpgm_level0);
            Ihm.ihmpgm_level = 0;
            Ihm.ihmpgm_returnlevel = 0;



            {
                regmodifflag = false;
                object value = null;
                int regvalue = 0;




                //Set registers for disabling Daylight saving time
                try
                {
                    // Turns automatic daylight saving off. Each registry step has its own try, so
                    // a missing key (GetValue returns null and the cast throws) skips only that
                    // step.
                    value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Clock", "AutoDST", 1);
                    regvalue = (int)value;
                    if (regvalue != 0)
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Clock", "AutoDST", 0, Microsoft.Win32.RegistryValueKind.DWord);
                        regmodifflag = true;
                    }
                }
                catch (Exception ex)
                {

                }

                //Set register for disabling fat file system cache
                try
                {
                    // Turns the FAT file system cache off when it is enabled; any change is saved
                    // together with the others below.
                    value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\System\\StorageManager\\FATFS", "EnableCache", 1);
                    regvalue = (int)value;
                    if (regvalue != 0)
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\System\\StorageManager\\FATFS", "EnableCache", 0, Microsoft.Win32.RegistryValueKind.DWord);
                        regmodifflag = true;
                    }
                }
                catch (Exception ex)
                {

                }


                //Set register for httpd, used to rewrite default file
                try
                {
                    // Points the HTTPD service at _HTTPD.DLL when it names anything else,
                    // including when the value is absent.
                    value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Services\\HTTPD", "Dll", null);
                    str = (string)value;
                    if (str != "_HTTPD.DLL")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_LOCAL_MACHINE\\Services\\HTTPD", "Dll", "_HTTPD.DLL", Microsoft.Win32.RegistryValueKind.String);
                        regmodifflag = true;
                    }
                }
                catch (Exception ex)
                {

                }

                //saving registry changes
                if (regmodifflag == true)
                    UpdateLib.UDLSaveRegistry();

            }



            //initialisation de la date (avec mode chgtheure)
            IO.RTC_init();
            Ihm.ihm_strtolcdafflinebytes(0, 0, "RTC ...");
            Ihm.ihm_affactualize(0, true, true);

            // Blocks with no time limit until the RTC code sets isrenewed; the flag is read under
            // RTC_initlocker every 20 ms.
            do
            {
                lock (Plant.RTC.RTC_initlocker)
                {
                    regmodifflag = Plant.RTC.isrenewed;
                }
                System.Threading.Thread.Sleep(20);
            } while (regmodifflag != true);
            RTC.GetTime(ref m_datetemp);

            // Forces the first loop pass to load the configuration.
            ControllerConfig.dataenabled = false;

            // When the configuration file cannot be opened, the message stays on the LCD for ten
            // seconds and startup continues.
            if (XML.ModuloConfOpen() == false)
            {
                Ihm.ihm_strtolcdafflinebytes(0, 0, "Pb File ");
                Ihm.ihm_strtolcdafflinebytes(1, 0, "Conf    ");
                Ihm.ihm_affactualize(0, true, true);

                System.Threading.Thread.Sleep(10000);
            }


            XML.ModuloConfEthernetparamsApply();

            //Webserver
            Webserverpgm.Init_WebserverData();

            // A failure to create or activate the server is only logged; the loop still calls the
            // Webserverpgm handlers every pass.
            WebServer myServer;
            try
            {
                myServer = new WebServer();

                // Both event handlers are attached before Activate; the loop also calls
                // CDPP_OnBaliseFound_handler and CDPP_OnPostRequesthandler on each pass.
                WebServer.CDPP.OnBaliseFound += new CustomDynamicPagesProcessor.OnBaliseFoundEventHandler(Webserverpgm.CDPP_OnBaliseFound);
                WebServer.CDPP.OnPostRequest += new CustomDynamicPagesProcessor.OnPostRequestEventHandler(Webserverpgm.CDPP_OnPostRequest);

                myServer.Activate();
            }
            catch (Exception ex)
            {
                Console.WriteLine("WebServer / " + ex.ToString());
            }


            // Counters are restored only after the module flags are known, because rowbase and the
            // column count depend on them.
            counters.initfromfile();






            FileStream fileconf;
            StreamWriter datafile;



            // Endless control loop; every early continue sleeps 2 ms first, and every pass begins
            // by re-arming the watchdog.
            while (true)
            {
                // Placed before every continue, so skipped passes re-arm the watchdog too.
                Plant.WDT.WdtTrigger(30000);




                // Reload block: runs whenever no configuration is enabled and no download is in
                // progress. If loading fails, dataenabled stays false and the block runs again on
                // the next pass.
                if ((ControllerConfig.dataenabled == false) && (ControllerConfig.datadownloading == false))
                {

                    // A finished download is stored first, in this order: header, the first
                    // 64-byte block, the info and structure blocks, the rounded se area, then the
                    // uce blocks.
                    if (ControllerConfig.datadownloadtostore == true)
                    {
                        Ihm.ihm_strtolcdafflinebytes(0, 0, "Updating");
                        Ihm.ihm_strtolcdafflinebytes(1, 0, "file....");
                        Ihm.ihm_affactualize(0, true, true);

                        using (fileconf = new FileStream(ControllerConfig.pathFlashConfFile, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // The header takes 12 + 21 + 1 bytes: version, pilot type and
                            // checksum.
                            fileconf.Write(ControllerConfig.Wincpfileheader.wincpversion, 0, 12);
                            fileconf.Write(ControllerConfig.Wincpfileheader.pilotetype, 0, 21);
                            fileconf.WriteByte(ControllerConfig.Wincpfileheader.checksum);

                            fileconf.Write(ControllerConfig.cpflash, 0, 64);

                            // The first 64 bytes give the block counts that size every following
                            // write.
                            Config.data.CPfileconf.from64bytesarray(ControllerConfig.cpflash, 0);
                            fileconf.Write(ControllerConfig.cpflash, 64, 64 * (Config.data.CPfileconf.cpinfoblocnb + Config.data.CPfileconf.cpstructblocnb));

                            // The se area length is built in three parts, each rounded up to a
                            // multiple of 64 with (x & 0xFFFC0) + 0x40 when the low six bits are
                            // nonzero. For example, 100 bytes gives 64 + 64 = 128.
                            templ = Config.data.CPfileconf.cpstructseblocnb;
                            if ((templ & 0x3F) != 0)
                            {
                                templ = (templ & 0xFFFC0) + 0x00000040;
                            }
                            // Name bytes, CPNAME_OCCUPANCY per entry, are added to the rounded
                            // length, which is then rounded again; comment bytes follow the same
                            // way.
                            templ += (uint)ControllerConfig.CPNAME_OCCUPANCY * Config.data.CPfileconf.cpstructsenblocnb;
                            if ((templ & 0x3F) != 0)
                            {
                                templ = (templ & 0xFFFC0) + 0x00000040;
                            }
                            templ += (uint)ControllerConfig.CPCOMMENT_SIZE * Config.data.CPfileconf.cpstructsecblocnb;
                            if ((templ & 0x3F) != 0)
                            {
                                templ = (templ & 0xFFFC0) + 0x00000040;
                            }
                            fileconf.Write(ControllerConfig.cpse, 0, (int)templ);

                            // The uce area is 64 bytes per block.
                            fileconf.Write(ControllerConfig.cpuce, 0, 64 * Config.data.CPfileconf.cpstructuceblocnb);
                            fileconf.Flush();
                        }

                        // Clears the IHM run type, reissues the run command and resets both menu
                        // levels before the new file is loaded below.
                        Config.eeprom.ihmrun.type = 0;
                        Monitor.moni_runcmd(ref Config.eeprom.ihmrun, ref Monitor.MONIdata.dayrunning.def[0], false);
                        Config.eeprom.ihmmenulevel = 0;
                        Config.eeprom.ihmmenulevelinfo = 0;

                        System.Threading.Thread.Sleep(2000);

                        ControllerConfig.datadownloadtostore = false;
                        // datadownloadednewfile makes the load below copy language, passwords and
                        // location from the new uce block into the eeprom image.
                        ControllerConfig.datadownloadednewfile = true;
                    }

                    // Both steps must return 0: the file is read into the raw arrays, then
                    // converted into Config.data.
                    if ((Config.fileTocparrays(ControllerConfig.pathFlashConfFile) == 0) && (Config.cpdataarraysToclass() == 0))
                    {
                        eepromtowrite = 0;
                        if (ControllerConfig.datadownloadednewfile == true)
                        {
                            eepromtowrite = 1;

                            // cpuce layout used here: byte 0 language, 1 time-change enable, 2..17
                            // passwords 0 to 3 at four bytes each, 18..25 location, and passwords
                            // 4 to 7 from offset 10 + 4*t3 (t3 = 4 gives 26, t3 = 7 gives 38).
                            Config.eeprom.uce.ihm_langue = ControllerConfig.cpuce[0];
                            Config.eeprom.uce.chgthourenable = ControllerConfig.cpuce[1];

                            for (t3 = 0; t3 < 4; t3++)
                                Config.eeprom.uce.password[t3] = BitConverter.ToUInt32(ControllerConfig.cpuce, 2 + (4 * t3));
                            Config.eeprom.uce.location.from8bytesarray(ControllerConfig.cpuce, 18);
                            for (t3 = 4; t3 < 8; t3++)
                                Config.eeprom.uce.password[t3] = BitConverter.ToUInt32(ControllerConfig.cpuce, 10 + (4 * t3));

                            ControllerConfig.datadownloadednewfile = false;
                        }
                        else if (Config.eeprom.readfromfile() != 0)
                        {
                            // An unreadable eeprom file is replaced by defaults, which are written
                            // back below.
                            Config.eeprom.reinit();
                            eepromtowrite = 1;
                        }

                        if (eepromtowrite == 1)
                            Config.eeprom.writetofile();


                        XML.ModuloConfSystemPwdsApply();




                        // Seeds Station.datesys from the RTC, so the first tick comparison in the
                        // loop starts from the current time.
                        RTC.GetTime(ref m_datetemp);
                        Station.datesys = m_datetemp;
                        Config.eeprom.date_chgthivetemaj(ref Config);


                        //Passage en mode de fonctionnement autonome
                        if (MODULO_DMX == true)
                        {
                            // Each DMX channel's default level, then its group number, is pushed
                            // before control starts.
                            for (t3 = 0; t3 < Dmx.DMX_CHANNELSNB; t3++)
                            {
                                tabout[t3] = Config.data.CPdmxchannel.grval[t3].valdefault;
                            }
                            t1 = Dmx.dmxsend_defaultvalues(0x00, tabout, Dmx.DMX_CHANNELSNB);

                            for (t3 = 0; t3 < Dmx.DMX_CHANNELSNB; t3++)
                            {
                                tabout[t3] = Config.data.CPdmxchannel.grval[t3].gr;
                            }
                            t1 = Dmx.dmxsend_confgroups(0x00, tabout, Dmx.DMX_CHANNELSNB);

                        }

                        // From here the loop runs the control part on every pass.
                        ControllerConfig.dataenabled = true;


                        // Coordinates become signed minutes of arc: 45 degrees 30 minutes with the
                        // sign flag set gives -(60*45 + 30) = -2730.
                        Station.latitude = (short)(60 * Config.eeprom.uce.location.latitude.deg + Config.eeprom.uce.location.latitude.min);
                        if (Config.eeprom.uce.location.latitude.sign != 0)
                            Station.latitude = (short)(0 - (60 * Config.eeprom.uce.location.latitude.deg + Config.eeprom.uce.location.latitude.min));
                        Station.longitude = (short)(60 * Config.eeprom.uce.location.longitude.deg + Config.eeprom.uce.location.longitude.min);
                        if (Config.eeprom.uce.location.longitude.sign != 0)
                            Station.longitude = (short)(0 - (60 * Config.eeprom.uce.location.longitude.deg + Config.eeprom.uce.location.longitude.min));
                        // The UTC offset is negated in the same way when its sign flag is set.
                        Station.UTC = Config.eeprom.uce.location.UTCoffset;
                        if (Config.eeprom.uce.location.UTCoffsetsign != 0)
                            Station.UTC = (short)(0 - Config.eeprom.uce.location.UTCoffset);
                        astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);




                        // A zero-time slot carrying project 0's saved run, passed to the AMB and
                        // CW restore calls below.
                        ControllerConfig.TimeSlot runtemp;
                        runtemp.run = Config.eeprom.monirun[0];
                        runtemp.min = 0;
                        runtemp.h = 0;

                        // Restores each project's saved run by type; any other type does nothing
                        // here.
                        for (t3 = 0; t3 < ControllerConfig.CP_MAXPROJNB; t3++)
                        {
                            switch (Config.eeprom.monirun[t3].type)
                            {
                                case ControllerConfig.CPRUN_AMB: //AMB
                                    Monitor.moni_runcmdamb_1(ref Config.eeprom.monirun[t3], ref runtemp, t3, false);
                                    break;
                                case ControllerConfig.CPRUN_AMBCW: //CW
                                    Monitor.moni_runcmdambcw_1(ref Config.eeprom.monirun[t3], ref runtemp, t3, false);
                                    break;
                                case ControllerConfig.CPRUN_SCNDYN: //AMB DYN
                                    Monitor.MONIdata.rundata[t3] = Config.eeprom.monirun[t3];
                                    Monitor.moni_ambdynnew(t3, Config.eeprom.monirun[t3]);
                                    break;
                                default:
                                    break;
                            }
                        }
                        Monitor.moni_runcmd(ref Config.eeprom.ihmrun, ref Monitor.MONIdata.dayrunning.def[0], false);

                        Monitor.moni_calminhandle(ref Config.eeprom.ihmrun);

                        // When the saved menu level is 0, the info page opens at the saved info
                        // level with level 0 as its return page. Otherwise only the level number
                        // is restored and the handler is left as it was.
                        Ihm.ihmpgm_level = Config.eeprom.ihmmenulevel;
                        if (Ihm.ihmpgm_level == 0)
                        {
                            Ihm.ihmpgm_handler = new Ihm.ihmpgm_delegate(MenuPages.ihmpgm_info);
                            Ihm.ihmpgm_level = Config.eeprom.ihmmenulevelinfo;
                            Ihm.ihmpgm_returnhandler = new Ihm.ihmpgm_delegate(MenuPages.ihmpgm_level0);
                            Ihm.ihmpgm_returnlevel = 0;
                        }



                    }
                }

                Ihm.ihm_keybhandle();
                // Delegate equality compares target and method, so newly created delegates match
                // the stored handler. While any page other than level 0 or info is open, the rest
                // of the pass is skipped: no Modbus handling, light control or counting.
                if ((Ihm.getihmpgmhandler() != new Ihm.ihmpgm_delegate(MenuPages.ihmpgm_level0))
                        && (Ihm.getihmpgmhandler() != new Ihm.ihmpgm_delegate(MenuPages.ihmpgm_info)))
                {
                    System.Threading.Thread.Sleep(2);
                    continue;
                }



                // Handles the received Modbus data once and clears the pending count.
                if (Tcpmodbusserver.getnbdatatohandle() > 0)
                {
                    Tcpmodbusserverpgm.rechandle(Tcpmodbusserver.getnbdatatohandle());
                    Tcpmodbusserver.resetnbdatatohandle();
                }



                // Control is skipped when no configuration is loaded, or when the IHM is in TCP/IP
                // mode and not master.
                if ((ControllerConfig.dataenabled == false) || ((ControllerConfig.ihmmode_master == false) && (ControllerConfig.ihmmode_TCPIP)))
                {


                    System.Threading.Thread.Sleep(2);
                    continue;
                }





                Webserverpgm.CDPP_OnBaliseFound_handler();
                Webserverpgm.CDPP_OnPostRequesthandler();
                // Modulo_enable == 0 stops the pass after the web handlers have run.
                if (Webserverpgm.Modulo_enable == 0)
                {
                    System.Threading.Thread.Sleep(2);
                    continue;
                }



                RTC.GetTime(ref m_datetemp);
                //fichier log

                if (exitrequest != true)
                {
                    // Writes one timestamp per boot, and only while the log is under 8191 bytes;
                    // exitrequest stops later passes from writing again.
                    if (fidlog.Length < 8191)
                    {
                        datafile = File.AppendText(pathlogfile);
                        try
                        {
                            datafile.WriteLine(m_datetemp.ToShortDateString() + " " + m_datetemp.Hour.ToString("00") + ":" + m_datetemp.Minute.ToString("00"));
                            datafile.Flush();
                        }
                        finally
                        {
                            if (datafile != null)
                                datafile.Dispose();

                        }
                    }
                    exitrequest = true;
                }



                timejump_timer = false;
                minute_timer = false;
                secondtick_timer = false;
                midnight_timer = false;





                // Station.datesys holds the time of the last processed second, so a different day
                // or minute means a new one has begun since then.
                if (Station.datesys.Day != m_datetemp.Day)
                {
                    midnight_timer = true;
                }

                if (Station.datesys.Minute != m_datetemp.Minute)
                {
                    minute_timer = true;
                    // minutecounter counts minute changes. The 41st change, with the counter
                    // already at 40, sets countersave_timer and restarts the count, so counters
                    // are saved on every 41st minute change.
                    if (minutecounter < 40)
                    {
                        minutecounter++;
                    }
                    else
                    {
                        countersave_timer = true;
                        minutecounter = 0;
                    }
                }

                // timejump_timer is set only when the seconds skip a step, meaning the time jumped
                // rather than ticking by one. The once-per-second work is driven by secondtick_timer.
                if (Station.datesys.Second != m_datetemp.Second)
                {
                    // The expected previous second is 59 for second 0 and second - 1 otherwise; 58
                    // followed by 0, or 10 followed by 12, both count as a jump.
                    if (m_datetemp.Second == 0)
                    {
                        if (Station.datesys.Second != 59)
                        {
                            timejump_timer = true;
                        }
                    }
                    else
                    {
                        if ((m_datetemp.Second - 1) != Station.datesys.Second)
                        {
                            timejump_timer = true;
                        }
                    }

                    // The reference time moves only on a second change; later passes compare
                    // against this value.
                    Station.datesys = DateTime.FromFileTime(m_datetemp.ToFileTime());

                    secondtick_timer = true;

                    // Reads one detector address per second, round-robin.
                    dalireadcounter++;
                    if (dalireadcounter >= ControllerConfig.CPDALI_BAL_NB)
                        dalireadcounter = 0;

                    // The number of frames the detector read used is kept and counted against
                    // DALI1's budget this second.
                    if (MODULO_DALI1 == true)
                        dali1_framedatasent = Monitor.moni_readDALIdetectors(dalireadcounter);

                    if (MODULO_DALI2 == true)
                    {
                        Monitor.moni_readDALI2status(dalireadcounter);
                        // The DALI2 status read counts as one frame on that line.
                        dali2_framedatasent = 1;
                    }
                }
                if (minute_timer)
                {

                    // Minute work: the date is updated for the time change and the minute log
                    // entry is taken.
                    Config.eeprom.date_chgthiveteeactualize(ref Config);
                    Webserverpgm.Webserver_CaptRVB_LogMinute();
                }
                if ((minute_timer) || (midnight_timer))
                {
                    if (midnight_timer)
                    {
                        //calcul suntime
                        astro.astrocalc(Station.latitude, Station.longitude, Station.UTC, ref Station.datesys, ref Station.suntime);
                    }
                    // Runs on every minute change as well as at midnight, after the sun times have
                    // been recomputed for the new day.
                    Monitor.moni_calminhandle(ref Config.eeprom.ihmrun);
                }



                if (secondtick_timer == true)
                {
                    // Reads every sensor into the shared value array together with its validity
                    // flag.
                    for (t3 = 0; t3 < ControllerConfig.CPCAPT_NB; t3++)
                    {
                        Monitor.MONITORshare.detectvaluevalid[t3] = Monitor.moni_getdetectvalue(t3, ref Monitor.MONITORshare.detectvalue[t3]);
                    }

                    // Snapshots each project's run so changes made by this second's condition
                    // handling can be detected below; timeforce counts down once per second and
                    // stops at 0.
                    for (t3 = 0; t3 < ControllerConfig.CP_MAXPROJNB; t3++)
                    {
                        Monitor.MONITORshare.rundatatemp[t3] = Monitor.MONIdata.rundata[t3];

                        if (Monitor.MONIdata.timeforce[t3] != 0)
                        {
                            Monitor.MONIdata.timeforce[t3]--;
                        }
                    }


                    // With a global condition list running, its up to 16 entries are evaluated.
                    // Entries are 1-based with 0 meaning empty, and 0xFF is passed where a project
                    // index would go.
                    if (Monitor.MONIdata.globalrun.type == ControllerConfig.CPRUN_CONDLIST)
                    {
                        for (t3 = 0; t3 < 16; t3++)
                        {
                            if (Config.data.CPcondlist[Monitor.MONIdata.globalrun.nb].cond[t3] != 0)
                            {
                                Monitor.moni_condhandle((byte)(Config.data.CPcondlist[Monitor.MONIdata.globalrun.nb].cond[t3] - 1), 0xFF);
                            }
                        }
                    }
                    else
                    {
                        ControllerConfig.CPRUN rundatatemp;
                        for (t3 = 0; t3 < ControllerConfig.CP_MAXPROJNB; t3++)
                        {
                            rundatatemp.type = Config.eeprom.monirun[t3].type;
                            rundatatemp.nb = Config.eeprom.monirun[t3].nb;
                            // Otherwise each project running a single condition evaluates it,
                            // provided CP_romisprojvalid accepts that project.
                            if ((rundatatemp.type == ControllerConfig.CPRUN_COND) &&
                                    (ControllerConfig.CP_romisprojvalid(ref Config.data.CPcond[rundatatemp.nb].projvalid, t3) != 0) // 3/06/14 - modif
                                    )
                            {
                                Monitor.moni_condhandle(rundatatemp.nb, t3);
                            }
                        }

                    }


                    for (t3 = 0; t3 < ControllerConfig.CP_MAXPROJNB; t3++)
                    {
                        // A project whose run type or number changed this second gets its dynamic
                        // ambience restarted with the new run.
                        if ((Monitor.MONIdata.rundata[t3].type != Monitor.MONITORshare.rundatatemp[t3].type) || (Monitor.MONIdata.rundata[t3].nb != Monitor.MONITORshare.rundatatemp[t3].nb))
                        {
                            Monitor.moni_ambdynnew(t3, Monitor.MONIdata.rundata[t3]);
                        }
                    }

                    //Projecteurs dyn

                    Monitor.moni_majdatascndynprojs();


                    //Calcul Value Instantannée



                    for (t3 = 0; t3 < ControllerConfig.CP_MAXPROJNB; t3++)
                    {
                        // Per-project values are computed first, then the group values derived
                        // from them. The sends below read the results from valinstcal and
                        // valinstcalafterfade.
                        Monitor.moni_calcvalues(t3);
                    }

                    Monitor.moni_calcgrvalues();




                    // DALI1 is told there are two channels when DALI2 exists, so scene requests
                    // stay pending until channel 2 has sent them too.
                    if (MODULO_DALI1 == true)
                    {
                        if (MODULO_DALI2 == true)
                        {
                            t1 = daliframeprojdatasend(2, 1, ref dali1_overflow, ref dali1_framedatasent);
                        }
                        else
                        {
                            t1 = daliframeprojdatasend(1, 1, ref dali1_overflow, ref dali1_framedatasent);
                        }
                        // 0xFF means the send failed; it is reported the same way as a frame
                        // overflow.
                        if (t1 == 0xFF)
                            dali1_overflow = true;
                    }

                    // Leaves a 40 ms gap between the DALI1 and DALI2 sends.
                    System.Threading.Thread.Sleep(40);

                    if (MODULO_DALI2 == true)
                    {
                        t1 = daliframeprojdatasend(2, 2, ref dali2_overflow, ref dali2_framedatasent);
                        if (t1 == 0xFF)
                            dali2_overflow = true;
                    }

                    //controle projectors DMX

                    if (MODULO_DMX == true)
                    {

                        for (t3 = 0; t3 < 12; t3++)
                            tabmoddataX[t3] = 0x00;


                        for (t3 = 0; t3 < Dmx.DMX_GROUPSNB; t3++)
                        {
                            // projchaffect >> 2 is a 1-based project number with 0 meaning
                            // unassigned; t2-- turns it into a project index. The same decoding is
                            // used in the counting loops and in daliframeprojdatasend.
                            t2 = (byte)(Config.data.CPdmxgrtp.gr[t3].projchaffect >> 2);
                            if (t2 != 0)
                            {
                                t2--;
                                if (Monitor.MONIdata.rundata[t2].type != 0)
                                {
                                    // The group's bit is set when its project runs and its fade is
                                    // 0x11 or has both 0x30 bits set.
                                    if ((Monitor.MONIdata.projdata[t2].fade == 0x11) || ((Monitor.MONIdata.projdata[t2].fade & 0x30) == 0x30))
                                    {
                                        tabmoddataX[t3 >> 3] |= ControllerConfig.CP_mask8bitsOn[(t3 & 0x07)];
                                    }
                                }
                                // DMX group levels follow the DALI1 groups in valinstcal, at index
                                // CPDALI_GR_NB + group.
                                tabmoddataXvalue[t3] = Monitor.MONIdata.valinstcal[ControllerConfig.CPDALI_GR_NB + t3];
                            }
                        }
                        t1 = Plant.Dmx.dmxsend_groupsvalues(tabmoddataX, tabmoddataXvalue);
                    }

                    //comptage projecteurs
                    counters.timecounter++;

                    // DALI1 groups count in rows 0..CPDALI_GR_NB - 1. A running scene counts in
                    // column SCENE_OFFSET + scene - 1 (scene 3 goes to 258). Otherwise level L
                    // counts in column 1 + L (128 goes to 129), and also in the ON column when L
                    // is nonzero.
                    for (t3 = 0; t3 < ControllerConfig.CPDALI_GR_NB; t3++)
                    {
                        t2 = (byte)(Config.data.CPdaligrtp.gr[t3].projchaffect >> 2);

                        if (t2 != 0)
                        {
                            t2--;

                            if (Monitor.MONIdata.dalisceneprocessing[t2] != 0)
                            {
                                counters.counter[t3, Counters.SCENE_OFFSET + Monitor.MONIdata.dalisceneprocessing[t2] - 1]++;
                            }
                            else
                            {
                                counters.counter[t3, Counters.VALUE_OFFSET + Monitor.MONIdata.valinstcal[t3]]++;
                                if (Monitor.MONIdata.valinstcal[t3] != 0)
                                    counters.counter[t3, Counters.ON_OFFSET]++;
                            }
                        }
                    }


                    if (MODULO_DALI2 == true)
                    {
                        // DALI2 groups count in rows CPDALI_GR_NB + t3, the same rows DMX uses;
                        // their levels sit after the DMX groups in valinstcal, at CPDALI_GR_NB +
                        // CPDMX_GR_NB + t3.
                        for (t3 = 0; t3 < ControllerConfig.CPDALI_GR_NB; t3++)
                        {
                            t2 = (byte)(Config.data.CPdaligrtp2.gr[t3].projchaffect >> 2);

                            if (t2 != 0)
                            {
                                t2--;

                                if (Monitor.MONIdata.dalisceneprocessing[t2] != 0)
                                {
                                    counters.counter[ControllerConfig.CPDALI_GR_NB + t3, Counters.SCENE_OFFSET + Monitor.MONIdata.dalisceneprocessing[t2] - 1]++;
                                }
                                else
                                {
                                    counters.counter[ControllerConfig.CPDALI_GR_NB + t3, Counters.VALUE_OFFSET + Monitor.MONIdata.valinstcal[ControllerConfig.CPDALI_GR_NB + ControllerConfig.CPDMX_GR_NB + t3]]++;
                                    if (Monitor.MONIdata.valinstcal[ControllerConfig.CPDALI_GR_NB + ControllerConfig.CPDMX_GR_NB + t3] != 0)
                                        counters.counter[ControllerConfig.CPDALI_GR_NB + t3, Counters.ON_OFFSET]++;
                                }
                            }
                        }
                    }
                    if (MODULO_DMX == true)
                    {
                        // DMX groups only count ON seconds; no level or scene column is touched
                        // for them.
                        for (t3 = 0; t3 < Dmx.DMX_GROUPSNB; t3++)
                        {
                            t2 = (byte)(Config.data.CPdmxgrtp.gr[t3].projchaffect >> 2);

                            if (t2 != 0)
                            {
                                t2--;


                                if (Monitor.MONIdata.valinstcal[ControllerConfig.CPDALI_GR_NB + t3] != 0)
                                    counters.counter[ControllerConfig.CPDALI_GR_NB + t3, Counters.ON_OFFSET]++;
                            }
                        }
                    }
                    // Writes the file on the second tick of the pass in which the 41st minute
                    // change was seen.
                    if (countersave_timer)
                        counters.loadtofile();


                    if ((dali1_overflow == true) || (dali2_overflow == true) || (timejump_timer == true))
                    {
                        // The LCD refresh gets the inverse of LED1's current state, plus a last
                        // argument saying whether a DALI overflow or a time jump happened this
                        // second.
                        Ihm.ihm_affactualize(0, (Ihm.ihm_lcdled1() == false) ? true : false, true);
                    }
                    else
                    {
                        Ihm.ihm_affactualize(0, (Ihm.ihm_lcdled1() == false) ? true : false, false);
                    }




                    // dmxdimmerdownload_c stays true from a minute tick until the next second tick
                    // without one.
                    if (dmxdimmerdownload_c == true && (minute_timer == false))
                    {
                        dmxdimmerdownload_c = false;
                    }
                    if (minute_timer)
                        dmxdimmerdownload_c = true;
                }



                // Every event flag and both overflows are cleared, so an overflow is reported only
                // on the pass that raised it.
                secondtick_timer = false;
                minute_timer = false;
                countersave_timer = false;
                midnight_timer = false;
                dali1_overflow = false;
                dali2_overflow = false;
                System.Threading.Thread.Sleep(2);
            }
        }
        /// <summary>
        /// Builds and sends one second's frames for one DALI line in
        /// Monitor.MONITORshare.dalidatasend. The four sections are scene requests, fade-0x33
        /// levels, fade-0x11 levels and the remaining levels. k is the committed length: whenever
        /// the built length plus nbframedatasent would exceed 30, overflow is set, the list is cut
        /// back to k and later sections are skipped. It returns the number of words sent, or 0xFF
        /// when the line accepted fewer than k.
        /// </summary>
        public static byte daliframeprojdatasend(byte cpchannelsnb, byte channelnb, ref bool overflow, ref byte nbframedatasent)
        {
            ControllerConfig.CPDALIGRTP datapntrtemp;
            int chanoffset;
            int grvaloffset;

            Plant.Dali.dalisendframe_delegate _daliout;

            byte i2;
            byte ii;
            byte i;
            byte k;
            byte t2;

            byte[] c = new byte[2];

            // Per group, 0 until a section handles it: 1 scene, 2 fade 0x33, 3 fade 0x11, 4 plain
            // level. Later sections skip groups already marked, so each group gets at most one
            // frame per call.
            byte[] sceneunused = new byte[ControllerConfig.CPDALI_GR_NB];

            



            datapntrtemp = Config.data.CPdaligrtp;

            chanoffset = 0;
            grvaloffset = 0;
            _daliout = new Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_noanswer);


            
            // Channel 2 uses the second group table, history offset CPDALI_GR_NB and level offset
            // CPDALI_GR_NB + CPDMX_GR_NB, matching where Main counts and computes DALI2 levels.
            if (channelnb == 2)
            {
                datapntrtemp = Config.data.CPdaligrtp2;
                chanoffset = ControllerConfig.CPDALI_GR_NB;
                grvaloffset = ControllerConfig.CPDALI_GR_NB + ControllerConfig.CPDMX_GR_NB;
                _daliout = new Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_noanswer);
            }


            ii = 0;
            k = 0;



            for (i = 0; i < ControllerConfig.CPDALI_GR_NB; i++)
            {
                sceneunused[i] = 0;
            }


            for (i = 0; i < ControllerConfig.CP_MAXPROJNB; i++)
            {

                // A running project whose daliscenecommand has 0x90 as its high byte carries a
                // scene request in its low byte.
                if ((Monitor.MONIdata.rundata[i].type != 0)
                        && ((Monitor.MONIdata.daliscenecommand[i] & 0xFF00) == 0x9000)
                        )
                {
                    // Only the first group assigned to the project receives the scene, and that
                    // group is then marked 1.
                    for (i2 = 0; i2 < ControllerConfig.CPDALI_GR_NB; i2++)
                    {
                        t2 = (byte)(datapntrtemp.gr[i2].projchaffect >> 2);
                        if (t2 == (i + 1))
                        {
                            t2 = (byte)(Monitor.MONIdata.daliscenecommand[i] & 0xFF);
                            // Each scene request takes four words: its own prefix carrying the
                            // command byte's high nibble, two 0xFF2E words, then the frame.
                            Monitor.MONITORshare.dalidatasend[ii++] = (ushort)(0xA300 | (t2 >> 4));
                            Monitor.MONITORshare.dalidatasend[ii++] = 0xFF2E;
                            Monitor.MONITORshare.dalidatasend[ii++] = 0xFF2E;
                            // The frame follows DALI group addressing: high byte 0x80 + 2*group +
                            // 1 (command bit set), low byte 0x10 + n for go-to-scene n. ToUInt16
                            // on a little-endian target puts c[0] low, so group 2 with command
                            // byte 0x35 gives prefix 0xA303 and frame 0x8515.
                            c[1] = (byte)(0x80 + i2 + i2 + 1);
                            c[0] = (byte)(0x10 + (t2 & 0x0F));
                            Monitor.MONITORshare.dalidatasend[ii++] = BitConverter.ToUInt16(c, 0);
                            sceneunused[i2] = 1;
                            break;
                        }
                    }

                    // Checked after every scene project, even one with no matching group; on
                    // overflow that project's four words are dropped by going back to k.
                    if ((ii + nbframedatasent) > 30)
                    {
                        overflow = true;
                        ii = k;
                        break;
                    }
                    // A request is cleared only on the last line sent this second (channelnb
                    // reaching cpchannelsnb), so with two lines both send it.
                    if (channelnb >= cpchannelsnb)
                    {
                        Monitor.MONIdata.daliscenecommand[i] = 0;
                    }
                    k = ii;
                }
            }

            //scene
            if (!overflow)
            {
                // Section prefix; it is removed again below if no group adds a frame after it.
                Monitor.MONITORshare.dalidatasend[ii++] = 0xA305;
                Monitor.MONITORshare.dalidatasend[ii++] = 0xFF2E;
                Monitor.MONITORshare.dalidatasend[ii++] = 0xFF2E;

                for (i = 0; i < ControllerConfig.CPDALI_GR_NB; i++)
                {
                    if (sceneunused[i] == 0)
                    {

                        t2 = (byte)(datapntrtemp.gr[i].projchaffect >> 2);
                        if (t2 != 0)
                        {
                            t2--;

                            // Groups whose project runs with fade 0x33 send their after-fade level
                            // when it differs from the last one sent on this line.
                            if ((Monitor.MONIdata.rundata[t2].type != 0)
                                    && (Monitor.MONIdata.projdata[t2].fade == 0x33)
                                    && (m_dalioldgrvalues[chanoffset + i] != Monitor.MONIdata.valinstcalafterfade[grvaloffset + i])
                                    )
                            {

                                // DALI direct level: high byte 128 + 2*group, low byte the level,
                                // so group 5 at level 200 gives 0x8AC8.
                                Monitor.MONITORshare.byte2array[1] = (byte)(128 + i + i);
                                Monitor.MONITORshare.byte2array[0] = Monitor.MONIdata.valinstcalafterfade[grvaloffset + i];
                                Monitor.MONITORshare.dalidatasend[ii++] = BitConverter.ToUInt16(Monitor.MONITORshare.byte2array, 0);
                                // If this frame breaks the budget, it and any uncommitted prefix
                                // are dropped (ii back to k). The group keeps its old history, so
                                // it is tried again next second.
                                if ((ii + nbframedatasent) > 30)
                                {
                                    overflow = true;
                                    ii = k;
                                    break;
                                }
                                k = ii;
                                // History is updated only for frames that were committed.
                                m_dalioldgrvalues[chanoffset + i] = Monitor.MONIdata.valinstcalafterfade[grvaloffset + i];
                                sceneunused[i] = 2;
                            }
                        }
                    }
                }
                // An empty section is removed: with k = 4 the prefix makes ii = 7 = k + 3, so ii
                // returns to 4.
                if (ii == (k + 3))
                {
                    ii = k;
                }
            }

            //fade immédiat
            if (!overflow)
            {
                Monitor.MONITORshare.dalidatasend[ii++] = 0xA302;
                Monitor.MONITORshare.dalidatasend[ii++] = 0xFF2E;
                Monitor.MONITORshare.dalidatasend[ii++] = 0xFF2E;

                for (i = 0; i < ControllerConfig.CPDALI_GR_NB; i++)
                {
                    if (sceneunused[i] == 0)
                    {

                        t2 = (byte)(datapntrtemp.gr[i].projchaffect >> 2);
                        if (t2 != 0)
                        {
                            t2--;
                            
                            // Same as the section above, but for fade 0x11 and the instantaneous
                            // level in valinstcal.
                            if ((Monitor.MONIdata.rundata[t2].type != 0)
                                    && (Monitor.MONIdata.projdata[t2].fade == 0x11)
                                    && (m_dalioldgrvalues[chanoffset + i] != Monitor.MONIdata.valinstcal[grvaloffset + i])
                                    )
                            {

                                Monitor.MONITORshare.byte2array[1] = (byte)(128 + i + i);
                                Monitor.MONITORshare.byte2array[0] = Monitor.MONIdata.valinstcal[grvaloffset + i];
                                Monitor.MONITORshare.dalidatasend[ii++] = BitConverter.ToUInt16(Monitor.MONITORshare.byte2array, 0);
                                if ((ii + nbframedatasent) > 30)
                                {
                                    overflow = true;
                                    ii = k;
                                    break;
                                }
                                k = ii;
                                m_dalioldgrvalues[chanoffset + i] = Monitor.MONIdata.valinstcal[grvaloffset + i];
                                sceneunused[i] = 3;
                            }
                        }
                    }
                }
                if (ii == (k + 3))
                {
                    ii = k;
                }
            }


            //time/projmode/fade
            if (!overflow)
            {
                Monitor.MONITORshare.dalidatasend[ii++] = 0xA300;
                Monitor.MONITORshare.dalidatasend[ii++] = 0xFF2E;
                Monitor.MONITORshare.dalidatasend[ii++] = 0xFF2E;



                for (i = 0; i < ControllerConfig.CPDALI_GR_NB; i++)
                {
                    if (sceneunused[i] == 0)
                    {

                        t2 = (byte)(datapntrtemp.gr[i].projchaffect >> 2);
                        if (t2 != 0)
                        {
                            t2--;

                            {
                                // While the project's scene runs, no level is sent; history
                                // becomes 0xFF and the repeat count 0, so the level is sent again
                                // after the scene unless it equals 0xFF.
                                if (Monitor.MONIdata.dalisceneprocessing[t2] != 0)
                                {

                                    m_dalioldgrvalues[chanoffset + i] = 0xFF;
                                    m_valinstcounter[chanoffset + i] = 0;

                                }
                                else if (Monitor.MONIdata.rundata[t2].type != 0)
                                {
                                    // A level is sent when its project has neither stop time nor
                                    // fade, or when the level has not changed since it was last
                                    // sent, which is the periodic refresh case.
                                    if (((Monitor.MONIdata.projdata[t2].timestop == 0) && (Monitor.MONIdata.projdata[t2].fade == 0)) || (m_dalioldgrvalues[chanoffset + i] == Monitor.MONIdata.valinstcal[grvaloffset + i]))
                                    {


                                        if (m_dalioldgrvalues[chanoffset + i] == Monitor.MONIdata.valinstcal[grvaloffset + i])
                                        {
                                            m_valinstcounter[chanoffset + i]++;
                                            // The count wraps from 11 back to 3, so a steady level
                                            // cycles through 3..10, a period of eight seconds.
                                            if (m_valinstcounter[chanoffset + i] > 10)
                                            {
                                                m_valinstcounter[chanoffset + i] = 3;
                                            }
                                        }
                                        else
                                        {
                                            m_valinstcounter[chanoffset + i] = 0;
                                        }


                                        // A changed level is sent, and so are the next two seconds
                                        // (counts 1 and 2). From then on a group is resent when
                                        // (count - 3) & 3 equals group % 4, which is twice in each
                                        // eight-second cycle, i.e. every four seconds, with only a
                                        // quarter of the groups due in any second.
                                        if ((m_valinstcounter[chanoffset + i] < 3) || (((m_valinstcounter[chanoffset + i] - 3) & 3) == (i % 4)))
                                        {
                                            // Level 0 is sent as DALI command 0 (off) to the
                                            // group, with address byte 129 + 2*group, instead of
                                            // as a direct level.
                                            if (Monitor.MONIdata.valinstcal[grvaloffset + i] == 0)
                                            {
                                                Monitor.MONITORshare.byte2array[1] = (byte)(129 + i + i);
                                                Monitor.MONITORshare.byte2array[0] = 0;
                                            }
                                            else
                                            {
                                                Monitor.MONITORshare.byte2array[1] = (byte)(128 + i + i);
                                                Monitor.MONITORshare.byte2array[0] = Monitor.MONIdata.valinstcal[grvaloffset + i];
                                            }
                                            Monitor.MONITORshare.dalidatasend[ii++] = BitConverter.ToUInt16(Monitor.MONITORshare.byte2array, 0);
                                            if ((ii + nbframedatasent) > 30)
                                            {
                                                overflow = true;
                                                ii = k;
                                                break;
                                            }
                                            k = ii;
                                            m_dalioldgrvalues[chanoffset + i] = Monitor.MONIdata.valinstcal[grvaloffset + i];
                                            sceneunused[i] = 4;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (ii == (k + 3))
                {
                    ii = k;
                }
            }



            t2 = 0;


            // Nothing is sent when no section committed a frame, and 0 is returned.
            if (k != 0)
            {
                // The sender returns how many words went out. A short count reinitialises that
                // line's flag, waits 10 ms and returns 0xFF, which the caller records as an
                // overflow.
                if (_daliout(Monitor.MONITORshare.dalidatasend, k) != k)
                {
                    if (channelnb == 2)
                    {
                        Dali.daliout2_reinitflagpxa();
                    }
                    else
                    {
                        Dali.daliout1_reinitflagpxa();
                    }

                    System.Threading.Thread.Sleep(10);
                    return 0xFF;
                }
            }



            // Returns the number of 16-bit words sent on this line this second.
            return k;
        }

    }
}
