/*
 * Runs a three-button, two-line front panel as a menu state machine, and uses it to edit network
 * settings, the clock, a lock flag, and DALI bus addressing, levels and groups. Keyboard reports
 * reach ihm_keyboardactualize, which stores the button byte under a lock. On each pass
 * ihm_keybhandle takes one copy of that byte, times held long-press combinations with RTC timers,
 * and otherwise calls the delegate in ihmpgm_handler, which switches on ihmpgm_level. Handlers
 * write text into two shared line buffers and call ihm_affactualize, which builds one I2C frame
 * and sends it only when the text, blink position or LEDs differ from the last frame. Menus move
 * between steps by changing ihmpgm_level and hand over by replacing ihmpgm_handler, coming back
 * through a stored return handler and level. All DALI menus share static frame buffers, send
 * through the public send and receive delegates, and block the caller with fixed Thread.Sleep
 * pauses.
 */
using System;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;



namespace Plant
{
     /// <summary>
     /// Front-panel menu engine. Every menu is a static handler stored in ihmpgm_handler, with its
     /// own step number in ihmpgm_level. ihm_keybhandle calls the handler once per keyboard event,
     /// so each case draws the screen, reads the buttons and picks the next step.
     /// </summary>
     public   class Ihm
    {
        /// <summary>
        /// Button byte layout: bits 0, 2 and 4 are short presses of buttons 1 to 3, and bits 1, 3
        /// and 5 are long presses. 42 is all three long bits, so ANDing with it clears the short
        /// presses and keeps the long ones.
        /// </summary>
        public const byte keyb_resetBPsh= 42; //mask BP code
        public const byte keyb_maskBPsh1 = 1; //mask BP code
        public const byte keyb_maskBPsh2 = 4;
        public const byte keyb_maskBPsh3 = 16;
        public const byte keyb_maskBPlg1 = 2; //mask BP code
        public const byte keyb_maskBPlg2 = 8;
        public const byte keyb_maskBPlg3 = 32;
        /// <summary>
        /// Counted in 100 ms RTC ticks, so 30 means a combination must be held for 3 s.
        /// </summary>
        private const int  m_keybpressedtimer100mslength= 30; //3 secondes pour rec BP

        /// <summary>
        /// Signature of every menu handler. ihmpgm_handler starts null, so a handler has to be
        /// assigned before ihm_keybhandle first reaches its default branch.
        /// </summary>
        public delegate void ihmpgm_delegate();

        //lcd and keyboard state
        private static byte[] m_lcd_afflg0 = Encoding.ASCII.GetBytes("         ");
        /// <summary>
        /// Each line buffer holds 9 bytes. Columns 0-7 are written by ihm_strtolcdafflinebytes, and
        /// the ninth byte is copied into the frame but then overwritten there with 0.
        /// </summary>
        private static byte[] m_lcd_afflg1 = Encoding.ASCII.GetBytes("         ");
        /// <summary>
        /// Copies of the last frame that was sent. ihm_affactualize compares against them to skip
        /// unchanged refreshes.
        /// </summary>
        private static byte[] m_lcd_afflg0prec = Encoding.ASCII.GetBytes("         ");
        private static byte[] m_lcd_afflg1prec = Encoding.ASCII.GetBytes("         ");
        /// <summary>
        /// With this at 0, both LEDs false and the previous-frame copies equal to the buffers, a
        /// first ihm_affactualize call with blink 0, LEDs off and unchanged text sends nothing.
        /// </summary>
        private static byte m_lcd_blinkprec = 0;
        /// <summary>
        /// LED states from the last sent frame. Menus pass ihm_lcdled1 and ihm_lcdled2 back in when
        /// they redraw, so a plain refresh leaves the LEDs as they were.
        /// </summary>
        private static bool m_led1 = false;
        private static bool m_led2 = false;
        /// <summary>
        /// Latest raw button byte from a keyboard report. It is read and written only under
        /// m_keyblocker.
        /// </summary>
        private static byte m_keyb = 0;
        /// <summary>
        /// Copy of m_keyb taken at the start of a pass of ihm_keybhandle: the switch, the button
        /// tests and the handler all see it. m_keybnew tells that a report came in since the copy.
        /// </summary>
        private static byte m_keybpass = 0;
        /// <summary>
        /// Guards m_keyb and m_keybnew. ihm_keyboardactualize writes them on the report path, while
        /// ihm_keybhandle copies them and ihm_keyboardreset rewrites them.
        /// </summary>
        private static object m_keyblocker = new object();
        /// <summary>
        /// Lets ihm_keyboardreset tell a report that arrived during a pass apart from the byte the
        /// pass started with.
        /// </summary>
        private static bool m_keybnew = false;
        /// <summary>
        /// Start values for each combination's 3 s hold. Each is filled through
        /// RTC.RTC_timer100msstart by reference and later given to RTC.RTC_timer100mshandle
        /// together with the 30-tick length.
        /// </summary>
        private static int m_keybpressedlg12timer = 0;
        private static int m_keybpressedlg13timer = 0;
        private static int m_keybpressedlg23timer = 0;
        private static int m_keybpressedlg123timer = 0;
        /// <summary>
        /// True while a combination's hold is being timed. It is cleared when the hold toggles its
        /// menu, when another combination is pressed, or when no combination is held.
        /// </summary>
        private static bool m_keybpressedlg12timerOn = false;
        private static bool m_keybpressedlg13timerOn = false;
        private static bool m_keybpressedlg23timerOn = false;
        private static bool m_keybpressedlg123timerOn = false;
        /// <summary>
        /// Toggled by each completed 3 s hold and cleared when a different combination is pressed.
        /// Only the default branch of ihm_keybhandle turns them into lmenuselect.
        /// </summary>
        private static bool m_menu12On = false;
        private static bool m_menu13On = false;
        private static bool m_menu23On = false;
        private static bool m_menu123On = false;
        /// <summary>
        /// Records which combination menu is on (12, 13, 23 or 123), or 0 when none is.
        /// </summary>
        private static byte lmenuselect = 0;
        /// <summary>
        /// The released flags stay false after a combination toggles its menu. This stops a
        /// continued hold from toggling it again every 3 s.
        /// </summary>
        private static bool m_keybpressedlg12released = true;
        private static bool m_keybpressedlg13released = true;
        private static bool m_keybpressedlg23released = true;
        private static bool m_keybpressedlg123released = true;

        //menu program state
        public static int ihmpgm_incrementBPlong = 0;
        /// <summary>
        /// Set when the record button is seen. Menu handlers are not called again until all buttons
        /// are reported up, so one long press is not acted on twice.
        /// </summary>
        public static bool ihmpgm_waitforBPreleased = false;
        /// <summary>
        /// The handler ihm_keybhandle calls. Menus hand over by replacing it and setting
        /// ihmpgm_level, usually to 0 so that the new handler runs its set-up step first.
        /// </summary>
        public static ihmpgm_delegate ihmpgm_handler = null;
        /// <summary>
        /// Escape from a top-level step copies these two values back into ihmpgm_handler and
        /// ihmpgm_level.
        /// </summary>
        public static ihmpgm_delegate ihmpgm_returnhandler = null;
        /// <summary>
        /// Step number inside the current handler. Each handler's default case sets it back to 0,
        /// so an unknown value restarts that menu from its set-up step.
        /// </summary>
        public static byte ihmpgm_level = 0;
        public static byte ihmpgm_returnlevel = 0;

         /// <summary>
         /// Editing copies of the network settings. The editors change only these, and the values
         /// reach Ethernet only when the last octet or character is recorded.
         /// </summary>
         private static byte [] IPcurrentadrbytes = new byte[4];
        private static byte[] IPadrdefaultBytes = new byte[4];
        private static byte[] IPmaskBytes = new byte[4];
        private static byte[] IPgatewayBytes = new byte[4];
        private static byte[] IPDNSBytes = new byte[4];
        /// <summary>
        /// One byte longer than the 8-character name, so that index 8 can be kept 0 as a stop for
        /// the length scan in steps 28-35.
        /// </summary>
        private static byte[] IPHostnameBytes = new byte[9];
        //ethernet parameters locked definition
        private static bool ihmpgm_ethernet_locked = false;
        /// <summary>
        /// This flag is separate from ihmpgm_locked. It is the one that ihmpgm_ethernet checks
        /// before saving network settings.
        /// </summary>
        public static bool is_ihmpgm_ethernet_locked() { return ihmpgm_ethernet_locked; }
        public static void set_ihmpgm_ethernet_lock(bool locked) {ihmpgm_ethernet_locked=locked;}
        /// <summary>
        /// 0 is shown as fixed IP and any other value as DHCP. The step-6 editor toggles it between
        /// 0 and 1.
        /// </summary>
        private static int IPmode =0;

        /// <summary>
        /// Loads the persisted lock state. If the registry read fails, the exception is only logged
        /// and ihmpgm_locked keeps its initial value of 0, which means unlocked.
        /// </summary>
        public Ihm()
        {
            // If the key is absent, GetValue returns null and the cast to int throws, so that case
            // also ends in the catch and leaves the state unlocked.
            try
            {
                //read lock state from registry
                ihmpgm_locked = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Apps\CALNETIA", "Lock", 0);
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
        }

        //
        //lcd block
        //
        public static bool ihm_lcdled1() { return m_led1; }
        public static bool ihm_lcdled2() { return m_led2; }

        /// <summary>
        /// Returns an empty string when the line is not 0 or 1, or when offset and nbytes fall
        /// outside the 9-byte buffer.
        /// </summary>
        public static string ihm_lcdafflinebytestostr(int line, int offset, int nbytes)
        {
            try
            {
                if (line == 0) return Encoding.ASCII.GetString(m_lcd_afflg0, offset, nbytes);
                if (line == 1) return Encoding.ASCII.GetString(m_lcd_afflg1, offset, nbytes);
            }
            catch (Exception) { return ""; }
            return "";
        }

        /// <summary>
        /// Writes at most up to column 8 of the line. The length is clipped, for example offset 5
        /// with 6 bytes copies only 3. An offset above 8 writes nothing.
        /// </summary>
        public static void ihm_strtolcdafflinebytes(int line, int offset, byte[] buffer, int offsetbuffer, int nbbytes)
        {
            if (offset > 8) return;
            int length = (offset + nbbytes <= 8) ? nbbytes : 8 - offset;
            // Line values other than 0 and 1 are ignored. BlockCopy still needs buffer to hold
            // offsetbuffer plus the clipped length in bytes.
            if (line == 0) System.Buffer.BlockCopy(buffer, offsetbuffer, m_lcd_afflg0, offset, length);
            else if (line == 1) System.Buffer.BlockCopy(buffer, offsetbuffer, m_lcd_afflg1, offset, length);
        }

        public static void ihm_strtolcdafflinebytes(int line, int offset, string str)
        {
            // Unlike the byte overload, this one also rejects offset 8. For example, offset 3 with
            // an 8-character string keeps the first 5 characters, while a 5-character string fits
            // whole.
            if (offset >= 8) return;
            int length = (str.Length + offset > 8) ? 8 - offset : str.Length;
            // Argument errors from GetBytes, such as a negative offset, are swallowed and leave
            // the line as it was.
            try
            {
                if (line == 0) Encoding.ASCII.GetBytes(str, 0, length, m_lcd_afflg0, offset);
                else if (line == 1) Encoding.ASCII.GetBytes(str, 0, length, m_lcd_afflg1, offset);
            }
            catch (Exception) { }
        }

        //send lcd lines, blink position and leds only when something changed
        public static void ihm_affactualize(byte blink, bool led1, bool led2)
        {
            // The blink position and the LEDs are compared first. Only when they all match are the
            // 9 bytes of each line scanned against the copies of the last frame.
            bool changed = (m_lcd_blinkprec != blink) || (m_led1 != led1) || (m_led2 != led2);
            if (!changed)
            {
                for (int i = 0; i < m_lcd_afflg0.Length; i++)
                {
                    if (m_lcd_afflg0[i] != m_lcd_afflg0prec[i] || m_lcd_afflg1[i] != m_lcd_afflg1prec[i]) { changed = true; break; }
                }
            }
            if (!changed) return;

            // The LED states are stored only once a change is found, so the values kept always
            // match what was last sent.
            m_led1 = led1;
            m_led2 = led2;
            // Frame layout: bytes 0-7 hold line 0, byte 8 is 0, bytes 9-16 hold line 1, byte 17 is
            // 0, byte 18 is the blink position, and bytes 19-20 are the LEDs as 0 or 1.
            byte[] frame = new byte[21];
            Array.Copy(m_lcd_afflg0, 0, frame, 0, 9);
            Array.Copy(m_lcd_afflg1, 0, frame, 9, 9);
            frame[8] = 0;
            frame[17] = 0;
            frame[18] = blink;
            frame[19] = (byte)(led1 ? 1 : 0);
            frame[20] = (byte)(led2 ? 1 : 0);
            // The previous-frame copies are updated only after the send. If UCsendcmd throws, they
            // stay old and the next call sends the whole frame again.
            I2C.UCsendcmd(I2C.I2C_UCCMD_SYSTEM_IHMRENEW, frame, 21);
            Array.Copy(m_lcd_afflg0, m_lcd_afflg0prec, m_lcd_afflg0.Length);
            Array.Copy(m_lcd_afflg1, m_lcd_afflg1prec, m_lcd_afflg1.Length);
            m_lcd_blinkprec = blink;
        }

        //
        //keyboard block
        //
        public static void ihm_keyboardactualize(byte[] frame, byte length)
        {
            // Only 3-byte reports are accepted, and byte 2 carries the button bits. Reports of any
            // other length are dropped without touching m_keyb.
            if (length == 3)
            {
                // Setting m_keybnew stops ihm_keyboardreset at the end of a running pass from
                // overwriting this fresh byte.
                lock (m_keyblocker) { m_keyb = frame[2]; m_keybnew = true; }
            }
        }

        /// <summary>
        /// Clears the short-press bits of the pass's copy after they have been handled once.
        /// Long-press bits stay set until the next report replaces them, and a report that came
        /// in during the pass is kept for the next one.
        /// </summary>
        public static void ihm_keyboardreset() { lock (m_keyblocker) { if (!m_keybnew) m_keyb = (byte)(m_keybpass & keyb_resetBPsh); } }

        /// <summary>
        /// Tests the pass copy, so it reports any short or long bit as it was when ihm_keybhandle
        /// started.
        /// </summary>
        public static bool ihm_keybpressed() { return m_keybpass != 0; }

        private static bool ihm_keybBP1short() { return (m_keybpass & keyb_maskBPsh1) != 0; }
        private static bool ihm_keybBP2short() { return (m_keybpass & keyb_maskBPsh2) != 0; }
        private static bool ihm_keybBP3short() { return (m_keybpass & keyb_maskBPsh3) != 0; }
        private static bool ihm_keybBP1long() { return (m_keybpass & keyb_maskBPlg1) != 0; }
        private static bool ihm_keybBP2long() { return (m_keybpass & keyb_maskBPlg2) != 0; }
        private static bool ihm_keybBP3long() { return (m_keybpass & keyb_maskBPlg3) != 0; }

        /// <summary>
        /// Button 1 short is select/plus, button 2 short is minus and button 3 short is escape.
        /// Their long presses are long plus, long minus and record.
        /// </summary>
        public static bool ihm_keybBPSelect_Plus() { return ihm_keybBP1short(); }
        public static bool ihm_keybBPMinus() { return ihm_keybBP2short(); }
        public static bool ihm_keybEscape() { return ihm_keybBP3short(); }
        public static bool ihm_keybBPLongPlus() { return ihm_keybBP1long(); }
        public static bool ihm_keybBPLongMinus() { return ihm_keybBP2long(); }
        public static bool ihm_keybBPRec() { return ihm_keybBP3long(); }

        //release state of a long pressed buttons combination
        private static void ihm_keybcomboclear(ref bool menuOn, ref bool released, ref bool timerOn)
        {
            // Called for the combinations that are not held. It switches their menus off and
            // re-arms them, so pressing one combination cancels the menus of the other three.
            menuOn = false;
            released = true;
            timerOn = false;
        }

        //toggle a combination menu after the combination is held long enough
        private static void ihm_keybcombohold(ref bool released, ref bool timerOn, ref int timer, ref bool menuOn)
        {
            // After a hold has toggled the menu, released stays false until a pass with no
            // combination reaches the default branch. Keeping the combination held therefore does
            // nothing more.
            if (!released) return;
            if (timerOn)
            {
                // When RTC_timer100mshandle reports the 30-tick length for this timer, the menu
                // flag flips and the timer stops.
                if (RTC.RTC_timer100mshandle(timer, m_keybpressedtimer100mslength))
                {
                    menuOn = !menuOn;
                    timerOn = false;
                    released = false;
                }
            }
            else
            {
                // The first pass that sees the combination only records the start. Later passes
                // with the same combination test it.
                RTC.RTC_timer100msstart(ref timer);
                timerOn = true;
            }
        }

        /// <summary>
        /// A pass with a long-press combination services only that combination and skips the menu,
        /// so menu handlers never run on a pass with two or more long bits set.
        /// </summary>
        public static void ihm_keybhandle()
        {
            // Only the long bits take part in the switch, because short presses are masked out.
            // The default branch covers no long press and single long presses.
            lock (m_keyblocker) { m_keybpass = m_keyb; m_keybnew = false; }
            // For example, a byte of 11 (short 1, long 1, long 2) masks to 10 and selects the 1+2
            // case. A byte of 2 masks to 2 and falls to default.
            switch (m_keybpass & keyb_resetBPsh)
            {
                // Each combination case clears the other three combinations first and then times
                // its own, and the next three cases follow the same pattern.
                case 10: //long 1 + long 2
                    ihm_keybcomboclear(ref m_menu13On, ref m_keybpressedlg13released, ref m_keybpressedlg13timerOn);
                    ihm_keybcomboclear(ref m_menu23On, ref m_keybpressedlg23released, ref m_keybpressedlg23timerOn);
                    ihm_keybcomboclear(ref m_menu123On, ref m_keybpressedlg123released, ref m_keybpressedlg123timerOn);
                    ihm_keybcombohold(ref m_keybpressedlg12released, ref m_keybpressedlg12timerOn, ref m_keybpressedlg12timer, ref m_menu12On);
                    break;
                case 34: //long 1 + long 3
                    ihm_keybcomboclear(ref m_menu12On, ref m_keybpressedlg12released, ref m_keybpressedlg12timerOn);
                    ihm_keybcomboclear(ref m_menu23On, ref m_keybpressedlg23released, ref m_keybpressedlg23timerOn);
                    ihm_keybcomboclear(ref m_menu123On, ref m_keybpressedlg123released, ref m_keybpressedlg123timerOn);
                    ihm_keybcombohold(ref m_keybpressedlg13released, ref m_keybpressedlg13timerOn, ref m_keybpressedlg13timer, ref m_menu13On);
                    break;
                case 40: //long 2 + long 3
                    ihm_keybcomboclear(ref m_menu12On, ref m_keybpressedlg12released, ref m_keybpressedlg12timerOn);
                    ihm_keybcomboclear(ref m_menu13On, ref m_keybpressedlg13released, ref m_keybpressedlg13timerOn);
                    ihm_keybcomboclear(ref m_menu123On, ref m_keybpressedlg123released, ref m_keybpressedlg123timerOn);
                    ihm_keybcombohold(ref m_keybpressedlg23released, ref m_keybpressedlg23timerOn, ref m_keybpressedlg23timer, ref m_menu23On);
                    break;
                case 42: //long 1 + long 2 + long 3
                    // Adding the third button to a held pair clears the pair's menu and starts a
                    // fresh 3 s hold for all three.
                    ihm_keybcomboclear(ref m_menu12On, ref m_keybpressedlg12released, ref m_keybpressedlg12timerOn);
                    ihm_keybcomboclear(ref m_menu13On, ref m_keybpressedlg13released, ref m_keybpressedlg13timerOn);
                    ihm_keybcomboclear(ref m_menu23On, ref m_keybpressedlg23released, ref m_keybpressedlg23timerOn);
                    ihm_keybcombohold(ref m_keybpressedlg123released, ref m_keybpressedlg123timerOn, ref m_keybpressedlg123timer, ref m_menu123On);
                    break;
                // No combination is held, so all combination timers are re-armed. If several menu
                // flags were somehow set, lmenuselect takes the last one tested.
                default:
                    m_keybpressedlg12released = true;
                    m_keybpressedlg13released = true;
                    m_keybpressedlg23released = true;
                    m_keybpressedlg123released = true;
                    m_keybpressedlg12timerOn = false;
                    m_keybpressedlg13timerOn = false;
                    m_keybpressedlg23timerOn = false;
                    m_keybpressedlg123timerOn = false;
                    lmenuselect = 0;
                    if (m_menu12On) lmenuselect = 12;
                    if (m_menu13On) lmenuselect = 13;
                    if (m_menu23On) lmenuselect = 23;
                    if (m_menu123On) lmenuselect = 123;
                    // Once nothing is pressed the wait is cleared, and the handler runs in that
                    // same cycle.
                    if (!ihmpgm_waitforBPreleased || !ihm_keybpressed())
                    {
                        ihmpgm_waitforBPreleased = false;
                        // The counter grows only while exactly one of long plus and long minus is
                        // held. Both held or neither held resets it.
                        if (ihm_keybBPLongPlus() != ihm_keybBPLongMinus()) ihmpgm_incrementBPlong++;
                        else ihmpgm_incrementBPlong = 0;
                        // The handler reads the same m_keybpass through the button helpers. It may
                        // replace ihmpgm_handler or ihmpgm_level for the next pass.
                        ihmpgm_handler();
                    }
                    break;
            }
            // Runs after the handler, so short presses are seen by exactly one handler call.
            ihm_keyboardreset();
        }

        public static ihmpgm_delegate getihmpgmhandler() { return ihmpgm_handler; }

        /// <summary>
        /// Network settings menu. Odd steps 1, 3 and 5 and steps 7, 12, 17, 22 and 27 are browse
        /// screens linked by plus and minus. The record button enters the step or steps after them
        /// for editing. Escape goes back to the caller stored in ihmpgm_returnhandler and
        /// ihmpgm_returnlevel.
        /// </summary>
        public static void ihmpgm_ethernet()
        {
            //clear BP
            if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;

            // Any record press sets ihmpgm_waitforBPreleased above, so after a record the handler
            // is not called again until a report with every button up arrives.
            switch (ihmpgm_level)
            {
                case 0:
                    // Step 0 runs without showing anything. It takes the first resolved IPv4 address
                    // of this host for display and snapshots the stored settings as editing copies.
                    IPHostEntry host=Dns.GetHostEntry(Dns.GetHostName());
                    // The loop stops at the first IPv4 entry. When there is none,
                    // IPcurrentadrbytes keeps its previous bytes, which start as 0.0.0.0.
                    foreach (IPAddress adr in host.AddressList) if (adr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) { System.Buffer.BlockCopy(adr.GetAddressBytes(),0,IPcurrentadrbytes,0,4); break; }
                   //get current parameters
                    System.Buffer.BlockCopy(Ethernet.IPadrdefaultBytes, 0, IPadrdefaultBytes, 0, 4);
                    System.Buffer.BlockCopy(Ethernet.IPmaskBytes, 0, IPmaskBytes, 0, 4);
                    System.Buffer.BlockCopy(Ethernet.IPgatewayBytes, 0, IPgatewayBytes, 0, 4);
                    System.Buffer.BlockCopy(Ethernet.IPDNSBytes, 0, IPDNSBytes, 0, 4);
                    // Only 8 hostname bytes are copied. Byte 8 of the editing copy is forced to 0
                    // by steps 27-35.
                    System.Buffer.BlockCopy(Ethernet.IPHostnameBytes, 0, IPHostnameBytes, 0, 8);
                    // After the mode is copied, step 0 moves to level 1 and returns without
                    // drawing, so the first screen appears on the next keyboard event.
                    IPmode = Ethernet.IPmode;
                    //go 
                     ihmpgm_level = 1;
                    
                    break;
                case 1:
                    // Both lines are padded to 8 characters so that every column of the previous
                    // screen is overwritten.
                    ihm_strtolcdafflinebytes(0, 0, "@IP =   ");
                    ihm_strtolcdafflinebytes(1, 0, " (info) ");
                    // Step 1 is the first browse item, so it handles plus but not minus.
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Plus skips over step 2, which is the detail view of this item, and lands on
                    // the next item.
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level += 2;
                    // Escape is tested after plus, so a report with both leaves by escape, and the
                    // return level replaces the level plus had set.
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        // Record opens the read-only detail view. Step 2 has no way forward, only
                        // escape back to step 1.
                        ihmpgm_level = 2;
                        ihmpgm_BPrecledtoggle(0);
                    }
                    break;
                case 2:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, IPcurrentadrbytes[0].ToString("000") + "." + IPcurrentadrbytes[1].ToString("000") + ".");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, " " + IPcurrentadrbytes[2].ToString("000") + "." + IPcurrentadrbytes[3].ToString("000"));
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) ihmpgm_level = 1;
                    break;
                   case 3:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@MAC =  ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, " (info) ");
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level += 2;
                    // Minus goes back to the IP item at step 1.
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level -= 2;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        ihmpgm_level = 4;
                        ihmpgm_BPrecledtoggle(0);
                    }
                    break;
                case 4:
                    // "x2" gives two lower-case hex digits, so each line shows three bytes as
                    // "aa:bb:cc", exactly 8 columns.
                    Ihm.ihm_strtolcdafflinebytes(0, 0,Ethernet.MacadrBytes[0].ToString("x2") + ":" + Ethernet.MacadrBytes[1].ToString("x2") + ":" + Ethernet.MacadrBytes[2].ToString("x2"));
                    Ihm.ihm_strtolcdafflinebytes(1, 0, Ethernet.MacadrBytes[3].ToString("x2") + ":" + Ethernet.MacadrBytes[4].ToString("x2") + ":" + Ethernet.MacadrBytes[5].ToString("x2"));
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) ihmpgm_level = 3;
                    break;

                 //case 5 read ip mode et show
                case 5:
                    // The mode is reloaded from Ethernet on every pass, so a value that was
                    // toggled in step 6 and left by escape is discarded here.
                    IPmode = Ethernet.IPmode;
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "IPMode  ");
                    if(IPmode==0)Ihm.ihm_strtolcdafflinebytes(1, 0, "IP FIX  ");
                    else Ihm.ihm_strtolcdafflinebytes(1, 0, "DHCP    ");      
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level += 2;
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level -= 2;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        ihmpgm_level = 6;
                        // Blink positions appear to count 0-7 on line 0 and 8 onward on line 1. 9
                        // marks the value on line 1 while it is being edited.
                        ihmpgm_BPrecledtoggle(9);
                    }
                    break;
                case 6:

                    // Plus and minus, short or long, all toggle the mode, since only the values 0
                    // and 1 are produced.
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "IPMode=?");
                    if(IPmode==0)Ihm.ihm_strtolcdafflinebytes(1, 0, "IP FIX  ");
                    else Ihm.ihm_strtolcdafflinebytes(1, 0, "DHCP    ");   
                    Ihm.ihm_affactualize(9, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Escape returns to step 5 without writing, and step 5 then reloads the stored
                    // mode.
                    if (Ihm.ihm_keybEscape()) {ihmpgm_level--;}
                    else if (Ihm.ihm_keybBPLongPlus() || Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongMinus() || Ihm.ihm_keybBPMinus() ){if(IPmode!=0) IPmode =0;else IPmode = 1;}
                    else if (Ihm.ihm_keybBPRec())
                    {
                        // When the Ethernet lock is set the edit is dropped, and "NOK LOCKED" is
                        // shown with both LEDs lit.
                        if (!ihmpgm_ethernet_locked)
                        {
                            // The mode is written to Ethernet and saved before the confirmation
                            // flash at blink 10, and then the level drops back to 5.
                            Ethernet.IPmode=IPmode;
                            Ethernet.recparameters();
                            ihmpgm_BPrecledtoggle(10);
                            ihmpgm_level--;
                        }
                        else
                        {
                            // The message replaces the screen at once. The level drops back to 5,
                            // whose next pass draws over it.
                            Ihm.ihm_strtolcdafflinebytes(0, 0, "  NOK   ");
                            Ihm.ihm_strtolcdafflinebytes(1, 0, " LOCKED ");
                            Ihm.ihm_affactualize(0, true, true); //clear screen
                            ihmpgm_level--;
                        }
                    }
                break;

                    //case 7 IP default format menu
                case 7:
                    // The editing copy is refreshed from Ethernet on every browse pass, so octets
                    // changed in steps 8-11 and abandoned by escape are reset here.
                    System.Buffer.BlockCopy(Ethernet.IPadrdefaultBytes, 0, IPadrdefaultBytes, 0, 4);
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IP=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Plus jumps 5 steps because steps 8-11 are the four octet editors of this
                    // item.
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level += 5;
                    // Minus goes back to the mode item at step 5, skipping its editor at step 6.
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level -= 2;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        // Record enters step 8, the editor for the first octet.
                        ihmpgm_level++;
                        ihmpgm_BPrecledtoggle(0);
                    }
                    break;
                //IP _default_1
                case 8:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IP=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(1)  " + IPadrdefaultBytes[0].ToString("000"));
                    // Blink 16 marks the 3-digit value that starts at column 5 of line 1.
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(),Ihm.ihm_lcdled2());
                    // Escape steps back one level. From step 8 that is the browse screen, and from
                    // a later octet it is the previous octet, whose edited value is kept.
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    // A plus or minus press changes the octet and ends the cycle here, so the same
                    // cycle never also acts on record.
                    if (ihmpgm_keybgetbyte(ref IPadrdefaultBytes[0])) return;
                    // Record moves on to the next octet without saving anything.
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP _default_2
                case 9:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IP=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(2)  " + IPadrdefaultBytes[1].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    // ihmpgm_keybgetbyte wraps 255 to 0 and 0 to 255, so any octet value can be
                    // reached in either direction.
                    if (ihmpgm_keybgetbyte(ref IPadrdefaultBytes[1])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP _default_3
                case 10:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IP=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(3)  " + IPadrdefaultBytes[2].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPadrdefaultBytes[2])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP _default_4
                case 11:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IP=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(4)  " + IPadrdefaultBytes[3].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPadrdefaultBytes[3])) return;
                    if (Ihm.ihm_keybBPRec())
                    {   if (!ihmpgm_ethernet_locked)
                        {
                            // The four octets are committed together on the last record, and only
                            // then is recparameters called. Leaving earlier with escape keeps the
                            // stored address.
                            for (int i = 0; i < 4; i++) Ethernet.IPadrdefaultBytes[i] = IPadrdefaultBytes[i];
                            Ethernet.recparameters();
                            // The flash uses blink 16 like the editor. Back on step 7, the browse
                            // pass reloads the copy from the values just saved.
                            ihmpgm_BPrecledtoggle(16);
                            // Goes back 4 steps to the item's browse screen, step 7.
                            ihmpgm_level -= 4;
                        }
                        else
                        {
                            // With the lock set the four edited octets are not stored, and the
                            // browse step reloads the old address on its next pass.
                            Ihm.ihm_strtolcdafflinebytes(0, 0, "  NOK   ");
                            Ihm.ihm_strtolcdafflinebytes(1, 0, " LOCKED ");
                            Ihm.ihm_affactualize(0, true, true); //clear screen
                            ihmpgm_level -= 4;
                        }
                    }
                    break;

                case 12:  //IP MASK format menu
                    System.Buffer.BlockCopy(Ethernet.IPmaskBytes, 0, IPmaskBytes, 0, 4);
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IPMask=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Plus and minus move 5 steps, forward to the gateway item at 17 or back to
                    // the address item at 7, past the mask's four octet editors.
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level += 5;
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level -= 5;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        ihmpgm_level++;
                        ihmpgm_BPrecledtoggle(0);
                    }
                    break;
                //IP MASK_1
                case 13:
                    // Steps 13-16 repeat the octet-editor pattern of steps 8-11 on the mask copy.
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IPMask=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(1)  " + IPmaskBytes[0].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPmaskBytes[0])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP MASK_2
                case 14:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IPMask=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(2)  " + IPmaskBytes[1].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPmaskBytes[1])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP MASK_3
                case 15:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IPMask=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(3)  " + IPmaskBytes[2].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPmaskBytes[2])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP MASK_4
                case 16:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "@IPMask=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(4)  " + IPmaskBytes[3].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPmaskBytes[3])) return;
                    if (Ihm.ihm_keybBPRec())
                    {
                        if (!ihmpgm_ethernet_locked)
                        {
                            // The mask is committed like the address: all four octets together,
                            // then saved, then back to browse step 12.
                            for (int i = 0; i < 4; i++) Ethernet.IPmaskBytes[i] = IPmaskBytes[i];
                            Ethernet.recparameters();
                            ihmpgm_BPrecledtoggle(16);
                            ihmpgm_level -= 4;
                        }
                        else
                        {
                            Ihm.ihm_strtolcdafflinebytes(0, 0, "  NOK   ");
                            Ihm.ihm_strtolcdafflinebytes(1, 0, " LOCKED ");
                            Ihm.ihm_affactualize(0, true, true); //clear screen
                            ihmpgm_level -= 4;
                        }
                    }
                    break;

                case 17:  //IP GATEWAY ADDRESS format menu
                    System.Buffer.BlockCopy(Ethernet.IPgatewayBytes, 0, IPgatewayBytes, 0, 4);
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "Gateway=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Plus goes to the DNS item at 22 and minus back to the mask item at 12.
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level += 5;
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level -= 5;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        ihmpgm_level++;
                        ihmpgm_BPrecledtoggle(0);
                    }
                    break;
                //IP GATEWAY ADDRESS_1
                case 18:
                    // Steps 18-21 edit the gateway copy one octet at a time and commit all four on
                    // the last record.
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "Gateway=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(1)  " + IPgatewayBytes[0].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPgatewayBytes[0])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP GATEWAY ADDRESS_2
                case 19:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "Gateway=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(2)  " + IPgatewayBytes[1].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPgatewayBytes[1])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP GATEWAY ADDRESS_3
                case 20:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "Gateway=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(3)  " + IPgatewayBytes[2].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPgatewayBytes[2])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP GATEWAY ADDRESS_4
                case 21:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "Gateway=");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(4)  " + IPgatewayBytes[3].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPgatewayBytes[3])) return;
                    if (Ihm.ihm_keybBPRec())
                    {
                        if (!ihmpgm_ethernet_locked)
                        {
                            for (int i = 0; i < 4; i++) Ethernet.IPgatewayBytes[i] = IPgatewayBytes[i];
                            Ethernet.recparameters();
                            ihmpgm_BPrecledtoggle(16);
                            ihmpgm_level -= 4;
                        }
                        else
                        {
                            Ihm.ihm_strtolcdafflinebytes(0, 0, "  NOK   ");
                            Ihm.ihm_strtolcdafflinebytes(1, 0, " LOCKED ");
                            Ihm.ihm_affactualize(0, true, true); //clear screen
                            ihmpgm_level -= 4;
                        }
                    }
                    break;

                case 22:  //IP DNS ADDRESS format menu
                    System.Buffer.BlockCopy(Ethernet.IPDNSBytes, 0, IPDNSBytes, 0, 4);
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "DNS=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Plus goes to the hostname item at 27 and minus back to the gateway item at
                    // 17.
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level += 5;
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level -= 5;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        ihmpgm_level++;
                        ihmpgm_BPrecledtoggle(0);
                    }
                    break;
                //IP DNS ADDRESS_1
                case 23:
                    // Steps 23-26 edit the DNS copy one octet at a time and commit all four on the
                    // last record.
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "DNS=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(1)  " + IPDNSBytes[0].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPDNSBytes[0])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP DNS ADDRESS_2
                case 24:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "DNS=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(2)  " + IPDNSBytes[1].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPDNSBytes[1])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP DNS ADDRESS_3
                case 25:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "DNS=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(3)  " + IPDNSBytes[2].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPDNSBytes[2])) return;
                    if (Ihm.ihm_keybBPRec()) { ihmpgm_level++; }
                    break;

                //IP DNS ADDRESS_4
                case 26:
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "DNS=    ");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "(4)  " + IPDNSBytes[3].ToString("000"));
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape()) { ihmpgm_level--; return; }
                    if (ihmpgm_keybgetbyte(ref IPDNSBytes[3])) return;
                    if (Ihm.ihm_keybBPRec())
                    {
                        if (!ihmpgm_ethernet_locked)
                        {
                            for (int i = 0; i < 4; i++) Ethernet.IPDNSBytes[i] = IPDNSBytes[i];
                            Ethernet.recparameters();
                            ihmpgm_BPrecledtoggle(16);
                            ihmpgm_level -= 4;
                        }
                        else
                        {
                            Ihm.ihm_strtolcdafflinebytes(0, 0, "  NOK   ");
                            Ihm.ihm_strtolcdafflinebytes(1, 0, " LOCKED ");
                            Ihm.ihm_affactualize(0, true, true); //clear screen
                            ihmpgm_level -= 4;
                        }
                    }
                    break;

                // Host name edit
                case 27:  //main host name selection
                    // The copy is reloaded from Ethernet on each browse pass, which also drops
                    // characters that were edited but not saved.
                    System.Buffer.BlockCopy(Ethernet.IPHostnameBytes, 0, IPHostnameBytes, 0, 8);
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "Hostname");
                    // Byte 8 is kept 0 so the name always ends within 8 characters.
                    IPHostnameBytes[8] = 0;
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    // All 8 bytes are decoded, and 0 bytes become NUL characters that reach the
                    // line buffer as 0 bytes.
                    Ihm.ihm_strtolcdafflinebytes(1, 0, Encoding.UTF8.GetString(IPHostnameBytes, 0, 8));
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Hostname is the last item, so plus is not handled, and minus goes back to
                    // the DNS item at 22.
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level -= 5;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        ihmpgm_level++;
                        ihmpgm_BPrecledtoggle(9);
                    }
                    break;
                // Steps 28-35 edit hostname character 0-7. The cursor blink is 9 plus the index,
                // which sits on the edited character in line 1.
                case 28:
                case 29:
                case 30:
                case 31:
                case 32:
                case 33:
                case 34:
                case 35:
                    IPHostnameBytes[8] = 0;
                    // For example, step 30 edits character 2 and blinks at 11.
                    int index = ihmpgm_level - 28;
                    int length = 0;
                    // The length runs to the first 0 byte, at most 8. A 0 byte stands for an empty
                    // position in the edit cycle.
                    for (length = 0; length < 8; length++) if (IPHostnameBytes[length] == 0) break;
                    Ihm.ihm_strtolcdafflinebytes(0, 0, "Hostname");
                    Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    // Only the bytes before the first 0 are drawn, so characters after an empty
                    // position are not shown even when they are set.
                    Ihm.ihm_strtolcdafflinebytes(1, 0, IPHostnameBytes, 0, length);
                    Ihm.ihm_affactualize((byte)(9 + index), Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape())
                    {
                        // Escape moves back one character. From character 0 it returns to step 27,
                        // which reloads the stored name and drops the edits.
                        ihmpgm_level--;
                        return;
                    }
                    if (Ihm.ihm_keybBPRec())
                    {  
                        // Record moves to the next character only while the current one lies
                        // inside the name. Recording at the end of the name, or on character 7,
                        // saves it.
                        if (index < 7 && index < length) ihmpgm_level ++;
                        else if (!ihmpgm_ethernet_locked)
                        {
                            // All 8 bytes are stored, including any that come after the first 0.
                            for (int i = 0; i < 8; i++) Ethernet.IPHostnameBytes[i] = IPHostnameBytes[i];
                            Ethernet.recparameters();
                            // For example, a 4-character name flashes at 13, the position just
                            // after its last character.
                            ihmpgm_BPrecledtoggle((byte)(9 + length));
                            // Back at step 27, the saved name is reloaded from Ethernet and shown.
                            ihmpgm_level = 27;
                        }
                        else
                        {
                            Ihm.ihm_strtolcdafflinebytes(0, 0, "  NOK   ");
                            Ihm.ihm_strtolcdafflinebytes(1, 0, " LOCKED ");
                            Ihm.ihm_affactualize(0, true, true); //clear screen
                            ihmpgm_level = 27;
                        }
                    }
                    // This runs after the record handling, so plus and minus still act in the same
                    // cycle as record.
                    if (ihmpgm_keybgetTCPIPvalidNameChar(ref IPHostnameBytes[index])) return;
                    break; 
                default:
                    // Any level outside 0-35 restarts this menu at step 0, which reloads all the
                    // settings.
                    ihmpgm_level = 0;
                    break;
            }//end switch
        }

        /// <summary>
        /// Cycles a hostname character through a-z, A-Z, 0-9, '.', '_', '-', and 0 (empty), then
        /// back to 'a'. Minus walks the same ring backwards, for example 'a' goes to 0 and 0 goes
        /// to '-'. Any other value is left unchanged but still counts as handled.
        /// </summary>
        public static bool ihmpgm_keybgetTCPIPvalidNameChar(ref byte data)
        { 
      //      'a' >= 97
      //      'z' <= 122
      //      'A' >= 65
      //      'Z' <= 90
      //      '0' >= 48
      //      '9' <= 57
      //      '.' == 46
      //      '_' == 95
      //      '-' == 45
      //      ' ' == 0

            if (Ihm.ihm_keybBPLongPlus() || Ihm.ihm_keybBPSelect_Plus())
            {
                // Each handled press waits 50 ms. For example, 'y' becomes 'z' and the next press
                // turns 'z' into 'A'.
                if (data >= 97 && data < 122) { data++; Thread.Sleep(50); return true; }
                if (data >= 65 && data < 90) { data++; Thread.Sleep(50); return true; }
                if (data >= 48 && data < 57) { data++; Thread.Sleep(50); return true; }
                if (data == 122) { data = 65; Thread.Sleep(50); return true; }
                if (data == 90) { data = 48; Thread.Sleep(50); return true; }
                if (data == 57) { data = 46; Thread.Sleep(50); return true; }
                if (data == 46) { data = 95; Thread.Sleep(50); return true; }
                if (data == 95) { data = 45; Thread.Sleep(50); return true; }
                if (data == 45) { data = 0; Thread.Sleep(50); return true; }
                if (data == 0) { data = 97; Thread.Sleep(50); return true; }
                Thread.Sleep(50); return true;
            }
            if (Ihm.ihm_keybBPLongMinus() || Ihm.ihm_keybBPMinus())
            {
                // Going down, 'A' goes to 'z', '0' goes to 'Z' and '.' goes to '9', so the ring
                // runs exactly backwards.
                if (data > 97 && data <= 122) { data--; Thread.Sleep(50); return true; }
                if (data > 65 && data <= 90) { data--; Thread.Sleep(50); return true; }
                if (data > 48 && data <= 57) { data--; Thread.Sleep(50); return true; }
                if (data == 97) { data = 0; Thread.Sleep(50); return true; }
                if (data == 0) { data = 45; Thread.Sleep(50); return true; }
                if (data == 45) { data = 95; Thread.Sleep(50); return true; }
                if (data == 95) { data = 46; Thread.Sleep(50); return true; }
                if (data == 46) { data = 57; Thread.Sleep(50); return true; }
                if (data == 48) { data = 90; Thread.Sleep(50); return true; }
                if (data == 65) { data = 122; Thread.Sleep(50); return true; }
                Thread.Sleep(50); return true;
            }
            // False means neither plus nor minus was pressed in this pass.
            return false;
        } 

        //
        //ihmpgm_dateblock
        //
        public delegate void ihmpgm_setdatedelegate();
        /// <summary>
        /// Working copy for the date and time editors. Step 0 reloads it from Station.datesys, so
        /// escape to step 0 discards edits.
        /// </summary>
        private static DateTime ihmpgm_datetemp = new DateTime();
        /// <summary>
        /// Optional callback that runs after a date save in step 2. The time save in step 4 does
        /// not call it.
        /// </summary>
        public static ihmpgm_setdatedelegate ihmpgm_datehandler = null;
        /// <summary>
        /// Date and time menu. Steps 1 and 3 show the date and time, and steps 2 and 4 edit them on
        /// a working copy that is written to the RTC only on record.
        /// </summary>
        public static void ihmpgm_date()
        {
            //clear button
             if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;
         
            // Because record sets the wait flag, a save is followed by at least one pass with no
            // buttons before the menu reacts again.
            switch (ihmpgm_level)
            {
                case 0:
                    // Passing through file time gives a new DateTime built from Station.datesys.
                    ihmpgm_datetemp = DateTime.FromFileTime(Station.datesys.ToFileTime());
                    ihmpgm_level = 1;
                   
                    break;
                case 1:
                    ihm_strtolcdafflinebytes(0, 0, "Date    ");
                    // ToShortDateString follows the current culture, and text longer than 8
                    // characters is clipped, so a 10-character date keeps only its first 8.
                    ihm_strtolcdafflinebytes(1, 0, ihmpgm_datetemp.ToShortDateString());
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Plus and minus both go to the time screen at step 3, since this menu has
                    // only two browse screens.
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level = 3;
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level = 3;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        // Record enters the date editor with a flash at blink 10. The frames and
                        // pauses match ihmpgm_BPrecledtoggle.
                        ihmpgm_level = 2;
                        Ihm.ihm_affactualize(10, false, false);
                        Thread.Sleep(30);
                        Ihm.ihm_affactualize(10, true, true);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(10, false, false);
                        Thread.Sleep(50);
                    }
                    break;
                case 2:
                    ihm_strtolcdafflinebytes(0, 0, "Date    ");
                    ihm_strtolcdafflinebytes(1, 0, ihmpgm_datetemp.ToShortDateString());
                    // While a long press is held, the step grows with ihmpgm_incrementBPlong: 1
                    // day for counts up to 10, 3 days for 11-20, a month for 21-35 and a year
                    // above 35, with 500 ms per pass.
                    Ihm.ihm_affactualize(10, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Escape returns to step 0, which reloads the working copy from
                    // Station.datesys and discards the edit.
                    if (Ihm.ihm_keybEscape()) ihmpgm_level = 0;
                    else if (Ihm.ihm_keybBPLongPlus()) { if (ihmpgm_incrementBPlong <= 10) ihmpgm_datetemp = ihmpgm_datetemp.AddDays(1); if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20) ihmpgm_datetemp = ihmpgm_datetemp.AddDays(3);if (ihmpgm_incrementBPlong > 20 && ihmpgm_incrementBPlong <= 35) ihmpgm_datetemp = ihmpgm_datetemp.AddMonths(1);if (ihmpgm_incrementBPlong > 35 ) ihmpgm_datetemp = ihmpgm_datetemp.AddYears(1); Thread.Sleep(500); }
                    else if (Ihm.ihm_keybBPSelect_Plus()) ihmpgm_datetemp = ihmpgm_datetemp.AddDays(1);
                    else if (Ihm.ihm_keybBPLongMinus()) { if (ihmpgm_incrementBPlong <= 10) ihmpgm_datetemp = ihmpgm_datetemp.AddDays(-1); if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20) ihmpgm_datetemp = ihmpgm_datetemp.AddDays(-3); if (ihmpgm_incrementBPlong > 20 && ihmpgm_incrementBPlong <= 35) ihmpgm_datetemp = ihmpgm_datetemp.AddMonths(-1); if (ihmpgm_incrementBPlong > 35) ihmpgm_datetemp = ihmpgm_datetemp.AddYears(-1); Thread.Sleep(500); }
                    else if (Ihm.ihm_keybBPMinus()) ihmpgm_datetemp = ihmpgm_datetemp.AddDays(-1);
                    else if (Ihm.ihm_keybBPRec())
                    {
                        //store date wit hour
                        try
                       {
                            // The RTC is set first and then Station.datesys. If SetTime throws,
                            // Station.datesys and the date callback are skipped and the error is only
                            // logged.
                            RTC.SetTime(ihmpgm_datetemp);
                            //update Station.datesys
                            Station.datesys = DateTime.FromFileTime(ihmpgm_datetemp.ToFileTime());

                            // The callback runs only if SetTime and the Station.datesys update
                            // both completed without throwing.
                            if (ihmpgm_datehandler != null) ihmpgm_datehandler();
                        }
                        catch (Exception e) { Console.WriteLine(e.ToString()); }

                        // The double flash after a save is sent whether or not the save succeeded.
                        Ihm.ihm_affactualize(10, false, false);
                        Thread.Sleep(30);
                        Ihm.ihm_affactualize(10, true, true);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(10, false, false);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(10, true, true);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(10, false, false);
                    }
                    break;
                case 3:
                    ihm_strtolcdafflinebytes(0, 0, "Time    ");
                    ihm_strtolcdafflinebytes(1, 0, "        ");
                    // The time starts at column 3 of line 1. Longer time strings are clipped at
                    // column 8.
                    ihm_strtolcdafflinebytes(1, 9 - 6, ihmpgm_datetemp.ToShortTimeString());
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Plus and minus both go back to the date screen at step 1.
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level = 1;
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level = 1;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        // Record enters the time editor with a flash at blink 16.
                        ihmpgm_level = 4;
                        Ihm.ihm_affactualize(16, false, false);
                        Thread.Sleep(30);
                        Ihm.ihm_affactualize(16, true, true);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(16, false, false);
                        Thread.Sleep(50);
                    }
                    break;
                case 4:
                    ihm_strtolcdafflinebytes(0, 0, "Time    ");
                    ihm_strtolcdafflinebytes(1, 0, "        ");
                    ihm_strtolcdafflinebytes(1, 9 - 6, ihmpgm_datetemp.ToShortTimeString());
                    // While a long press is held, the time moves by 1 minute for counts up to 10,
                    // 2 minutes for 11-20, 5 minutes for 21-30 and an hour above 30, with 500 ms
                    // per pass.
                    Ihm.ihm_affactualize(16, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Escape returns to step 0, which reloads the working copy and drops unsaved
                    // time changes.
                    if (Ihm.ihm_keybEscape()) ihmpgm_level = 0;
                    else if (Ihm.ihm_keybBPLongPlus()) { if (ihmpgm_incrementBPlong <= 10) ihmpgm_datetemp = ihmpgm_datetemp.AddMinutes(1); if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20) ihmpgm_datetemp = ihmpgm_datetemp.AddMinutes(2); if (ihmpgm_incrementBPlong > 20 && ihmpgm_incrementBPlong <= 30) ihmpgm_datetemp = ihmpgm_datetemp.AddMinutes(5);if (ihmpgm_incrementBPlong > 30) ihmpgm_datetemp = ihmpgm_datetemp.AddHours(1); Thread.Sleep(500); }
                    else if (Ihm.ihm_keybBPSelect_Plus()) ihmpgm_datetemp = ihmpgm_datetemp.AddMinutes(1);
                    else if (Ihm.ihm_keybBPLongMinus()) { if (ihmpgm_incrementBPlong <= 10) ihmpgm_datetemp = ihmpgm_datetemp.AddMinutes(-1); if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20) ihmpgm_datetemp = ihmpgm_datetemp.AddMinutes(-2); if (ihmpgm_incrementBPlong > 20 && ihmpgm_incrementBPlong <= 30) ihmpgm_datetemp = ihmpgm_datetemp.AddMinutes(-5);if (ihmpgm_incrementBPlong > 30)ihmpgm_datetemp = ihmpgm_datetemp.AddHours(-1); Thread.Sleep(500); }
                    else if (Ihm.ihm_keybBPMinus()) ihmpgm_datetemp = ihmpgm_datetemp.AddMinutes(-1);
                    else if (Ihm.ihm_keybBPRec())
                    {
                        //store date wit hour
                        try
                        {
                            // Unlike the date save, the time save does not call
                            // ihmpgm_datehandler.
                            RTC.SetTime(ihmpgm_datetemp);
                            //update Station.datesys
                            Station.datesys = DateTime.FromFileTime(ihmpgm_datetemp.ToFileTime());
                        }
                        catch (Exception e) { Console.WriteLine(e.ToString()); }

                        Ihm.ihm_affactualize(16, false, false);
                        Thread.Sleep(30);
                        Ihm.ihm_affactualize(16, true, true);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(16, false, false);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(16, true, true);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(16, false, false);
                    }
                    break;
                default:
                    ihmpgm_level = 0;
                    break;
            }//end switch
        }// end function
        //
        // ihmpgm_dateblock
        //

        //
        //ihmpgm_lockblock
        //
        public static int ihmpgm_locked = 0; //0 unlocked, 1 locked
        /// <summary>
        /// Value shown and toggled on screen. It becomes ihmpgm_locked only on record.
        /// </summary>
        private static int ihmpgm_locktemp = 0;
        /// <summary>
        /// Lock setting screen. Step 0 copies the current state, and every press of plus or minus
        /// toggles the copy between 0 and 1.
        /// </summary>
        public static void ihmpgm_lock()
        {
            // The level serves only as a first-call marker here: 0 loads the copy, and any other
            // value goes straight to key handling.
            if (ihmpgm_level == 0)
            {
                ihmpgm_locktemp = ihmpgm_locked;
                ihmpgm_level = 1;
            }

            //clear button
             if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;
         
           

                    // Escape leaves without saving, and the next entry at level 0 loads the stored
                    // state again.
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                        return;
                    }
                    else if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus() || Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus() )
                    {if(ihmpgm_locktemp==0) ihmpgm_locktemp=1; else ihmpgm_locktemp=0;}
                    if (Ihm.ihm_keybBPRec())
                    {
                        // The new state is stored in memory, then written to the registry as a
                        // DWORD, then the registry is saved. A failed write is only logged and the
                        // in-memory state still changes.
                        ihmpgm_locked = ihmpgm_locktemp;
                        try
                        {
                            //write to regitry
                            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Apps\CALNETIA",
                                                               "Lock",
                                                               ihmpgm_locked, Microsoft.Win32.RegistryValueKind.DWord);
                        }
                        catch (Exception e) { Console.WriteLine(e.ToString()); }
                        // UDLSaveRegistry is called even when SetValue threw.
                        UpdateLib.UDLSaveRegistry();//save registry;
                        // The double flash at blink 14 confirms the record press.
                        Ihm.ihm_affactualize(14, false, false);
                        Thread.Sleep(30);
                        Ihm.ihm_affactualize(14, true, true);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(14, false, false);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(14, true, true);
                        Thread.Sleep(50);
                        Ihm.ihm_affactualize(14, false, false);
                    }
                    // The screen is drawn after the keys are handled, so a toggle shows in the
                    // same pass.
                    ihm_strtolcdafflinebytes(0, 0, "Lock    ");
                    if (ihmpgm_locktemp == 0) ihm_strtolcdafflinebytes(1, 0, "Lock OFF"); else ihm_strtolcdafflinebytes(1, 0, "Lock ON ");
                    Ihm.ihm_affactualize(14, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                
        }
        //
        // ihmpgm_lockblock
        //

        public static void ihmpgm_BPrecledtoggle(byte blink)
        {
            // Sends three frames with the LEDs off, on, then off, and blocks for 130 ms in all.
            // Because each frame stores the LED state, the LEDs are off afterwards.
            Ihm.ihm_affactualize(blink, false, false); 
            Thread.Sleep(30); 
            Ihm.ihm_affactualize(blink, true, true); 
            Thread.Sleep(50); 
            Ihm.ihm_affactualize(blink, false, false);
            Thread.Sleep(50);
        }
        //INCREMENT VALUE USING IHM BUTTON
        public static bool ihmpgm_keybgetbyte(ref byte data)
        {
            // Long presses are tested first and add a 200 ms pause, while short presses change the
            // value once per pass. For example, 255 plus one gives 0 and 0 minus one gives 255.
            if (Ihm.ihm_keybBPLongPlus()) {if (data < 255) data++;else data = 0;Thread.Sleep(200);return true;}
            if (Ihm.ihm_keybBPSelect_Plus()) { if (data < 255) data++;else data = 0; return true; }
            if (Ihm.ihm_keybBPLongMinus()) { if (data > 0) data--; else data = 255; Thread.Sleep(200); return true; }
            if (Ihm.ihm_keybBPMinus()) { if (data > 0) data--; else data = 255; return true; }
            return false;
        }
        //min and max
        public static bool ihmpgm_keybgetbyte(ref byte data,byte min, byte max)
        {
            // Works like the overload above but wraps inside min-max. With 1-12, plus on 12 gives
            // 1 and minus on 1 gives 12, and a value above max goes straight to min on plus.
            if (Ihm.ihm_keybBPLongPlus())
            {
                if (data < max) data++;else data = min;
                Thread.Sleep(200);
                return true;
            }
            if (Ihm.ihm_keybBPSelect_Plus()) 
            {
                if (data < max) data++; else data = min; 
                return true; 
            }
            if (Ihm.ihm_keybBPLongMinus())
            {
                if (data > min) data--; else data = max; Thread.Sleep(200); 
                return true; 
            }
            if (Ihm.ihm_keybBPMinus())
            {
                if (data > min) data--; else data = max; 
                return true; 
            }
            return false;
        }

        //
        //ihmpgm_daliinstall
        //

        public static Dali.dalisendframe_delegate ihmpgm_dalisendwithanswerdelegate = null;
        /// <summary>
        /// The with-answer delegate also decides which output name the install screens show and
        /// which output is reinitialised after a failed query.
        /// </summary>
        public static Dali.dalisendframe_delegate ihmpgm_dalisendnoanswerdelegate = null;
        /// <summary>
        /// Polled after each query. Its return value is compared with the number of reply words
        /// expected, for example 1 for a single query or 4 for a search.
        /// </summary>
        public static Dali.dalirecframe_delegate ihmpgm_dalirecdelegate = null;
        /// <summary>
        /// Where the add and auto sub-menus return on escape. ihmpgm_dalinstall sets both just
        /// before handing over.
        /// </summary>
        private static byte dali_returnlevel = 0;
        private static ihmpgm_delegate dali_returnhandler=ihmpgm_dalinstall;
        
        /// <summary>
        /// When 0, the install entry never leaves step 1, so automatic addressing cannot be opened.
        /// </summary>
        public static int ihmpgm_daliautoallowed = 0;

        /// <summary>
        /// Shared selection. It holds the first short address in the add and auto menus and the
        /// selected address in the test and NOK menus, and each menu resets it in its step 0.
        /// </summary>
        private static byte dali_startadr = 0;
        /// <summary>
        /// Next short address to check or program during the add scan and the auto and add
        /// searches.
        /// </summary>
        private static byte daliinstall_balnb = 0;
        private static byte dali_balnbdetect = 0;
        /// <summary>
        /// Lower search bound for ihmpgm_dali_dichoadr. It is reset to 0 before each run and left
        /// at the last address found, so each later search starts from there.
        /// </summary>
        private static UInt32 dali_adr24 = 0;
        /// <summary>
        /// Scratch for 16-bit frames. Index 1 becomes the high byte (the address byte) and index 0
        /// the low byte when BitConverter reads it on a little-endian CPU.
        /// </summary>
        private static byte[] byte2Array = new byte[2];
        /// <summary>
        /// One flag per short address 0-63, set to 1 when a device already answers at that address
        /// during the add scan.
        /// </summary>
        private static byte[] dali_shortadr = new byte[64];
        /// <summary>
        /// Level or group value being shown or edited for the selected device.
        /// </summary>
        private static byte dali_value = 0;
        /// <summary>
        /// Group number shown and edited for the broadcast entry of the group menu.
        /// </summary>
        private static byte dali_broadcastgr = 0;
        /// <summary>
        /// One level per group, 16 groups.
        /// </summary>
        private static byte[] dali_NOKgrvalue = new byte[16];
        /// <summary>
        /// Level edited for the broadcast entry in the test and NOK menus, kept across passes.
        /// </summary>
        private static byte dali_valuebroadcast = 0;
        /// <summary>
        /// Line-1 text for the test menu, filled by the identify and version reads.
        /// </summary>
        private static byte[] bufferlglcd = new byte[9];
        /// <summary>
        /// Set whenever the group menu's selection changes, so the frames guarded by it are sent
        /// once per selection.
        /// </summary>
        private static bool renew = false;
        /// <summary>
        /// Frame buffer reused by every DALI routine. ihmpgm_dali_dichoadr's probes overwrite it,
        /// so callers build their frames again after each search.
        /// </summary>
        private static ushort[] dalidatasend = new ushort[Dali.DALI_CMDBUFFERSIZE];
        private static ushort[] dalidatarec = new ushort[Dali.DALI_CMDBUFFERSIZE];

        /// <summary>
        /// DALI install entry. Step 1 leads to adding devices and step 2 to automatic addressing,
        /// but plus and minus can only reach step 2 when ihmpgm_daliautoallowed is not 0. The sub-menus
        /// come back here through dali_returnhandler and dali_returnlevel.
        /// </summary>
        public static void ihmpgm_dalinstall()
        {
            //clear button
            if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;
         
            switch (ihmpgm_level)
            {
                case 0:
                    // Step 0 draws nothing and only moves to step 1.
                    ihmpgm_level = 1;
                  break;
                case 1:
                    if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer)) ihm_strtolcdafflinebytes(0, 0, "DA1  ->@");
                    if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer)) ihm_strtolcdafflinebytes(0, 0, "DA2  ->@");
                    ihm_strtolcdafflinebytes(1, 0, "AJOUT   ");
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // With auto addressing allowed, plus and minus switch between the add item (1)
                    // and the auto item (2).
                    if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()){if (ihmpgm_daliautoallowed != 0) ihmpgm_level = 2;}
                    if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()){if (ihmpgm_daliautoallowed != 0) ihmpgm_level = 2;}
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                         // The current step and this handler are stored so that escape in the add
                         // menu comes back to this item.
                         dali_returnlevel = ihmpgm_level;
                          dali_returnhandler=ihmpgm_dalinstall;
                          // Level 0 lets the add menu run its set-up step on the next keyboard
                          // event.
                          ihmpgm_handler = ihmpgm_dalinstalladd;
                         ihmpgm_level = 0;
                         ihmpgm_BPrecledtoggle(16);
                    }
                    break;
                case 2:
                        if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer)) ihm_strtolcdafflinebytes(0, 0, "DA1  ->@");
                        if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer)) ihm_strtolcdafflinebytes(0, 0, "DA2  ->@");
                        ihm_strtolcdafflinebytes(1, 0, "AUTO    ");
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                        // Plus and minus go back to the add item, since there are only two items.
                        if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) ihmpgm_level = 1;
                        if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) ihmpgm_level = 1;
                        if (Ihm.ihm_keybEscape())
                        {
                            ihmpgm_handler = ihmpgm_returnhandler;
                            ihmpgm_level = ihmpgm_returnlevel;
                            Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                        }
                        else if (Ihm.ihm_keybBPRec())
                        {
                             // Stores the return point for the auto menu in the same way as the
                             // add item does.
                             dali_returnlevel = ihmpgm_level;
                              dali_returnhandler=ihmpgm_dalinstall;
                            ihmpgm_handler = ihmpgm_dalinstallauto;
                            ihmpgm_level = 0;
                            // Flash at blink 10, written out with the same timing as
                            // ihmpgm_BPrecledtoggle.
                            Ihm.ihm_affactualize(10, false, false);
                            Thread.Sleep(30);
                            Ihm.ihm_affactualize(10, true, true);
                            Thread.Sleep(50);
                            Ihm.ihm_affactualize(10, false, false);
                            Thread.Sleep(50);
                        }
                       break;
            
                default:
                    ihmpgm_level = 0;
                    break;
            }//end switch

        }

        /// <summary>
        /// Automatic addressing. After confirming and picking a first address, it sends the fixed
        /// frame sequence of step 3, then assigns consecutive short addresses starting at the
        /// chosen one for every device found by the 24-bit search.
        /// </summary>
        public static void ihmpgm_dalinstallauto()
        {
            //clear button
            if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;

            switch (ihmpgm_level)
            {
                case 0:
                    // The start address and the found count are reset on every entry.
                    ihmpgm_level = 1;
                    dali_startadr = 0;
                    dali_balnbdetect = 0;
                    break;
                case 1:
                    ihm_strtolcdafflinebytes(0, 0, "AUTO    ");
                        ihm_strtolcdafflinebytes(1, 0, "RAZ OK ?");
                    Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // Escape here leaves before anything is sent to the bus.
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = dali_returnhandler;
                        ihmpgm_level = dali_returnlevel;
                        Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        ihmpgm_level = 2;
                         ihmpgm_BPrecledtoggle(0);
                    }
                    break;
                case 2:
                        ihm_strtolcdafflinebytes(0, 0, "AUTO    ");
                        ihm_strtolcdafflinebytes(1, 0, "@: " + dali_startadr.ToString("00") + "   ");
                    Ihm.ihm_affactualize(12, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                        // Unlike step 1, this escape does not refresh the screen before leaving.
                        if (Ihm.ihm_keybEscape()) { ihmpgm_handler = dali_returnhandler; ihmpgm_level = dali_returnlevel; return; }
                        // The start address wraps within 0-63.
                        if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) {dali_startadr++;if (dali_startadr >= 64) dali_startadr = 0;}
                        // Minus on 0 wraps to 63, so the address stays within 0-63 in both
                        // directions.
                        if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()){if (dali_startadr != 0) dali_startadr--;else dali_startadr=63;}
                        // Each pass that sees a long press adds a 200 ms pause.
                        if (Ihm.ihm_keybBPLongPlus() || Ihm.ihm_keybBPLongMinus()) Thread.Sleep(200);
                        if( Ihm.ihm_keybBPRec())
                        {
                            ihmpgm_level = 3;
                            ihmpgm_BPrecledtoggle(0);
                        }
                        break;
                // Step 3 runs the whole start-up sequence in one pass and blocks for at least 1.6
                // s of fixed pauses (500, 400, 400 and 300 ms).
                case 3:
                    //wait for rec erase all adrress , refresh screen
                  
                    ihm_strtolcdafflinebytes(0, 0, "AUTO    ");
                  ihm_strtolcdafflinebytes(1, 0, ".       ");
                  Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = dali_returnhandler;
                        ihmpgm_level = dali_returnlevel;
                        return;
                    }
                    // Each frame is sent twice, and the dots on line 1 show progress between the
                    // fixed pauses. The order and the delays are part of the sequence sent to the
                    // bus.
                    dalidatasend[0] = 0xFF20;
                    dalidatasend[1] = 0xFF20;
                  // Sent through the no-answer delegate, whose result is not checked here.
                  ihmpgm_dalisendnoanswerdelegate(dalidatasend, 2);
                  Thread.Sleep(500);
                   ihm_strtolcdafflinebytes(1, 0, "..      ");
                   Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                   dalidatasend[0] = 0xA500;
                   dalidatasend[1] = 0xA500;
                   ihmpgm_dalisendnoanswerdelegate(dalidatasend, 2);
                   Thread.Sleep(400);
                   ihm_strtolcdafflinebytes(1, 0, "...     ");
                   Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                   dalidatasend[0] = 0xA700;
                   dalidatasend[1] = 0xA700;
                   ihmpgm_dalisendnoanswerdelegate(dalidatasend, 2);
                   Thread.Sleep(400);
                   ihm_strtolcdafflinebytes(1, 0, "....    ");
                   Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                   // This batch has three frames: one word followed by a second word sent twice.
                   dalidatasend[0] = 0xA3FF;
                   dalidatasend[1] = 0xFF80;
                   dalidatasend[2] = 0xFF80;
                   ihmpgm_dalisendnoanswerdelegate(dalidatasend, 3);
                   Thread.Sleep(300);
                   ihm_strtolcdafflinebytes(1, 0, ".....   ");
                   Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                   // Search state restarts: no devices counted yet, a lower bound of 0, and the
                   // chosen start as the first address to program.
                   dali_balnbdetect = 0;
                    dali_adr24 =0;
                   daliinstall_balnb = dali_startadr;
                   // Each pass of step 4 handles at most one device, so the search moves on only
                   // as ihm_keybhandle keeps calling the handler.
                   ihmpgm_level = 4;
                   break;
                case 4:
                    //search address;
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = dali_returnhandler;
                        ihmpgm_level = dali_returnlevel;
                        // Escape sends a single closing frame, waits 2 ms and leaves.
                        dalidatasend[0] = 0xA100;
                        ihmpgm_dalisendnoanswerdelegate(dalidatasend, 1);
                        Thread.Sleep(2);
                        break;
                    }
                    // From address 64 on the state stays at step 4 and does nothing further
                    // until escape.
                    if (daliinstall_balnb >= 64)
                    {
                        ihmpgm_level = 4;
                        break;
                    }
                    
                    // A result of 1 means a device was located and dali_adr24 now holds its search
                    // address. Any other result ends the search and goes to step 5.
                    if (1==ihmpgm_dali_dichoadr(ref dali_adr24,daliinstall_balnb))
                    {
                        //store adress balnb
                        byte2Array[1] = 0xB7;
                        // The address byte is the short address doubled plus one, so address 5
                        // gives 11. It is placed in the low byte, and BitConverter on a
                        // little-endian CPU puts byte2Array[0] in the low half of the word.
                        byte2Array[0] = (byte)(daliinstall_balnb + daliinstall_balnb + 1);
                        // For example, short address 5 gives byte 11, so the first word is 0xB70B
                        // and the second 0x0B00.
                        dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                        byte2Array[1] = (byte)(daliinstall_balnb + daliinstall_balnb + 1);
                        byte2Array[0] = 0;
                        dalidatasend[1] = System.BitConverter.ToUInt16(byte2Array, 0);
                        // The three frames go out in one send, followed by a 100 ms pause.
                        dalidatasend[2] = 0xAB00;
                        //send
                        ihmpgm_dalisendnoanswerdelegate(dalidatasend, 3);
                        Thread.Sleep(100);
                        // Only a successful search moves on to the next address and raises the
                        // count. Step 4 then runs again on the next pass.
                        daliinstall_balnb++;
                        dali_balnbdetect ++;
                        break;
                    }
                  // Any other result, whether 0, a send error (2) or 254, moves to step 5.
                  ihmpgm_level++;
                    break;
                case 5:
                    //send remerciements, fin
                    dalidatasend[0] = 0xA100;
                    ihmpgm_dalisendnoanswerdelegate(dalidatasend, 1);
                        ihm_strtolcdafflinebytes(0, 0, "AUTO    ");
                    ihm_strtolcdafflinebytes(1, 0, dali_balnbdetect.ToString("D2") + " @DALI");
                  Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                  ihmpgm_level = 6;
                  break;
                case 6:
                  // Step 6 redraws nothing and only waits for escape.
                  if (Ihm.ihm_keybEscape())
                  {
                      ihmpgm_handler = dali_returnhandler;
                      ihmpgm_level = dali_returnlevel;
                  }
                  break;

                default:
                    // Any unknown step restarts the auto menu at its set-up step.
                    ihmpgm_level = 0;
                    break;
            }//end switch
        }

        /// <summary>
        /// Add mode. It first reads which short addresses from the start address onward already
        /// answer, then searches for the remaining devices and gives them only the free addresses.
        /// </summary>
        public static void ihmpgm_dalinstalladd()
        {
            //clear button
            if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;

            switch (ihmpgm_level)
            {
                // Set-up clears the start address and the count, then shows the picker on the next
                // pass.
                case 0: dali_startadr = 0;dali_balnbdetect = 0;ihmpgm_level = 1;
                  break;
                case 1:
                    ihm_strtolcdafflinebytes(0, 0, "ADD     ");
                        ihm_strtolcdafflinebytes(1, 0, "@: " + dali_startadr.ToString("00") + "   ");
                        Ihm.ihm_affactualize(12, Ihm.ihm_lcdled1(),Ihm.ihm_lcdled2());
                        if (Ihm.ihm_keybEscape())
                        {
                            ihmpgm_handler = dali_returnhandler;
                            ihmpgm_level = dali_returnlevel;
                            return;
                        }
                        if (Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongPlus()) { dali_startadr++; if (dali_startadr >= 64) dali_startadr = 0; }
                        if (Ihm.ihm_keybBPMinus() || Ihm.ihm_keybBPLongMinus()) { if (dali_startadr != 0) dali_startadr--; else dali_startadr = 63; }
                        if (Ihm.ihm_keybBPLongPlus() || Ihm.ihm_keybBPLongMinus()) Thread.Sleep(200);
                        if (Ihm.ihm_keybBPRec())
                        {
                            ihmpgm_level = 2;
                            ihmpgm_BPrecledtoggle(0);
                        }
                        break;
                case 2:
                    // Escape is tested once before the scan, which cannot be interrupted once it
                    // starts.
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = dali_returnhandler;
                        ihmpgm_level = dali_returnlevel;
                        break;
                    }

                    // All 64 flags are cleared, but the scan and the search only look from the
                    // start address upward.
                    for (byte i = 0; i < 64;i++ )   dali_shortadr[i] = 0;//no adress here
                      dali_balnbdetect = 0;
                    ihm_strtolcdafflinebytes(1, 0, "NB@= " + dali_balnbdetect.ToString("00") + " ");
                     Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                 
                    //search short address on BA,suit autoaddressing proccess partly
                   daliinstall_balnb=dali_startadr;
                   // The scan blocks the menu until all addresses up to 63 are tried. Each one
                   // waits up to 40 polls of 5 ms for its reply.
                   while (daliinstall_balnb < 64)
                   {
                     // For example, address 10 gives high byte 21, with the query command in the
                     // low byte.
                     byte2Array[1] = (byte)(daliinstall_balnb + daliinstall_balnb + 1);
                    byte2Array[0] = Dali.DALI_QUERY_BALLAST;
                    dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                    //send address reading
                    byte dans = ihmpgm_dalisendwithanswerdelegate(dalidatasend, 1);
                    int timeout=0;
                    Thread.Sleep(1);
                    // A send result of 0 means the frame could not be sent. The scan then gives up
                    // and returns to the parent menu at once.
                    if (dans !=0) //if not frame sendingproblem
                    {
                        do
                        {
                            // Polls until one reply word arrives. 40 tries with 5 ms pauses gives
                            // about 200 ms at most per address.
                            dans=ihmpgm_dalirecdelegate(ref dalidatarec);
                            if(dans!=1)Thread.Sleep(5);
                             timeout++;
                         } while((dans!=1)&&(timeout<40));
                         //be carefull possible BA conflit wit 2 shortadrresses on teh same BA
                         if((dans==1)&&(dalidatarec[0]==0xFFFF))
                         {
                             //found  adress readthrough
                             dali_shortadr[daliinstall_balnb]=1;                    
                               //store b0 to 0
                             byte2Array[1] = (byte)(daliinstall_balnb + daliinstall_balnb + 1);
                             // The address is then sent again with a 0 low byte, for example
                             // 0x1500 for address 10, followed by a 20 ms pause.
                             byte2Array[0] = 0x00;
                             dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                             ihmpgm_dalisendnoanswerdelegate(dalidatasend, 1);
                             Thread.Sleep(20);
                             dali_balnbdetect ++;
                         }
                         else
                         {
                           // A missing reply, or any reply other than 0xFFFF, leaves the address
                           // marked free for step 4.
                           dali_shortadr[daliinstall_balnb]=0;//adress unknown
                         }         
                    }
                    else
                    { 
                     //break all timeout
                      ihmpgm_handler = dali_returnhandler;//return to mother menu
                        ihmpgm_level = dali_returnlevel;
                        return;
                    }
                    //update screen
                            ihm_strtolcdafflinebytes(1, 0, "NB@= " + dali_balnbdetect.ToString("D2") + " ");
                     Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                         daliinstall_balnb++;
                    }
                     // Leaves the detected count on screen for 2 s before the search starts.
                     Thread.Sleep(2000);
                    // Step 3 starts on the next keyboard event.
                    ihmpgm_level++;
                    break;
                case 3: //refresh screen, wait for rec
                     // Step 3 sends only two of the frame pairs used by the auto start-up, with
                     // 0xA5FF in place of 0xA500 and without its first and last batches.
                     Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                     if (Ihm.ihm_keybEscape())
                     {
                         ihmpgm_handler = dali_returnhandler;
                         ihmpgm_level = dali_returnlevel;
                         return;
                     }
                     dalidatasend[0] = 0xA5FF;
                     dalidatasend[1] = 0xA5FF;
                     ihmpgm_dalisendnoanswerdelegate(dalidatasend, 2);
                     Thread.Sleep(400);
                     ihm_strtolcdafflinebytes(1, 0, "...     ");
                     Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                     dalidatasend[0] = 0xA700;
                     dalidatasend[1] = 0xA700;
                     ihmpgm_dalisendnoanswerdelegate(dalidatasend, 2);
                     Thread.Sleep(400);
                     ihm_strtolcdafflinebytes(1, 0, "....    ");
                     Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                    // The search restarts at the chosen start address, with the count and the
                    // lower bound at 0.
                    daliinstall_balnb = dali_startadr;
                    dali_balnbdetect = 0;//redetect nb of existing address
                    dali_adr24=0;//redetect nb of existing address
                    
                    ihmpgm_level++;
                    break;
                case 4:
                    // Addresses already flagged as used are skipped. The search ends at 64, or
                    // when no more devices are found.
                    if (daliinstall_balnb >= 64){ihmpgm_level++;break;}//fini controle des adresses, fini dernier balnb
                    if (dali_shortadr[daliinstall_balnb] != 0){daliinstall_balnb++;break;}//adresse existe deja , passe a la suivante 
                    // dali_adr24 carries the last found search address into the next search.
                    if (1==ihmpgm_dali_dichoadr(ref dali_adr24,daliinstall_balnb))
                    {
                       //store adress balnb
                        byte2Array[1] = 0xB7;
                        byte2Array[0] = (byte)(daliinstall_balnb + daliinstall_balnb + 1);
                        dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                        byte2Array[1] = (byte)(daliinstall_balnb + daliinstall_balnb + 1);
                        byte2Array[0] = 0;
                        dalidatasend[1] = System.BitConverter.ToUInt16(byte2Array, 0);
                        dalidatasend[2] = 0xAB00;
                        //send
                        ihmpgm_dalisendnoanswerdelegate(dalidatasend, 3);
                        Thread.Sleep(100);
                        // Marking the address as used keeps any later device in this run from
                        // being given it.
                        dali_shortadr[daliinstall_balnb] = 1;
                        daliinstall_balnb++;
                        dali_balnbdetect ++;
                        break;
                    }
                    else {ihmpgm_level ++;break;} //pas d'adresse disponible, erreur de communication
                // Sends the closing frame and shows how many devices were programmed in this run.
                case 5:
                  dalidatasend[0] = 0xA100;
                  ihmpgm_dalisendnoanswerdelegate(dalidatasend, 1);
                  ihm_strtolcdafflinebytes(0, 0, "ADD    ");
                  ihm_strtolcdafflinebytes(1, 0, dali_balnbdetect.ToString("D2") + " @DALI");
                  Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                  ihmpgm_level = 6;
                  break;
                case 6:
               
                    // Step 6 only waits for escape, which returns to the install menu.
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = dali_returnhandler;
                        ihmpgm_level = dali_returnlevel;
                    }
                    break;
                default:
                    ihmpgm_level = 0;
                    break;
            }//end switch
           
        }
   
        /// <summary>
        /// Splits the 24-bit search address into three frames, high, middle and low byte, each
        /// added to the low byte of its command word. For example 0x123456 gives 0xB112, 0xB334 and
        /// 0xB556. Returns 1 when the fourth reply word has a high byte, 0 when there is no answer,
        /// and 2 when the send failed.
        /// </summary>
        public static int ihmpgm_dalisearchadr(UInt32 adresse)
        {
            // On a little-endian CPU, index 2 is the high byte of the 24-bit value and index 0 the
            // low byte.
            byte[] adrbytes = BitConverter.GetBytes(adresse);

            dalidatasend[0] = 0xB100;
            dalidatasend[0] += adrbytes[2]; 
            dalidatasend[1] = 0xB300;
            dalidatasend[1] += adrbytes[1]; 
            dalidatasend[2] = 0xB500;
            dalidatasend[2] += adrbytes[0]; 
            // The fourth frame follows the three address frames in the same send.
            dalidatasend[3] = 0xA900;
            byte dans = ihmpgm_dalisendwithanswerdelegate(dalidatasend, 4);
            // Waits 201 ms after sending before the first poll.
            Thread.Sleep(200);
            int timeout=0;
            Thread.Sleep(1);
            if (dans != 0)
            {
                // Waits for all four reply words. 50 tries with 5 ms pauses adds about 250 ms at
                // most.
                do
                {
                    dans = ihmpgm_dalirecdelegate(ref dalidatarec);
                    if (dans != 4) Thread.Sleep(5);
                    timeout++;
                }
                while ((dans != 4) && (timeout < 50));
                // Only the fourth word is checked: 0x0100 or above counts as an answer, for
                // example 0xFF00.
                if ((dans == 4) && (dalidatarec[3] >= 0x100 )) { return 1; } //composant found
                else return 0; 
            }
            else { return 2; }//sendingproblem
        }

        //fonction search backward ende to start 24 bits adress algortithm
        public static int ihmpgm_dali_dichoadr(ref  UInt32 adr,byte balnb)
        {
             // start_adr holds the upper bound, starting at 0xFFFFFF, and end_adr the lower bound
             // passed in through adr.
             UInt32 start_adr = 0xFFFFFF;
             UInt32 end_adr =adr;
             UInt32 current_adr=end_adr;

             // The first probe covers the whole range. No answer (0) or a send error (2) returns
             // at once and ends the caller's search.
             int retour = ihmpgm_dalisearchadr(start_adr);
             if (retour != 1) return retour;
             while (end_adr != start_adr)
             {
                 ihm_strtolcdafflinebytes(0, 0, end_adr.ToString("X6"));
                 ihm_strtolcdafflinebytes(1, 0, start_adr.ToString("X6"));
                 Ihm.ihm_affactualize(0, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                 Thread.Sleep(10);
                 // While the bounds are more than one apart, the midpoint is probed. For example
                 // bounds 0 and 0xFFFFFF give 0x7FFFFF.
                 if ((start_adr - end_adr) > 1)
                 {
                     // The sum fits in 32 bits because both bounds are at most 0xFFFFFF.
                     current_adr = (start_adr + end_adr);
                     current_adr /= 2;

                     retour = ihmpgm_dalisearchadr(current_adr);
                     switch (retour)
                     {
                         // No answer at the midpoint raises the lower bound to it.
                         case 0:
                             //composant n'existe pas alors que confiance dans transceiver 
                             end_adr = current_adr;
                             break;
                         // An answer lowers the upper bound to the midpoint. For example, bounds 0
                         // and 0xFFFFFF with an answer at 0x7FFFFF make the next probe 0x3FFFFF.
                         case 1:
                             //composant existe
                             start_adr = current_adr;
                             break;
                         // Any result other than 0 or 1 aborts the search and is returned as it
                         // is.
                         default:
                             //erreur de com
                             return retour;
                     }
                 }
                 else
                 {
                     // Once the bounds are adjacent, the lower one is tried first and then the
                     // upper one.
                     retour = ihmpgm_dalisearchadr(end_adr);
                     // The gap halves each round, so a full 24-bit range reaches adjacent bounds
                     // after about 24 midpoint probes.
                     switch (retour)
                     {
                         case 0:
                             //try the upper bound
                             retour = ihmpgm_dalisearchadr(start_adr);
                             // The upper bound has answered at least once, at the first probe or
                             // when it moved to a midpoint, so it is taken when the lower bound
                             // does not answer.
                             if (retour == 1) { adr = start_adr; return 1; }
                             return retour;
                         // An answer at the lower bound makes it the found address.
                         case 1:
                             //composant existe
                             adr = end_adr; return 1;
                         default:
                             //erreur de com
                             return retour;
                     }
                 }
             }
             // Reached only if the two bounds become equal inside the loop.
             return 254; //error end adress reached
        }
       
        //
        //ihmpgm_daditest
        //
        public static byte dali_lastadrtested = 0xFF;
        /// <summary>
        /// Ten bytes that ihmpgm_dalicaptidentify compares, in order, with ten memory reads from
        /// the device.
        /// </summary>
        private static byte[] DALICAPT_AELSYSIDENTIFYSTRING = { 65, 69, 76, 83, 89, 83, 67, 80, 84, 0 };
       
  /// <summary>
  /// Memory offsets that are ORed into 0xA300 to form the frame sent before the memory reads.
  /// </summary>
  public const UInt16 DALICAPT_OFFSETMEM0_IDENTIFYAELSYSCAPT =  16;
  public const UInt16 DALICAPT_OFFSETMEM0_IDENTIFYSRT=  26;
  public const UInt16 DALICAPT_OFFSETMEM0_CAPTVERSION=  32;
  public const UInt16 DALICAPT_OFFSETMEM0_PARAMNB =  33;
  public const UInt16 DALICAPT_OFFSETMEM0_PARAM1 =  34;
  public const UInt16 DALICAPT_OFFSETMEM0_PARAM2 =  35;
  public const UInt16 DALICAPT_OFFSETMEM0_PARAM3 =  36;
  public const UInt16 DALICAPT_OFFSETMEM0_PARAM4 =  37;

/// <summary>
/// Test menu. Step 1 picks an address 0-63, or 64 for broadcast, and shows its current level plus
/// identification or status; step 2 edits a level and sends it on record.
/// </summary>
public static void ihmpgm_dalitest()
{
    //clear button
    if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;
    byte dans;
        byte noMP2=0;
        byte version=0;
    switch (ihmpgm_level)
    {
        // Starts on 64, the broadcast entry, for which no query is sent.
        case 0: dali_startadr = 64; ihmpgm_level = 1;
          break;
        case 1:
                if (dali_startadr == 64)
                {
                    // Broadcast has no single level to read, so question marks are shown.
                    ihm_strtolcdafflinebytes(0, 0, "@XX= ???");
                    ihm_strtolcdafflinebytes(1, 0, "        ");
                }
                else
                {
                    // For example, address 3 gives 0x07 in the high byte, with the level query in
                    // the low byte.
                    byte2Array[1] =(byte)( dali_startadr + dali_startadr+ 1);
                    byte2Array[0] = Dali.DALI_QUERY_ACTUALLEVEL;
                    dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                    dans = ihmpgm_dalisendwithanswerdelegate(dalidatasend, 1);
                    int timeout = 0;
                    // A 10 ms pause, then up to 40 polls 10 ms apart, about 400 ms at most.
                    Thread.Sleep(10);
                    if (dans != 0)
                    {
                        do
                        {
                            dans = ihmpgm_dalirecdelegate(ref dalidatarec);
                            if (dans != 1) Thread.Sleep(10);
                            timeout++;
                        } while ((dans != 1) && (timeout < 40));
                        // A reply counts as valid when its high byte is 0xFF. The value is then in
                        // the low byte.
                        if ((dans == 1) && (dalidatarec[0] >= 0xFF00))
                        {
                            // On a little-endian CPU, byte2Array[0] gets the low byte, so a reply
                            // of 0xFF8C gives a level of 140.
                            System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[0]), 0, byte2Array, 0, 2);
                            dali_value = byte2Array[0];
                            ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + " =" + dali_value.ToString("000"));

                        }
                        else if (dans != 1)
                            {
                                // With no reply the level shows as "???", and the output that the
                                // send delegate belongs to is reinitialised.
                                ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + " =???");
                                //reinit input
                               if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer)) Dali.daliout1_reinitflagpxa();
                               if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer)) Dali.daliout2_reinitflagpxa();
                               noMP2 = 1; 
                          
                            }
                            else
                            {
                                // A reply word below 0xFF00 is shown as "---".
                                System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[0]), 0, byte2Array, 0, 2);
                                dali_value = byte2Array[1];
                                ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + " =---");
                            }
                       
                    }
                    else
                    {
                        // A failed send shows "--?" and reinitialises the output in the same way.
                        ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + " =--?");
                        if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer)) Dali.daliout1_reinitflagpxa();
                        if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer)) Dali.daliout2_reinitflagpxa();
                        noMP2 = 1;
              
                    }
                    //que une tentative par cycle
                    if (dali_lastadrtested != dali_startadr)
                    {
                        //try ident daliBA oif not error
                        if (1 == ihmpgm_dalicaptidentify(dali_startadr, ref bufferlglcd))
                        {
                            ihm_strtolcdafflinebytes(1, 0, bufferlglcd, 0, 5);
                            //try read version fw
                            ihmpgm_dalicaptversion(dali_startadr, ref version, ref bufferlglcd);
                            // A failed version read still writes the "-.-" placeholder into
                            // columns 5-7.
                            ihm_strtolcdafflinebytes(1, 5, bufferlglcd, 0, 3);
                        }
                        else
                        {

                            bufferlglcd[0] = (byte)('-');
                            bufferlglcd[1] = (byte)('/');
                            bufferlglcd[2] = (byte)('-');
                            //try measure end bas
                            //send read max,min
                            byte2Array[1] = (byte)(dali_startadr + dali_startadr + 1);
                            // Status query for the selected address, with up to 20 polls 10 ms
                            // apart.
                            byte2Array[0] = Dali.DALI_QUERY_STATUS;
                            dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                            dans = ihmpgm_dalisendwithanswerdelegate(dalidatasend, 1);
                            timeout = 0;
                            Thread.Sleep(10);
                            if (dans != 0)
                            {
                                do
                                {
                                    dans = ihmpgm_dalirecdelegate(ref dalidatarec);
                                    if (dans != 1) Thread.Sleep(10);
                                    timeout++;
                                } while ((dans != 1) && (timeout < 20));
                                if ((dans == 1) && (dalidatarec[0] >= 0xFF00))
                                {
                                    System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[0]), 0, byte2Array, 0, 2);
                                    // Line 1 then reads as a three-character mark from the status
                                    // byte, with 'X' at column 0 or 2 when the tested bits are
                                    // clear.
                                    if ((byte2Array[0]& 1) == 0) bufferlglcd[0] = (byte)'X'; //max
                                    if ((byte2Array[0]& 2) == 0) bufferlglcd[2] = (byte)'X';//min
                                }
                            }
                            else
                            {
                                if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer)) Dali.daliout1_reinitflagpxa();
                                if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer)) Dali.daliout2_reinitflagpxa();
                                noMP2 = 1;
                            }

                            ihm_strtolcdafflinebytes(1, 0, bufferlglcd, 0, 3);
                            ihm_strtolcdafflinebytes(1, 3, "(---)");
                            //send query physical min level
                            byte2Array[1] = (byte)(dali_startadr + dali_startadr + 1);
                            byte2Array[0] = Dali.DALI_QUERY_PHSICALMINLEVEL;
                            dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                            dans = ihmpgm_dalisendwithanswerdelegate(dalidatasend, 1);
                            timeout = 0;
                            Thread.Sleep(10);
                            if (dans != 0)
                            {
                                do
                                {
                                    dans = ihmpgm_dalirecdelegate(ref dalidatarec);
                                    if (dans != 1) Thread.Sleep(10);
                                    timeout++;
                                } while ((dans != 1) && (timeout < 20));
                                if ((dans == 1) && (dalidatarec[0] >= 0xFF00))
                                {
                                    // The physical minimum replaces the dashes between the
                                    // brackets, for example "X/-(090)".
                                    System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[0]), 0, byte2Array, 0, 2);
                                    //read only physical min level value
                                    ihm_strtolcdafflinebytes(1, 4, byte2Array[0].ToString("D3"));
                                }
                            }
                            else
                            {
                                if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer)) Dali.daliout1_reinitflagpxa();
                                if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer)) Dali.daliout2_reinitflagpxa();
                                noMP2 = 1; 
                                
                            }

                        }
                    }
                }
                // Storing the address here means identification and status are read only on the
                // first pass after the selection changes, while the level query runs on every
                // pass.
                dali_lastadrtested = dali_startadr;
                // The screen is sent after all reads for this pass are done.
                Ihm.ihm_affactualize(3, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                if (noMP2 == 1) noMP2 = 0;

                if (Ihm.ihm_keybEscape())
                {
                    ihmpgm_handler = ihmpgm_returnhandler;
                    ihmpgm_level = ihmpgm_returnlevel;
                }
                else if (Ihm.ihm_keybBPLongPlus())
                {
                    // Long plus moves 1, 2 or 5 addresses for ihmpgm_incrementBPlong up to 10,
                    // 11-20, or above 20.
                    if (ihmpgm_incrementBPlong <= 10) dali_startadr++;
                    if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20) dali_startadr = (byte)(dali_startadr + 2);
                    if (ihmpgm_incrementBPlong > 20) dali_startadr = (byte)(dali_startadr + 5);
                    // Selection covers 0-64. Past 64 it wraps to 0, and since the byte wraps,
                    // going below 0 lands on 64.
                    if (dali_startadr > 64) dali_startadr = 0;
                    Thread.Sleep(200);
                }
                else if (Ihm.ihm_keybBPSelect_Plus())
                {
                    dali_startadr++; if (dali_startadr > 64) dali_startadr = 0;
                }
                else if (Ihm.ihm_keybBPLongMinus()) 
                {
                    // For example, from 2 with a step of 5 the byte wraps to 253, which is above
                    // 64 and becomes 64.
                    if (ihmpgm_incrementBPlong <= 10) dali_startadr--;
                    if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20) dali_startadr = (byte)(dali_startadr - 2); 
                    if (ihmpgm_incrementBPlong > 20) dali_startadr = (byte)(dali_startadr - 5); 
                    if (dali_startadr < 0 || dali_startadr > 64) dali_startadr = 64; 
                    Thread.Sleep(200); 
                }
                else if (Ihm.ihm_keybBPMinus()) 
                {
                     // Minus on 0 goes to the broadcast entry, 64.
                     if (dali_startadr > 0) dali_startadr--;
                    else dali_startadr = 64;
                }
                else if (Ihm.ihm_keybBPRec()) 
                    {
                        // Record opens the level editor with a flash, whose first frame uses blink
                        // 0 and the others blink 16.
                        ihmpgm_level++; 
                        Ihm.ihm_affactualize(0, false, false);  
                        Thread.Sleep(30);
                        Ihm.ihm_affactualize(16, true, true); 
                        Thread.Sleep(50); 
                        Ihm.ihm_affactualize(16, false, false);
                        Thread.Sleep(50);}
         

            break;
        case 2:
            // Escape returns to the picker without sending anything.
            if (Ihm.ihm_keybEscape()) ihmpgm_level = 1;
           
            else
            {
                  // Broadcast edits dali_valuebroadcast. An address edits dali_value, starting
                  // from the value step 1 left there.
                  if (dali_startadr == 64) { dans = dali_valuebroadcast; ihm_strtolcdafflinebytes(0, 0, "@XX =" + dans.ToString("000"));}
                else {dans = dali_value; ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + " =" + dali_value.ToString("000"));}
            

                    // Redrawn on every pass so each change shows at once.
                    Ihm.ihm_affactualize(8, Ihm.ihm_lcdled1(),Ihm.ihm_lcdled2());

                    // Levels cover 0-254. Plus wraps 254 to 0, and minus from 0, or past it
                    // through byte wraparound, lands on 254.
                    if (Ihm.ihm_keybBPLongPlus()) { if (ihmpgm_incrementBPlong <= 10) dans++; if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20) dans = (byte)(dans + 2); if (ihmpgm_incrementBPlong > 20) dans = (byte)(dans + 5); if (dans > 254) dans = 0; Thread.Sleep(200); }
                    if (Ihm.ihm_keybBPSelect_Plus()) { dans++; if (dans > 254) dans = 0; }
                    if (Ihm.ihm_keybBPLongMinus()) { if (ihmpgm_incrementBPlong <= 10)dans--; if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20) dans = (byte)(dans - 2); if (ihmpgm_incrementBPlong > 20)dans = (byte)(dans - 5); if (dans < 0 || dans > 254) dans = 254; Thread.Sleep(200); }
                    if (Ihm.ihm_keybBPMinus()) { if (dans > 0) dans--; else dans = 254; }
                    // The edited level is stored back on every pass, so it is kept across passes
                    // until step 1 reads a new one.
                    if (dali_startadr == 64) dali_valuebroadcast = dans; else dali_value = dans; 
                    if (Ihm.ihm_keybBPRec())
                    {
                        //dali
                        dalidatasend[0] = 0xA300;
                       
                        if (dali_startadr < 64)
                        {
                            
                            // A direct level uses the doubled address, 2n, without the +1, and 254
                            // for broadcast.
                            byte2Array[1] = (byte)(dali_startadr + dali_startadr);
                            byte2Array[0] = dali_value;
                        }
                        else { byte2Array[1]=254;byte2Array[0] = dali_valuebroadcast; }
                        // The level goes out as the fourth of four frames, after 0xA300 and two
                        // copies of 0xFF2E.
                        dalidatasend[1] = 0xFF2E;
                        dalidatasend[2] = 0xFF2E;
                        dalidatasend[3] = System.BitConverter.ToUInt16(byte2Array, 0);
                        dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 4);
                        Thread.Sleep(10);
                        ihmpgm_BPrecledtoggle(8);
                    }
                }
                break;
                     
                 default:
                    ihmpgm_level = 0;
                    break;
            }//end switch
      

}

/// <summary>
/// Returns 1 only if all 10 identify bytes read from the device match the expected table and the
/// next 5 bytes are valid id characters. Those 5 bytes go to buffer[0..4] with a 0 after them. A
/// missing or invalid reply at any point returns 0.
/// </summary>
private static byte ihmpgm_dalicaptidentify(byte adr, ref byte[] buffer)
{
    //envoyer dtr1 
     dalidatasend[0] = 0xC300;
     // The offset goes into the second frame's low byte, so offset 16 gives 0xA310.
     dalidatasend[1] = (ushort)(0xA300 | DALICAPT_OFFSETMEM0_IDENTIFYAELSYSCAPT);
     ihmpgm_dalisendnoanswerdelegate(dalidatasend, 2);
    // Waits 100 ms before the first memory read.
    Thread.Sleep(100);
    // Each of the 10 rounds sends the same read command, and reply i is compared with table entry
    // i.
    for (int i = 0; i < 10; i++)
    {
     
        //envoyer adrr avec cmd DALI_CMDACCESSRAMPOLLCONFSTATUSANDRETURNMEMLOC
        byte2Array[1] =  (byte)(adr + adr + 1);
        byte2Array[0] = Dali.DALI_READ_MEMORYLOCATION;
        dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
        byte dans= ihmpgm_dalisendwithanswerdelegate(dalidatasend, 1);
        int timeout=0;
        Thread.Sleep(10);
        if (dans != 0)
        {
            do
            {
                dans=ihmpgm_dalirecdelegate(ref dalidatarec);
                if(dans!=1)Thread.Sleep(10);
                 timeout++;
             } while((dans!=1)&&(timeout<20));
             // A missing reply or a word below 0xFF00 ends the check at once with 0.
             if((dans!=1)||(dalidatarec[0]<0xFF00))
             {
                 return 0; //not reeplied correctly
             }
            System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[0]), 0, byte2Array, 0, 2);
            if (byte2Array[0] != DALICAPT_AELSYSIDENTIFYSTRING[i]) return 0;//identifyaelsyscapt not conforms
            
      }
      else
      {
        //not replied
          return 0;
      }

    }//end 10 loop
      dalidatasend[0] = 0xC300;
        // The second offset, 26, gives 0xA31A, and the 5 id characters are read from there.
        dalidatasend[1] = (ushort)(0xA300 | DALICAPT_OFFSETMEM0_IDENTIFYSRT);
       ihmpgm_dalisendnoanswerdelegate(dalidatasend, 2);
      Thread.Sleep(100);
    for (int i = 0; i < 5; i++)
    {
        //envoyer adrr avec cmd DALI_CMDACCESSRAMPOLLCONFSTATUSANDRETURNMEMLOC
        byte2Array[1] =  (byte)(adr + adr + 1);
        byte2Array[0] = Dali.DALI_READ_MEMORYLOCATION;
        dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
        byte dans =ihmpgm_dalisendwithanswerdelegate(dalidatasend, 1);
        int timeout=0;
        Thread.Sleep(10);
        if (dans != 0)
        {
            do
            {
                dans=ihmpgm_dalirecdelegate(ref dalidatarec);
                if(dans!=1)Thread.Sleep(10);
                 timeout++;
             } while((dans!=1)&&(timeout<20));
             if((dans!=1)||(dalidatarec[0]<0xFF00)) 
             {
                 return 0; //not reeplied correctly
             }
            System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[0]), 0, byte2Array, 0, 2);
            // Each of the 5 bytes must pass ihmpgm_IsvalidIdchar. Otherwise the routine returns 0
            // with buffer only partly filled.
            if (ihmpgm_IsvalidIdchar(byte2Array[0]) == 0) return 0;
            buffer[i] = byte2Array[0];// affect buffer
      }
      else
      {
        //not replied
          return 0;
      }

    }//end 5 loop
      // buffer needs at least 6 bytes, and bufferlglcd has 9.
      buffer[5]=0;
       return 1;
}

/// <summary>
/// Accepts letters, digits, space, '.' and '_'.
/// </summary>
private static byte ihmpgm_IsvalidIdchar(byte data)
        {
//            'a' >= 97
//            'z' <= 122
//            'A' >= 65
//            'Z' <= 90
//            '0' >= 48
//            '9' <= 57
//            '.' == 46
//            '_' == 95
//            ' ' == 32
            if(data >= 65  && data <= 90)  return 1;
            if(data >= 97  && data <= 122) return 1;
            if(data >= 48  && data <= 57)  return 1;
            // For example, '-' (45) is rejected, so an id that contains it fails identification.
            if(data == 32 || data ==46|| data ==95)  return 1;
            return 0;
}

/// <summary>
/// Turns the version byte into two hex digits with a '.' between them, for example 0x1A gives
/// "1.a". Without a valid reply the buffer keeps "-.-".
/// </summary>
private static byte ihmpgm_dalicaptversion(byte adr, ref byte version, ref byte[] buffer)
{
    // The placeholder is written before any send, so a failure leaves these three characters
    // followed by a 0.
    buffer[0] = (byte)('-');
    buffer[1] = (byte)('.');
    buffer[2] = (byte)('-');
    buffer[3] = 0;
    //envoyer dtr1 
     dalidatasend[0] = 0xC300;
     // Offset 32 gives 0xA320 in the second frame.
     dalidatasend[1] = (ushort)(0xA300 | DALICAPT_OFFSETMEM0_CAPTVERSION);
   
    //envoyer adrr avec cmd DALI_CMDACCESSRAMPOLLCONFSTATUSANDRETURNMEMLOC
    byte2Array[1] =   (byte)(adr + adr + 1);
    byte2Array[0] = Dali.DALI_READ_MEMORYLOCATION;
    dalidatasend[2] = System.BitConverter.ToUInt16(byte2Array, 0);
    // All three frames go in one send with an answer, so three reply words are awaited and only
    // the third is used.
    byte dans = ihmpgm_dalisendwithanswerdelegate(dalidatasend, 3);
    int timeout = 0;
    // A 100 ms pause, then up to 40 polls 10 ms apart.
    Thread.Sleep(100);
    if (dans != 0)
    {
        do
        {
            dans=ihmpgm_dalirecdelegate(ref dalidatarec);
             if(dans!=3)Thread.Sleep(10);
             timeout++;
         } while((dans!=3)&&(timeout<40));
         if((dans!=3)||(dalidatarec[2]<0xFF00))  return 0; //not reeplied correctly
        System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[2]), 0, byte2Array, 0, 2);
        version = byte2Array[0];
          
        // The high nibble goes to buffer[0] and the low nibble to buffer[2]. Values 10-15 map to
        // lower-case 'a'-'f'.
        byte data = (byte)((byte2Array[0]& 0xF0) / 16);
          // For example, 0x2C has a high nibble of 2, giving '2' (48 + 2), and a low nibble of 12,
          // giving 'c' (97 + 2), so the text is "2.c".
          if(data<10)buffer[0]= (byte)(data+48); else buffer[0] = (byte)(data+97-10);
        data=(byte)(byte2Array[0]& 0xF);
          if(data<10)buffer[2]=(byte)(data+48); else buffer[2] = (byte)(data+97-10);
        return 1;
                   
    }
    else
    {
        //not replied
        return 0;
    }
 
}
    
//
// ihmpgm_daditest block end 
//

        //
    // ihmpgm_daliNOK block
    // 
        public static void ihmpgm_daliNOK()
        {
            //clear button
            if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;

            // Record sets the wait flag above, as in the other menus.
            switch (ihmpgm_level)
            {
                // The selection covers 0-63 for devices, 64-79 for groups 1-16 and 80 for
                // broadcast.
                case 0: dali_startadr = 0; ihmpgm_level = 1; break;

                case 1:
                    if (dali_startadr < 64)
                    {
                        //find actual
                        byte2Array[1] = (byte)(dali_startadr + dali_startadr + 1);
                        // For example, address 4 gives 9 in the high byte, with the failure-level
                        // query in the low byte.
                        byte2Array[0] = Dali.DALI_QUERY_SYSTEMFAILURELEVEL;
                        dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                        byte dans = ihmpgm_dalisendwithanswerdelegate(dalidatasend, 1);
                        int timeout = 0;
                        // A 10 ms pause, then up to 20 polls 10 ms apart.
                        Thread.Sleep(10);
                        if (dans != 0)
                        {
                            do
                            {
                                dans = ihmpgm_dalirecdelegate(ref dalidatarec);
                                if (dans != 1) Thread.Sleep(10);
                                timeout++;
                            } while ((dans != 1) && (timeout < 20));
                            if ((dans == 1) && (dalidatarec[0] >= 0xFF00))
                            {
                                System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[0]), 0, byte2Array, 0, 2);
                                // The failure level is taken from the low byte of the reply.
                                dali_value = byte2Array[0];
                                ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + ":    ");
                                ihm_strtolcdafflinebytes(1, 0, "NOK =" + dali_value.ToString("000"));
                                //update to rampdtr to value adress
                                dalidatasend[0] = 0xA300;
                                dalidatasend[1] = 0xFF2E;
                                dalidatasend[2] = 0xFF2E;
                                // The fourth frame uses the even address 2n with the level read,
                                // so address 4 gives 0x08 in the high byte.
                                byte2Array[1] = (byte)(dali_startadr + dali_startadr);
                                byte2Array[0] = dali_value;
                                dalidatasend[3] = System.BitConverter.ToUInt16(byte2Array, 0);
                                // Sent on every pass of step 1 that gets a valid reply, followed
                                // by a 100 ms pause.
                                dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 4);
                                Thread.Sleep(100);

                            }
                            else if (dans != 1)
                            {
                                // With no reply the value shows as "???" and the output is
                                // reinitialised.
                                ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + ":    ");
                                ihm_strtolcdafflinebytes(1, 0, "NOK =???");
                                //reinit input
                                if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer)) Dali.daliout1_reinitflagpxa();
                                if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer)) Dali.daliout2_reinitflagpxa(); 

                            }
                            else
                            {
                                // A reply word below 0xFF00 is shown as "---".
                                System.Buffer.BlockCopy(BitConverter.GetBytes(dalidatarec[0]), 0, byte2Array, 0, 2);
                                dali_value = byte2Array[1];
                                ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + ":    ");
                                ihm_strtolcdafflinebytes(1, 0, "NOK =---");
                            }
                        }
                        else
                        {
                            // A failed send shows "--?" and reinitialises the output.
                            ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + ":    ");
                            ihm_strtolcdafflinebytes(1, 0, "NOK =--?");
                            if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer)) Dali.daliout1_reinitflagpxa();
                            if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout2sendframe_withanswer)) Dali.daliout2_reinitflagpxa();  
                        }
                    }
                     //go next allcondtion compliance
                    else if(dali_startadr<81)
                    {
                        if (dali_startadr < 80)
                        {
                            // Groups are numbered from 1 on screen, so index 64 shows as "G01" and
                            // uses dali_NOKgrvalue[0].
                            ihm_strtolcdafflinebytes(0, 0, "G" +( dali_startadr - 63).ToString("00") + ":    ");
                            // Group values come only from dali_NOKgrvalue, which starts at 0.
                            // Nothing is read from the bus for them.
                            ihm_strtolcdafflinebytes(1, 0, "NOK =" + dali_NOKgrvalue[dali_startadr - 64].ToString("000"));
                            //update to rampdtr to value adress
                            dalidatasend[0] = 0xA300;
                            dalidatasend[1] = 0xFF2E;
                            dalidatasend[2] = 0xFF2E;
                            // Groups use 2 times the index in the high byte, so index 64 (group 1)
                            // gives 128, 0x80.
                            byte2Array[1] = (byte)(dali_startadr + dali_startadr);
                            byte2Array[0] = dali_NOKgrvalue[dali_startadr -64];
                            dalidatasend[3] = System.BitConverter.ToUInt16(byte2Array, 0);
                            byte dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 4);
                            Thread.Sleep(100);
                        }
                        else
                        {
                            // Broadcast uses 254 in the high byte with the stored broadcast level.
                            ihm_strtolcdafflinebytes(0, 0, "@XX:    ");
                            ihm_strtolcdafflinebytes(1, 0, "NOK =" + dali_valuebroadcast.ToString("000"));
                            //update to rampdtr to value adress
                            dalidatasend[0] = 0xA300;
                            dalidatasend[1] = 0xFF2E;
                            dalidatasend[2] = 0xFF2E;
                          
                            byte2Array[1] = 254 ;
                            byte2Array[0] = dali_valuebroadcast;
                            dalidatasend[3] = System.BitConverter.ToUInt16(byte2Array, 0);
                            byte dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 4);
                            Thread.Sleep(100);
                            
                        }
                   
                    }
                    if (Ihm.ihm_keybEscape())
                    {
                        ihmpgm_handler = ihmpgm_returnhandler;
                        ihmpgm_level = ihmpgm_returnlevel;
                    }
                    else if (Ihm.ihm_keybBPLongPlus())
                    {
                        // Long plus moves 1, 2 or 5 entries for ihmpgm_incrementBPlong up to 10,
                        // 11-20, or above 20.
                        if (ihmpgm_incrementBPlong <= 10) dali_startadr++;
                        if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20)
                            dali_startadr = (byte)(dali_startadr + 2);
                        if (ihmpgm_incrementBPlong > 20)
                            dali_startadr = (byte)(dali_startadr + 5);
                        // The selection wraps within 0-80.
                        if (dali_startadr >= 81) dali_startadr = 0;
                        Thread.Sleep(200);
                    }
                    else if (Ihm.ihm_keybBPSelect_Plus())
                    {
                        dali_startadr++; if (dali_startadr >= 81) dali_startadr = 0;
                    }
                    else if (Ihm.ihm_keybBPLongMinus())
                    {
                        // For example, from 0 a step of 1 wraps the byte to 255, which is 81 or
                        // more and becomes 80.
                        if (ihmpgm_incrementBPlong <= 10) dali_startadr--;
                        if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20)
                            dali_startadr = (byte)(dali_startadr - 2);
                        if (ihmpgm_incrementBPlong > 20)
                            dali_startadr = (byte)(dali_startadr - 5);
                        if (dali_startadr < 0 || dali_startadr >= 81)
                            dali_startadr = 80;
                        Thread.Sleep(200);
                    }
                    else if (Ihm.ihm_keybBPMinus())
                    {
                        if (dali_startadr > 0) dali_startadr--;
                        else dali_startadr = 80;
                    }
                    else if (Ihm.ihm_keybBPRec())
                    {
                        
                        // Record opens the value editor for the selected device, group or
                        // broadcast entry.
                        ihmpgm_level++;
                        ihmpgm_BPrecledtoggle(16);
                      
                    }
                    else 
                        ihm_affactualize(3, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
            
                    break;
                case 2:
                    // Escape returns to the picker, keeping any values already stored in memory.
                    if (Ihm.ihm_keybEscape()) ihmpgm_level = 1;

                    else
                    {
                        if (dali_startadr >= 64) 
                        {
                            if (dali_startadr < 80)
                            {
                                // Group and broadcast entries load the level kept in memory.
                                // Device entries keep the level read in step 1.
                                dali_value = dali_NOKgrvalue[dali_startadr - 64];
                                ihm_strtolcdafflinebytes(0, 0, "G" + (dali_startadr - 63).ToString("00") + ":    ");
                            }
                            else
                            {
                                // Any selection of 80 or more is forced to 80, the broadcast
                                // entry.
                                dali_value = dali_valuebroadcast;dali_startadr = 80;
                                ihm_strtolcdafflinebytes(0, 0, "@XX:    ");
                            }
                        }
                        else
                        { ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr.ToString("00") + ":    "); }
                        ihm_strtolcdafflinebytes(1, 0, "NOK =" + dali_value.ToString("000"));

                        ihm_affactualize(16,Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                        if (Ihm.ihm_keybBPLongPlus())
                        {
                            if (ihmpgm_incrementBPlong <= 10) dali_value++;
                            if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20)
                                dali_value = (byte)(dali_value + 2);
                            ihmpgm_datetemp = ihmpgm_datetemp.AddDays(3);
                            if (ihmpgm_incrementBPlong > 20)
                                dali_value = (byte)(dali_value + 5);
                            if (dali_value > 255) dali_value = 0;
                            Thread.Sleep(200);
                        }
                        if (Ihm.ihm_keybBPSelect_Plus())
                        {
                            // Byte arithmetic wraps, so 255 plus one gives 0.
                            dali_value++;
                            if (dali_value > 255) dali_value = 0;
                        }
                        if (Ihm.ihm_keybBPLongMinus())
                        {
                            if (ihmpgm_incrementBPlong <= 10) dali_value--;
                            if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20)
                                dali_value = (byte)(dali_value - 2);
                            if (ihmpgm_incrementBPlong > 20)
                                dali_value = (byte)(dali_value - 5);
                            if (dali_value < 0 || dali_value > 255)
                                dali_value = 255;
                            Thread.Sleep(200);
                        }
                        if (Ihm.ihm_keybBPMinus())
                        {
                            // Minus from 0 goes to 255.
                            if (dali_value > 0) dali_value--;
                            else dali_value = 255;
                        }
                        // Edited group and broadcast values are stored back in memory. A device's
                        // value lives only in dali_value.
                        if (dali_startadr >= 64)
                        {
                            if (dali_startadr < 80)
                            {
                                dali_NOKgrvalue[dali_startadr - 64] = dali_value;
                            }
                            else
                            {
                                dali_valuebroadcast = dali_value;
                            }
                        }
                        // Every change is sent immediately as a direct level, so the effect can be
                        // seen while adjusting.
                        if (Ihm.ihm_keybBPLongPlus() || Ihm.ihm_keybBPSelect_Plus() || Ihm.ihm_keybBPLongMinus() || Ihm.ihm_keybBPMinus())
                        {
                            // Devices and groups use the even address 2n and broadcast uses 254,
                            // with the level as the low byte. For example, index 65 and level 100
                            // give 0x8264.
                            if (dali_startadr < 80)
                            { byte2Array[1] = (byte)(dali_startadr + dali_startadr); }
                            else
                            { byte2Array[1] = 254; }
                            byte2Array[0] = dali_value;
                            dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                            // One frame per changed pass, followed by a 40 ms pause.
                            byte dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 1);
                            Thread.Sleep(40);
                        }
                        // Record sends the value as a preceding data frame, then two command
                        // frames each sent twice, to the device address (2n+1) or to 255 for
                        // broadcast.
                        if (Ihm.ihm_keybBPRec())
                        {
                           
                            //command set power level
                            byte2Array[1] = 0xA3;
                            // The first frame carries 0xA3 in the high byte and the level in the
                            // low byte, so level 200 gives 0xA3C8.
                            byte2Array[0] = dali_value;
                            dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                            //command
                            if (dali_startadr < 80)
                            {
                                // Devices and groups use 2n+1 here, so group index 64 gives 129.
                                byte2Array[1] = (byte)(dali_startadr + dali_startadr + 1);
                            }
                            else
                            {
                                byte2Array[1] = 255;
                            }
                            byte2Array[0] = Dali.DALI_STORE_DTRASFAILURELEVEL;
                            dalidatasend[1] = System.BitConverter.ToUInt16(byte2Array, 0);
                            // Frames 1 and 2 carry the same store command, and frames 3 and 4
                            // repeat the second one.
                            dalidatasend[2] = dalidatasend[1];
                            byte2Array[0] = Dali.DALI_STORE_DTRASPOWERONLEVEL;
                            dalidatasend[3] = System.BitConverter.ToUInt16(byte2Array, 0);
                            dalidatasend[4] = dalidatasend[3];
                            // All five frames go in one send, followed by a 50 ms pause and a
                            // flash.
                            byte dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 5);
                            Thread.Sleep(50);
                            ihmpgm_BPrecledtoggle(16);
                        }
                    }
                    break;
                default:
                    ihmpgm_level = 0;
                    break;
            }
        }

        //
	//ihmpgm_dalibanoksetgr
	//

        private static byte dali_startadr_setgr = 0;
        /// <summary>
        /// Group assignment menu. Index 0-63 is a device and 64 is broadcast. Step 2 chooses a
        /// group 1-16, where 0 means none. Record first clears all 16 group bits and then sets the
        /// chosen one.
        /// </summary>
        public static void ihmpgm_dalisetgr()
        {
            //clear button
            if (Ihm.ihm_keybBPRec()) ihmpgm_waitforBPreleased = true;
             // portnb is 0 for output 1 and 1 otherwise, and it is passed to Dali.dali_recbalgrnb.
             UInt16 data16;

            byte portnb;
            // Any delegate other than the output 1 send function is taken as port 1.
            if (ihmpgm_dalisendwithanswerdelegate == new Dali.dalisendframe_delegate(Dali.daliout1sendframe_withanswer))   portnb = 0;
            else  portnb = 1;
            
            switch (ihmpgm_level)
            {
                    // renew starts true, so the first address gets its frames on the first pass.
                    case 0: dali_startadr_setgr = 0;ihmpgm_level = 1;renew = true;break;

                    case 1:
                        if (dali_startadr_setgr < 64)
                        {
                            ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr_setgr.ToString("00") + ":    ");
                            // renew is set whenever the selection changes, so these frames are
                            // sent once per selected address and not on every refresh.
                            if (renew)
                            {
                                //set timout 10s long
                                dalidatasend[0] = 0xA300;
                                dalidatasend[1] = 0xFF2E;
                                dalidatasend[2] = 0xFF2E;
                                // The fourth word is 0xFF00 for a device, and the broadcast branch
                                // uses 0xFEFE in its place.
                                dalidatasend[3] = 0xFF00;
                                ihmpgm_dalisendnoanswerdelegate(dalidatasend, 4); Thread.Sleep(150);
                                //command forward
                                byte2Array[1] = (byte)(dali_startadr_setgr + dali_startadr_setgr );
                                byte2Array[0] = 254;
                                dalidatasend[4] = System.BitConverter.ToUInt16(byte2Array, 0);
                                // Count 5 resends words 0-3 ahead of the new fifth word.
                                ihmpgm_dalisendnoanswerdelegate(dalidatasend, 5); Thread.Sleep(50);
                                renew = false;
                            }
                        }
                        else
                        {
                            // The broadcast branch sends its four frames once per selection, with
                            // no pause afterwards.
                            ihm_strtolcdafflinebytes(0, 0, "@XX:    ");
                            if (renew)
                            {
                                //command forward sans timout 10s
                                dalidatasend[0] = 0xA300;
                                dalidatasend[1] = 0xFF2E;
                                dalidatasend[2] = 0xFF2E;
                                dalidatasend[3] = 0xFEFE;
                                ihmpgm_dalisendnoanswerdelegate(dalidatasend, 4);
                                renew = false;
                            }
                        }
                        
                         // The group is read on every pass of step 1, unlike the frames guarded by
                         // renew.
                         if (dali_startadr_setgr < 64)
                        {
                            // A device is read at the even address 2n, so address 6 gives 12.
                            // Broadcast uses 254.
                            data16 = Dali.dali_recbalgrnb((byte)(dali_startadr_setgr + dali_startadr_setgr), portnb);
                            // Counts above 16 are shown as "?X", and 256 or more as "??". In both
                            // cases the editable value starts at 0.
                            if (data16 > 16) dali_value = 0;
                            else dali_value = (byte)data16;
                        }
                         else 
                        {
                        
                            data16 = Dali.dali_recbalgrnb(254, portnb);
                            if (data16 > 16) dali_broadcastgr = 0;
                            else dali_broadcastgr = (byte)data16;
                        }
                        // For example, 5 shows "Gr = 05 " and 0 shows "Gr = -- ".
                        if (data16 >= 256) ihm_strtolcdafflinebytes(1, 0, "Gr = ?? ");
                        else if (data16 <= 16) { if (data16 == 0) ihm_strtolcdafflinebytes(1, 0, "Gr = -- "); else ihm_strtolcdafflinebytes(1, 0, "Gr = " + data16.ToString("00") + " "); }
                        else ihm_strtolcdafflinebytes(1, 0, "Gr = ?X ");
                         if (Ihm.ihm_keybEscape())
                        {
                            ihmpgm_handler = ihmpgm_returnhandler;
                            ihmpgm_level = ihmpgm_returnlevel;
                        }
                        else if (Ihm.ihm_keybBPLongPlus())
                        {
                            // Long plus moves 1, 2 or 5 addresses, as in the other pickers, and
                            // wraps above 64 to 0.
                            if (ihmpgm_incrementBPlong <= 10) dali_startadr_setgr++;
                            if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20)
                                dali_startadr_setgr = (byte)(dali_startadr_setgr + 2);
                            if (ihmpgm_incrementBPlong > 20)
                                dali_startadr_setgr = (byte)(dali_startadr_setgr + 5);
                            if (dali_startadr_setgr > 64) dali_startadr_setgr = 0;
                            Thread.Sleep(200);renew = true;
                        }
                        else if (Ihm.ihm_keybBPSelect_Plus()) { dali_startadr_setgr++; if (dali_startadr_setgr > 64) dali_startadr_setgr = 0; renew = true; }
                        else if (Ihm.ihm_keybBPLongMinus())
                        {
                            if (ihmpgm_incrementBPlong <= 10) dali_startadr_setgr--;
                            if (ihmpgm_incrementBPlong > 10 && ihmpgm_incrementBPlong <= 20)
                                dali_startadr_setgr = (byte)(dali_startadr_setgr - 2);
                            if (ihmpgm_incrementBPlong > 20)
                                dali_startadr_setgr = (byte)(dali_startadr_setgr - 5);
                            // The selection wraps within 0-64. Going below 0 wraps the byte, which
                            // then lands on 64.
                            if (dali_startadr_setgr < 0 || dali_startadr_setgr >= 65)
                               dali_startadr_setgr = 64;
                            Thread.Sleep(200);
                            renew = true;
                        }
                        else if (Ihm.ihm_keybBPMinus()) { if (dali_startadr_setgr > 0) dali_startadr_setgr--; else dali_startadr_setgr = 64; renew = true; }
                        else if (Ihm.ihm_keybBPRec())
                        {
                            // Record opens the group editor, starting from the group just read.
                            ihmpgm_level++;
                            ihmpgm_BPrecledtoggle(16);
                        }
                        else ihm_affactualize(3, false, false);
                        break;


                    case 2:
                        {
                            // Escape returns to the picker without sending anything.
                            if (Ihm.ihm_keybEscape()) ihmpgm_level = 1;

                            else
                            {
                                // For broadcast the group comes from dali_broadcastgr. For a
                                // device it stays at the value read in step 1.
                                if (dali_startadr_setgr >= 64) { dali_value = dali_broadcastgr; dali_startadr_setgr = 64; ihm_strtolcdafflinebytes(0, 0, "@XX:    "); }
                                else
                                { ihm_strtolcdafflinebytes(0, 0, "@" + dali_startadr_setgr.ToString("00") + ":    "); }

                                if (dali_value != 0)
                                    ihm_strtolcdafflinebytes(1, 0, "GR = " + dali_value.ToString("00") + " ");
                                else
                                    ihm_strtolcdafflinebytes(1, 0, "GR = -- ");

                                // Groups cycle through 0-16 in both directions, so 16 plus one
                                // gives 0 and 0 minus one gives 16.
                                if (Ihm.ihm_keybBPLongPlus()) { dali_value++; if (dali_value > 16) dali_value = 0; Thread.Sleep(200); }
                                if (Ihm.ihm_keybBPSelect_Plus()) { dali_value++; if (dali_value > 16) dali_value = 0; }
                                if (Ihm.ihm_keybBPLongMinus()) { if (dali_value > 0) dali_value--; else dali_value = 16; Thread.Sleep(200); }
                                if (Ihm.ihm_keybBPMinus()) { if (dali_value > 0) dali_value--; else dali_value = 16; }
                                if (dali_startadr_setgr >= 64) dali_broadcastgr = dali_value;
                                if (Ihm.ihm_keybBPRec())
                                {
                                    byte dans;
                                    if (dali_startadr_setgr < 64)
                                    { byte2Array[1] = (byte)(dali_startadr_setgr + dali_startadr_setgr + 1); }
                                    else
                                    { byte2Array[1] = 255; }
                                   
                                   
                                    // Sends the 16 group-removal commands, 0x70-0x7F, each twice,
                                    // in two batches of 8 with 500 ms between them.
                                    for (byte i = 0; i < 8; i++)
                                    {
                                        // Each word pairs the address byte (2n+1, or 255 for
                                        // broadcast) with a command from 0x70 to 0x77. For
                                        // example, address 2 and i = 0 give 0x0570.
                                        byte2Array[0] =(byte)(0x70 + i);
                                        // Each word is placed twice in a row, which fills slots
                                        // 0-15 of the buffer.
                                        dalidatasend[i + i] = System.BitConverter.ToUInt16(byte2Array, 0);
                                        dalidatasend[i + i + 1] = dalidatasend[i + i];
                                    }
                                    // A 500 ms pause separates the two batches.
                                    dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 16); Thread.Sleep(500);
                                    for (byte i = 0; i < 8; i++)
                                    {
                                        // The second batch uses commands 0x78 to 0x7F in the same
                                        // paired layout.
                                        byte2Array[0]= (byte)(0x78 + i);
                                        dalidatasend[i + i] = System.BitConverter.ToUInt16(byte2Array, 0);
                                        dalidatasend[i + i + 1] = dalidatasend[i + i];
                                    }
                                    dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 16); Thread.Sleep(500);
                                   // Group 0 means none, so in that case only the removal frames
                                   // are sent.
                                   if ((dali_value != 0) && (dali_value <= 16)) 
                                   {
                                        // Group g, from 1 to 16, is added with command 0x60 + g -
                                        // 1, so group 3 uses 0x62.
                                        byte2Array[0] = (byte)(0x60 + dali_value-1);
                                        dalidatasend[0] = System.BitConverter.ToUInt16(byte2Array, 0);
                                        //envoyer champs d'autorisation
                                        dalidatasend[1] = dalidatasend[0];
                                        // The add command is sent twice, as two frames in one
                                        // send.
                                        dans = ihmpgm_dalisendnoanswerdelegate(dalidatasend, 2);
                                   }
                                   // The flash at blink 15 comes after the frames, whether or not
                                   // a group was added.
                                   ihmpgm_BPrecledtoggle(15);
                                }
                                else ihm_affactualize(15, Ihm.ihm_lcdled1(), Ihm.ihm_lcdled2());
                            }
                            break;
                        }
                    default:
                        ihmpgm_level = 0;
                        break;
            }//end switch
        }
           
	//
	// ihmpgm_dalibanoksetgrblock end
	//

	}//END CLASS
}//endnamespace
