/*
 * Runs a front panel menu on a two-line, 8-column display driven by Plus, Minus, Rec and Escape
 * keys. Each call of ihmpgm_level0 runs one pass: it picks a page table from the fitted bus module
 * flags, moves among the pages the saved user level allows, and lets the current page draw itself.
 * Rec on a page stores the current handler and page index in Plant.Ihm's return fields, installs a
 * sub-screen handler and resets ihmpgm_level to 0. From then on ihmpgm_level counts the
 * sub-screen's own steps, and Escape puts the saved handler and page back. The sub-screens here
 * show configured info lines, choose and start a run item, change the user level against stored
 * passwords, edit those passwords and send test values to DMX channels. Anything that must be kept
 * is written to Program.Config.eeprom, followed by writetofile.
 */
using System;
using System.Text;
using System.Threading;

using Plant;


////////////////////////////////////////////////////////////////////////////////////////////////////
// 
// Programme IHM Master avec level 0
//
////////////////////////////////////////////////////////////////////////////////////////////////////
namespace SelroVik
{
	/// <summary>
	/// All state is static and shared by the menu and its sub-screens. Each scratch field below is
	/// filled by the screen that uses it, usually on that screen's level 0 pass, so it has no
	/// meaning while another screen is active.
	/// </summary>
	public static class MenuPages
	{
        /// <summary>
        /// Page handler of the top menu. It draws its two 8-character lines and returns true only
        /// when Rec opened a sub-screen.
        /// </summary>
        public delegate bool ihmlevel0handler();
        /// <summary>
        /// One menu page: the user level needed to see it and the handler that draws it.
        /// </summary>
        public struct Ihmpgm_level0handle
        {
            /// <summary>
            /// A page can be reached with Plus or Minus only when
            /// Program.Config.eeprom.ihmuserlevel is at least this value. Page 0 is the exception,
            /// because the Minus search stops there without testing it.
            /// </summary>
            public int minlevel;
            /// <summary>
            /// Called on every pass while its page is current. It must return true exactly when it
            /// has installed a sub-screen handler, because ihmpgm_level0 then skips its own display
            /// refresh for that pass.
            /// </summary>
            public ihmlevel0handler handler;
            public Ihmpgm_level0handle(int levelmin, ihmlevel0handler fn)
            {
                minlevel = levelmin;
                handler = fn;
            }
        };

        /// <summary>
        /// Scratch buffer. ihmpgm_dmxtest fills its first DMX_CHANNELSNB entries as a frame for
        /// Plant.Dmx, so that count must stay at or below 256. Kind 4 in ihmpgm_affetat lets
        /// moni_getdetectvalue write entry 0.
        /// </summary>
        private static byte[] ihmpgm_arraybyte = new byte[256];
        /// <summary>
        /// Rewritten for every cell that ihmpgm_affetat decodes. Kind 0 also passes it straight to
        /// the LCD writer as a one-character source, so its byte 0 may be changed to a blank there.
        /// </summary>
        private static byte[] ihmpgm_array2bytes = new byte[2];
        /// <summary>
        /// Level being chosen in the user-level and password editors, from 0 to 3. It holds its
        /// value through the four character steps, so step 6 knows which stored word to compare or
        /// overwrite.
        /// </summary>
        private static int ihmpgm_inttemp = 0;
        /// <summary>
        /// The four password characters being entered, indexed by ihmpgm_level - 2 during entry. A
        /// 0 byte stands for a blank position.
        /// </summary>
        private static byte[] ihmpgm_bytetemp = new byte[4];
        /// <summary>
        /// Run item browsed in ihmpgm_run. It is loaded from eeprom.ihmrun on the first pass, and
        /// only Rec hands it to the monitor and the file.
        /// </summary>
        private static ControllerConfig.CPRUN ihmpgm_runtemp;

        /// <summary>
        /// Page tables, one per module fit. Order matters: the index is saved as ihmmenulevel, and
        /// page 0 must keep minlevel 0 because Minus always stops there.
        /// </summary>
        public static Ihmpgm_level0handle[] ihmpgm_level0handlers_DAL1 = new Ihmpgm_level0handle[]
        {
            // level 0, affiche info
            new Ihmpgm_level0handle(0,          new ihmlevel0handler(ihmpgm_level0_info)),
            // level 1, affiche cmd Run, entree dans IHM Run
            new Ihmpgm_level0handle(1,   
												 new ihmlevel0handler(ihmpgm_level0_run)),
            new Ihmpgm_level0handle(0,          new ihmlevel0handler(ihmpgm_level0_user)),
            new Ihmpgm_level0handle(3,   
												 new ihmlevel0handler(ihmpgm_level0_pwd)),
            new Ihmpgm_level0handle(1,   
												 new ihmlevel0handler(ihmpgm_level0_date)),
            new Ihmpgm_level0handle(2,     
												 new ihmlevel0handler(ihmpgm_level0_ethernet)),
            new Ihmpgm_level0handle(2,     
												 new ihmlevel0handler(ihmpgm_level0_Dali1NOK)),
            new Ihmpgm_level0handle(2,     
												 new ihmlevel0handler(ihmpgm_level0_Dali1Grps)),
            new Ihmpgm_level0handle(2,     
												 new ihmlevel0handler(ihmpgm_level0_Dali1Tests)),
	        new Ihmpgm_level0handle(2, 
												 new ihmlevel0handler(ihmpgm_level0_Dali1Adr))
	
        };
        /// <summary>
        /// Two-bus table with 14 pages. Pages 6 to 9 open the shared bus screens with bus 1
        /// delegates, and pages 10 to 13 open the same screens with bus 2 delegates.
        /// </summary>
        public static Ihmpgm_level0handle[] ihmpgm_level0handlers_DAL2 = new Ihmpgm_level0handle[]
        {
		// level 0 INFO
		new Ihmpgm_level0handle(0,          new ihmlevel0handler(ihmpgm_level0_info)),
		// level 1 ,affiche cmd Run, entree dans IHM Run
		new Ihmpgm_level0handle(1,   
									         new ihmlevel0handler(ihmpgm_level0_run)),
		// level 0 , User,  choix 'user level' (0/1/x), saisit password
        new Ihmpgm_level0handle(0,          new ihmlevel0handler(ihmpgm_level0_user)),
        	// level 3 , Password,  choix user, saisit password
        new Ihmpgm_level0handle(3,   
                      				     new ihmlevel0handler(ihmpgm_level0_pwd)),
		// level 1 , DATE
        new Ihmpgm_level0handle(1,   
                                             new ihmlevel0handler(ihmpgm_level0_date)),
		// level 2 , ETHERNET
        new Ihmpgm_level0handle(2,     
                     				    new ihmlevel0handler(ihmpgm_level0_ethernet)),
		// level 2 , DALI 
        new Ihmpgm_level0handle(2,     
				                      new ihmlevel0handler(ihmpgm_level0_Dali1NOK)),
        new Ihmpgm_level0handle(2,     
				                      new ihmlevel0handler(ihmpgm_level0_Dali1Grps)),
        new Ihmpgm_level0handle(2,     
				                      new ihmlevel0handler(ihmpgm_level0_Dali1Tests)),
        new Ihmpgm_level0handle(2,     
				                      new ihmlevel0handler(ihmpgm_level0_Dali1Adr)),
        new Ihmpgm_level0handle(2,     
				                      new ihmlevel0handler(ihmpgm_level0_Dali2NOK)),
        new Ihmpgm_level0handle(2,     
				                      new ihmlevel0handler(ihmpgm_level0_Dali2Grps)),
        new Ihmpgm_level0handle(2,     
				                      new ihmlevel0handler(ihmpgm_level0_Dali2Tests)),
        new Ihmpgm_level0handle(2,     
				                      new ihmlevel0handler(ihmpgm_level0_Dali2Adr))
        };
        /// <summary>
        /// DMX-only table with 7 pages, the DMX test at index 6. A page index saved while a larger
        /// table was in use, such as 9, is past its end, and ihmpgm_level0 resets it to 0.
        /// </summary>
        public static Ihmpgm_level0handle[] ihmpgm_level0handlers_DMX = new Ihmpgm_level0handle[]
        {
        // level 0 INFO
        new Ihmpgm_level0handle(0,          new ihmlevel0handler(ihmpgm_level0_info)),
        // level 1 ,affiche cmd Run, entree dans IHM Run
        new Ihmpgm_level0handle(1,   
                                              new ihmlevel0handler(ihmpgm_level0_run)),
        // level 0 , User,  choix 'user level' (0/1/x), saisit password
        new Ihmpgm_level0handle(0,          new ihmlevel0handler(ihmpgm_level0_user)),
		// level 3 , Password,  choix user, saisit password
        new Ihmpgm_level0handle(3,   
                                              new ihmlevel0handler(ihmpgm_level0_pwd)),
		// level 1 , DATE
        new Ihmpgm_level0handle(1,   
                                              new ihmlevel0handler(ihmpgm_level0_date)),
		// level 2 , ETHERNET
        new Ihmpgm_level0handle(2,     
                                              new ihmlevel0handler(ihmpgm_level0_ethernet)),
		// level 2 , DMX 
        new Ihmpgm_level0handle(2,     
                                              new ihmlevel0handler(ihmpgm_level0_DmxTest))
        };
        /// <summary>
        /// Bus 1 plus DMX, 11 pages. The bus 1 pages keep indexes 6 to 9 as in the one-bus table,
        /// and the DMX test follows at index 10.
        /// </summary>
        public static Ihmpgm_level0handle[] ihmpgm_level0handlers_DAMX = new Ihmpgm_level0handle[]
        {
        // level 0 affiche Info
        new Ihmpgm_level0handle(0,          new ihmlevel0handler(ihmpgm_level0_info)),
        // level 1 affiche cmd Run, entree dans IHM Run
        new Ihmpgm_level0handle(1,   
                                              new ihmlevel0handler(ihmpgm_level0_run)),
        // level 0 , User,  choix 'user level' (0/1/x), saisit password
        new Ihmpgm_level0handle(0,          new ihmlevel0handler(ihmpgm_level0_user)),
        // level 3 , Password,  choix user, saisit password
        new Ihmpgm_level0handle(3,   
                                              new ihmlevel0handler(ihmpgm_level0_pwd)),
        // level 1 , DATE
        new Ihmpgm_level0handle(1,   
                                              new ihmlevel0handler(ihmpgm_level0_date)),
        // level 2 , ETHERNET
        new Ihmpgm_level0handle(2,     
                                              new ihmlevel0handler(ihmpgm_level0_ethernet)),
        // level 2 , DALI 
        new Ihmpgm_level0handle(2,     
                                              new ihmlevel0handler(ihmpgm_level0_Dali1NOK)),
        new Ihmpgm_level0handle(2,     
                                              new ihmlevel0handler(ihmpgm_level0_Dali1Grps)),
        new Ihmpgm_level0handle(2,     
                                              new ihmlevel0handler(ihmpgm_level0_Dali1Tests)),
        new Ihmpgm_level0handle(2,     
                                              new ihmlevel0handler(ihmpgm_level0_Dali1Adr)),
		// level 2 , DMX
        new Ihmpgm_level0handle(2,     
                                              new ihmlevel0handler(ihmpgm_level0_DmxTest))
        };

        /// <summary>
        /// While true, the Password page shows "(Locked)" and Rec does not open the password
        /// editor.
        /// </summary>
        public static bool is_ihmpgm_pwds_locked = false;

        /// <summary>
        /// Runs one pass of the top-level menu: picks the page table that matches the fitted bus
        /// modules, moves between pages on +/- and then lets the current page draw itself or open
        /// its sub-screen. With neither a first lighting bus nor DMX fitted there is no menu and it
        /// returns at once.
        /// </summary>
        public static void ihmpgm_level0()
        {
            // Stays null only on the path that returns before it is used.
            Ihmpgm_level0handle[] ph=null;
            
            // Becomes true only when a key actually moved the page, and that decides whether the
            // page is saved below.
            bool    backhandle=false;

            // The table choice follows the module flags: bus 1 plus bus 2 uses the two-bus table,
            // bus 1 plus DMX the mixed table, bus 1 alone the one-bus table and DMX alone the DMX
            // table. All four tables share the same first six pages, so a saved page index below 6
            // stays meaningful across them.
            if (Program.MODULO_DALI1)
            {
            	// The flags are tested in this order, so when bus 1, bus 2 and DMX are all flagged
            	// the two-bus table is chosen and the DMX page is not offered.
            	if (Program.MODULO_DALI2)
            		ph=ihmpgm_level0handlers_DAL2;
            	else if (Program.MODULO_DMX)
           		    ph=ihmpgm_level0handlers_DAMX;
            	else
            		ph=ihmpgm_level0handlers_DAL1;
            }
            else if (Program.MODULO_DMX)
                ph=ihmpgm_level0handlers_DMX;
            else 
                return;

            // The stored page index can point past the chosen table, for example after the fitted
            // modules change. Falling back to page 0 keeps ph[] in range below.
            if (Plant.Ihm.ihmpgm_level >= ph.Length)
            {
                // The reset is not written to the file here. It reaches ihmmenulevel only when a
                // later key press moves the page.
                Plant.Ihm.ihmpgm_level = 0;
            }

            // Kept so that a Plus press that finds no reachable page above can put the page back
            // where it was.
            byte old_ihmpgm_level = Plant.Ihm.ihmpgm_level;

            // select+
            if (Plant.Ihm.ihmpgm_level < (ph.Length - 1))
            {
                // Plus is read only when a later page exists. On the last page the key does
                // nothing here.
                if (Plant.Ihm.ihm_keybBPSelect_Plus() || Plant.Ihm.ihm_keybBPLongPlus())
                {
                    Plant.Ihm.ihmpgm_level++;
                    // Skips every page whose minlevel is above the user level. Example with user
                    // level 0 on page 0: index 1 needs level 1 and is skipped, and index 2 (User)
                    // needs 0 and is taken.
                    while ((Plant.Ihm.ihmpgm_level < ph.Length) && ph[Plant.Ihm.ihmpgm_level].minlevel > Program.Config.eeprom.ihmuserlevel)
                    {
                        Plant.Ihm.ihmpgm_level++;
                    }

                    // The search ran off the end because every later page needs a higher level.
                    // Example with user level 0 on page 2: pages 3 to the last all need 1 or more,
                    // so the page goes back to 2 and nothing is saved.
                    if (Plant.Ihm.ihmpgm_level >= ph.Length)
                    {
                        Plant.Ihm.ihmpgm_level = old_ihmpgm_level;
                        backhandle=false;
                    }
                    else
                    {
                        backhandle=true;
                    }
                }
            }

            // -
            if (Plant.Ihm.ihmpgm_level != 0)
            {
                // Tested against the page that Plus may just have chosen in this pass, not the
                // page the pass started on.
                if (Plant.Ihm.ihm_keybBPMinus() || Plant.Ihm.ihm_keybBPLongMinus())
                {
                    Plant.Ihm.ihmpgm_level--;
                    // The loop stops at 0 without testing page 0's minlevel, so Minus always has a
                    // page to land on. Example with user level 0 on page 2: index 1 needs 1 and is
                    // skipped, and index 0 is taken.
                    while ((Plant.Ihm.ihmpgm_level != 0) && ph[Plant.Ihm.ihmpgm_level].minlevel > Program.Config.eeprom.ihmuserlevel)
                    {
                        Plant.Ihm.ihmpgm_level--;
                    }

                    // A Minus read here always changes the page, since the page was above 0, so
                    // every such press is saved.
                    backhandle=true;
                }
            }

            // The page is saved to the eeprom image only when a key really moved it, so the file
            // is not rewritten on every pass.
            if (backhandle)
            {               
               	// The index saved belongs to the table chosen on this pass. It means the same page
               	// in another table only for indexes below 6, which all four tables share.
               	Program.Config.eeprom.ihmmenulevel = Plant.Ihm.ihmpgm_level;
               	Program.Config.eeprom.writetofile();    
            }

            // After a long press or a Rec press the keys must be released before they count again.
            // Without this, one held key would repeat through several pages or open a sub-screen
            // and then act on it too.
            if (Plant.Ihm.ihm_keybBPLongMinus() || Plant.Ihm.ihm_keybBPLongPlus() || Plant.Ihm.ihm_keybBPRec())
            {
                Plant.Ihm.ihmpgm_waitforBPreleased = true;
            }

            // A page handler returns true when Rec has just switched the display to its
            // sub-screen. The sub-screen draws from the next pass on, so the menu refresh here is
            // skipped.
            if (ph[Plant.Ihm.ihmpgm_level].handler())
            {
                return;
            }

            // Reached only while the page stays on the menu. The two LED states are read again on
            // every pass and passed to the refresh.
            Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());

        }

		/// <summary>
		/// Info page. Rec opens ihmpgm_info, which starts on its first screen because the level is
		/// reset to 0 before the switch.
		/// </summary>
		private static bool ihmpgm_level0_info()
		{
		    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Info    ");
    		Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

			// rec => ihm_info
		    if (Plant.Ihm.ihm_keybBPRec())
		    {
				// sauve 
				Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
				// The page index is saved so that Escape in the sub-screen puts the menu back on
				// this page. It must be read before the reset to 0 just below, or the return page
				// would always be 0.
				Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
				// prepara 
				Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(ihmpgm_info);
				// Sub-screens treat level 0 as "not yet set up" and do their setup on their first
				// pass, so the level must be reset before the switch.
				Plant.Ihm.ihmpgm_level = 0; 
				// The screen is blanked, lit and blanked again as a short visible acknowledgement
				// of the key.
				Plant.Ihm.ihm_affactualize(0, false, false); 
				Thread.Sleep(50); 
				Plant.Ihm.ihm_affactualize(0, true, true); 
				Thread.Sleep(100); 
				Plant.Ihm.ihm_affactualize(0, false, false);
						
				// Returning true stops ihmpgm_level0 from refreshing the menu over the screen that
				// was just blanked.
				return true;
			}
			return false;
		}

		private static bool ihmpgm_level0_run()
		{
		    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "RUN     ");

		    if(ControllerConfig.dataenabled)
			{
				Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
			}
			else
			{
				Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "NO DATA ");
			}
		
					// rec => ihm_run
			if (Plant.Ihm.ihm_keybBPRec() & ControllerConfig.dataenabled)
		    {
				// sauve 
				Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
				Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
				// prepara 
				Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(ihmpgm_run);
				// Level 0 makes ihmpgm_run load the saved run on its first pass.
				Plant.Ihm.ihmpgm_level = 0; 
				Plant.Ihm.ihm_affactualize(0, false, false);
				Thread.Sleep(50); 
				Plant.Ihm.ihm_affactualize(0, true, true);
				Thread.Sleep(100); 
				Plant.Ihm.ihm_affactualize(0, false, false);
				return true;
            }
			// Also reached when Rec is pressed without data. The menu stays on this page, and
			// ihmpgm_level0 still waits for the key to be released.
			return false;
		}

        /// <summary>
        /// User page. Rec opens ihmpgm_setuserlevel to raise or lower the user level.
        /// </summary>
        private static bool ihmpgm_level0_user()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "User    ");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // User levels run from 0 to 3. A stored value above 3 is pulled back to 3 before any
            // page compares it.
            if (Program.Config.eeprom.ihmuserlevel >= 4)
            {
                // Only the value in memory is changed. Nothing is written to the file until a
                // level is confirmed in the sub-screen.
                Program.Config.eeprom.ihmuserlevel = 3;
            }

            // rec => user level
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(ihmpgm_setuserlevel);
                // ihmpgm_setuserlevel reads the current user level on its level 0 pass.
                Plant.Ihm.ihmpgm_level = 0;
                // This page acknowledges Rec with ihmpgm_BPrecledtoggle instead of the
                // blank-and-light sequence used by the Info and Run pages.
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

		/// <summary>
		/// Password page, which needs user level 3. Rec opens ihmpgm_setuserlevelpasswords unless
		/// is_ihmpgm_pwds_locked is set.
		/// </summary>
		private static bool ihmpgm_level0_pwd()
        {
		  Plant.Ihm.ihm_strtolcdafflinebytes(0, 0,"Password");
		  // When locked, the page returns before checking Rec, so the password editor cannot be
		  // opened from here.
		  if(is_ihmpgm_pwds_locked)
		  {
			  Plant.Ihm.ihm_strtolcdafflinebytes(1, 0,"(Locked)");
			  return false;
		  }
		  else
    		  Plant.Ihm.ihm_strtolcdafflinebytes(1, 0,"        ");
	
		  	if(Program.Config.eeprom.ihmuserlevel >= 4)
		  	{
				Program.Config.eeprom.ihmuserlevel=3;
		  	}

              // rec => user level
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
				Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(ihmpgm_setuserlevelpasswords);
                // The password editor's level 0 pass starts the choice at level 1's password.
                Plant.Ihm.ihmpgm_level = 0;
				Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;

        }

		/// <summary>
		/// Date page. Rec opens the date editor in Plant.Ihm.
		/// </summary>
		private static bool ihmpgm_level0_date()
		{
		    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DATE    ");		    
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_date
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_date);
                // Two handlers are installed. The screen that runs comes from Plant.Ihm, while
                // ihmpgm_datehandler points at this class's ihmpgm_date, which applies the new
                // date and recomputes the sun times.
                Plant.Ihm.ihmpgm_datehandler = new Plant.Ihm.ihmpgm_setdatedelegate(ihmpgm_date);
                Plant.Ihm.ihmpgm_level = 0;
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
		}
        /// <summary>
        /// Ethernet page. Rec opens the Ethernet screen in Plant.Ihm. Only the return handler, the
        /// return page and the level are prepared for it.
        /// </summary>
        private static bool ihmpgm_level0_ethernet()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "ETHERNET");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_ethernet
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_ethernet);
                Plant.Ihm.ihmpgm_level = 0;
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// First-bus fault list page. The bus screens in Plant.Ihm serve both buses, and the page
        /// decides which bus they use through the three delegates it installs before returning.
        /// </summary>
        private static bool ihmpgm_level0_Dali1NOK()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DA1 NOKs");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dali1
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_daliNOK);
                Plant.Ihm.ihmpgm_level = 0;
                // dalidout 
                Plant.Ihm.ihmpgm_dalisendwithanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_withanswer);
                // All three delegates are set to the daliout1 functions here. The Dali2 pages
                // install the daliout2 set instead, so the shared screen needs no bus parameter of
                // its own.
                Plant.Ihm.ihmpgm_dalisendnoanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_noanswer);
                Plant.Ihm.ihmpgm_dalirecdelegate = new Plant.Dali.dalirecframe_delegate(Plant.Dali.daliout1recframe);
                // 255 is put in dali_lastadrtested before the shared screen starts, so the screen
                // begins from that starting value.
                Plant.Ihm.dali_lastadrtested = 255;
                // Acknowledges the Rec press. The same call with 0 ends each of the other bus
                // pages.
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Second-bus fault list. Same shared screen and starting value as the first-bus page, but
        /// with the daliout2 delegates.
        /// </summary>
        private static bool ihmpgm_level0_Dali2NOK()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DA2 NOKs");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dali2
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_daliNOK);
                Plant.Ihm.ihmpgm_level = 0;
                // dalidout 
             	Plant.Ihm.ihmpgm_dalisendwithanswerdelegate=new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_withanswer);
			 	Plant.Ihm.ihmpgm_dalisendnoanswerdelegate=new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_noanswer);
			 	Plant.Ihm.ihmpgm_dalirecdelegate=new Plant.Dali.dalirecframe_delegate(Plant.Dali.daliout2recframe);
                Plant.Ihm.dali_lastadrtested = 255;
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// First-bus groups page. Opens the shared group screen ihmpgm_dalisetgr on bus 1, with
        /// dali_lastadrtested set to 255 as on the fault list.
        /// </summary>
        private static bool ihmpgm_level0_Dali1Grps()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DA1 Grps");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dali1
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_dalisetgr);
                Plant.Ihm.ihmpgm_level = 0;
                // dalidout 
                Plant.Ihm.ihmpgm_dalisendwithanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_withanswer);
                Plant.Ihm.ihmpgm_dalisendnoanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_noanswer);
                Plant.Ihm.ihmpgm_dalirecdelegate = new Plant.Dali.dalirecframe_delegate(Plant.Dali.daliout1recframe);
                Plant.Ihm.dali_lastadrtested = 255;
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Second-bus groups page. Same group screen with the bus 2 delegates.
        /// </summary>
        private static bool ihmpgm_level0_Dali2Grps()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DA2 Grps");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dali2
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_dalisetgr);
                Plant.Ihm.ihmpgm_level = 0;
                // dalidout 
                Plant.Ihm.ihmpgm_dalisendwithanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_withanswer);
                Plant.Ihm.ihmpgm_dalisendnoanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_noanswer);
                Plant.Ihm.ihmpgm_dalirecdelegate = new Plant.Dali.dalirecframe_delegate(Plant.Dali.daliout2recframe);
                Plant.Ihm.dali_lastadrtested = 255;
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// First-bus test page. Opens the shared ihmpgm_dalitest screen with the bus 1 delegates.
        /// </summary>
        private static bool ihmpgm_level0_Dali1Tests()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DA1 TEST");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dali1
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_dalitest);
                Plant.Ihm.ihmpgm_level = 0;

                // dalidout 
                Plant.Ihm.ihmpgm_dalisendwithanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_withanswer);
                Plant.Ihm.ihmpgm_dalisendnoanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_noanswer);
                Plant.Ihm.ihmpgm_dalirecdelegate = new Plant.Dali.dalirecframe_delegate(Plant.Dali.daliout1recframe);
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Second-bus test page. Same test screen with the bus 2 delegates, and dali_lastadrtested
        /// set to 255 before it starts.
        /// </summary>
        private static bool ihmpgm_level0_Dali2Tests()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DA2 TEST");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dali2
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_dalitest);
                Plant.Ihm.ihmpgm_level = 0;

                // dalidout 
                Plant.Ihm.ihmpgm_dalisendwithanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_withanswer);
                Plant.Ihm.ihmpgm_dalisendnoanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_noanswer);
                Plant.Ihm.ihmpgm_dalirecdelegate = new Plant.Dali.dalirecframe_delegate(Plant.Dali.daliout2recframe);
                Plant.Ihm.dali_lastadrtested = 255;
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// First-bus addressing page. Opens the shared install screen ihmpgm_dalinstall on bus 1.
        /// </summary>
        private static bool ihmpgm_level0_Dali1Adr()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DA1  ->@");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dali1
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_dalinstall);

                // The shared install screen gets 1 in ihmpgm_daliautoallowed for user levels 3 and
                // above and 0 below that, so it can behave differently by level.
                if (Program.Config.eeprom.ihmuserlevel >= 3)
                {
                    Plant.Ihm.ihmpgm_daliautoallowed = 1;
                }
                else
                {
                    Plant.Ihm.ihmpgm_daliautoallowed = 0;
                }

                Plant.Ihm.ihmpgm_level = 0;
                // dalidout 
                Plant.Ihm.ihmpgm_dalisendwithanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_withanswer);
                Plant.Ihm.ihmpgm_dalisendnoanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout1sendframe_noanswer);
                Plant.Ihm.ihmpgm_dalirecdelegate = new Plant.Dali.dalirecframe_delegate(Plant.Dali.daliout1recframe);
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Second-bus addressing page. Same install screen with the bus 2 delegates and the same
        /// user-level rule for ihmpgm_daliautoallowed.
        /// </summary>
        private static bool ihmpgm_level0_Dali2Adr()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DA2  ->@");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dali2
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(Plant.Ihm.ihmpgm_dalinstall);

                if (Program.Config.eeprom.ihmuserlevel >= 3)
                {
                    Plant.Ihm.ihmpgm_daliautoallowed = 1;
                }
                else
                {
                    Plant.Ihm.ihmpgm_daliautoallowed = 0;
                }

                Plant.Ihm.ihmpgm_level = 0;
                // dalidout 
                Plant.Ihm.ihmpgm_dalisendwithanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_withanswer);
                Plant.Ihm.ihmpgm_dalisendnoanswerdelegate = new Plant.Dali.dalisendframe_delegate(Plant.Dali.daliout2sendframe_noanswer);
                Plant.Ihm.ihmpgm_dalirecdelegate = new Plant.Dali.dalirecframe_delegate(Plant.Dali.daliout2recframe);
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// DMX test page. Rec opens ihmpgm_dmxtest, which sets up its channel values and groups on
        /// its level 0 pass.
        /// </summary>
        private static bool ihmpgm_level0_DmxTest()
        {
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "DMX TEST");
            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");

            // rec => ihmpgm_dmxtest
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // sauve 
                Plant.Ihm.ihmpgm_returnhandler = Plant.Ihm.ihmpgm_handler;
                Plant.Ihm.ihmpgm_returnlevel = Plant.Ihm.ihmpgm_level;
                // prepara 
                Plant.Ihm.ihmpgm_handler = new Plant.Ihm.ihmpgm_delegate(ihmpgm_dmxtest);
                Plant.Ihm.ihmpgm_level = 0;
                Plant.Ihm.ihmpgm_BPrecledtoggle(0);
                return true;
            }
            return false;
        }


        /// <summary>
        /// One test value per slot. Slot 0 is the value for all channels at once, and slots 1 to
        /// DMX_CHANNELSNB hold one channel each, so the array is one longer than the channel count.
        /// </summary>
        private static int[] ihmpgm_dmxtestchannelsvalues=new int[Dmx.DMX_CHANNELSNB + 1];
		/// <summary>
		/// Slot currently shown or edited, from 0 to DMX_CHANNELSNB.
		/// </summary>
		private static int   ihmpgm_dmxtest_channelix=0;
		/// <summary>
		/// Set on every change. Step 2 of ihmpgm_dmxtest sends a frame only while it is true and
		/// then clears it. It is left true by step 0 and by channel moves at step 1, so the first
		/// pass at step 2 sends the current values.
		/// </summary>
		private static bool  ihmpgm_dmxtest_renew=false;


        /// <summary>
        /// Fills display line ln, columns 0 to 7, from the 8 cells of configured screen line
        /// screenline. Each cell is a 16-bit word: the high byte gives the kind of item and the low
        /// byte its parameter. Every case moves j forward by the width it wrote, so an item wider
        /// than what is left on the line takes up the place of the cells after it.
        /// </summary>
        public static void ihmpgm_affetat(int ln, int screenline)
        {
            // Holds the day number for kind 1, and counts name characters for kind 2.
            int i;
            // j is the column. It moves forward inside each case, never in the loop header.
            for (int j = 0; j < 8; )
            {
                // On a little-endian machine byte [0] is the low byte (the parameter) and [1] the
                // high byte (the kind). For example, 0x0104 gives kind 1, parameter 4, which shows
                // the hour.
                Buffer.BlockCopy(BitConverter.GetBytes(Program.Config.data.CPscreenline[screenline].data[j]), 0, ihmpgm_array2bytes, 0, 2);

                switch (ihmpgm_array2bytes[1])
                {
                    case 1: // special
                        // Kind 1 shows a date, clock, sun-time or run-name item chosen by the
                        // parameter.
                        switch (ihmpgm_array2bytes[0])
                        {
                            case 0: // date
                                // The short date is counted as 8 columns, which fills the whole
                                // line when it starts at column 0.
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.datesys.ToShortDateString());
                                j += 8;
                                break;
                            case 1: // nom du jour
                                switch (Plant.Station.datesys.DayOfWeek)
                                {
                                    case DayOfWeek.Monday:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "Lu");
                                        break;
                                    case DayOfWeek.Tuesday:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "Ma");
                                        break;
                                    case DayOfWeek.Wednesday:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "Me");
                                        break;
                                    case DayOfWeek.Thursday:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "Je");
                                        break;
                                    case DayOfWeek.Friday:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "Ve");
                                        break;
                                    case DayOfWeek.Saturday:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "Sa");
                                        break;
                                    case DayOfWeek.Sunday:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "Di");
                                        break;
                                }
                                // Two columns are reserved for the day name, and every DayOfWeek
                                // value has a case.
                                j += 2;
                                break;
                            // This numbering starts from Monday = 0, while DayOfWeek starts from
                            // Sunday = 0. So Wednesday (3) shows 2 and Sunday shows 6.
                            case 2: // numero du jour, lundi = 0
                                if (Plant.Station.datesys.DayOfWeek != DayOfWeek.Sunday)
                                {
                                    i = (int)Plant.Station.datesys.DayOfWeek - 1;
                                }
                                else
                                {
                                    i = 6;
                                }
                                // Always a single digit from 0 to 6.
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, i.ToString("0"));
                                j++;
                                break;
                            case 3: // espace
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                j++;
                                break;
                            case 4: // heure
                                // Hour, minute, day and second are all padded to two digits, so 9
                                // shows as 09.
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.datesys.Hour.ToString("00"));
                                j += 2;
                                break;
                            case 5: // minute
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.datesys.Minute.ToString("00"));
                                j += 2;
                                break;
                            case 6: // run
                                // Shows the name of the item started from the Run screen, using
                                // the same type codes as ihmpgm_run.
                                switch (Program.Config.eeprom.ihmrun.type)
                                {
                                    // Reads the saved run in eeprom.ihmrun, not the item being
                                    // browsed on the Run screen.
                                    case ControllerConfig.CPRUN_UNAFF:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "---");
                                        j += 3;
                                        break;
                                    case ControllerConfig.CPRUN_CALYEAR:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "CAL ANNU");
                                        j += 8;
                                        break;
                                    case ControllerConfig.CPRUN_CALMONTH:
                                        int x;
                                        // The name is copied one character at a time until a 0 or
                                        // a space is found, or the line is full. x counts the
                                        // characters copied and j moves along with it.
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            // Example with the name "ETE 1" starting at column 2:
                                            // E, T and E go to columns 2 to 4, the space stops the
                                            // copy, and j ends at 5.
                                            if ((Program.Config.data_sen.calmonth[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.calmonth[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.calmonth[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        // An empty name still writes one space and moves j
                                        // forward. Without this, j would not move and the outer
                                        // loop would never end.
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    // The weekly, daily, ambiance, condition and scene cases below
                                    // use the same copy rule, each reading the name table of its
                                    // own type.
                                    case ControllerConfig.CPRUN_CALWEEK:
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            if ((Program.Config.data_sen.calweek[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.calweek[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.calweek[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    case ControllerConfig.CPRUN_CALDAY:
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            if ((Program.Config.data_sen.calday[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.calday[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.calday[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    case ControllerConfig.CPRUN_AMB:
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            if ((Program.Config.data_sen.amb[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.amb[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.amb[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    case ControllerConfig.CPRUN_AMBLIST:
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            if ((Program.Config.data_sen.amblist[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.amblist[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.amblist[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    case ControllerConfig.CPRUN_AMBCW:
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            if ((Program.Config.data_sen.ambcw[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.ambcw[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.ambcw[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    case ControllerConfig.CPRUN_SCNDYN:
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            if ((Program.Config.data_sen.scndyn[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.scndyn[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.scndyn[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    case ControllerConfig.CPRUN_COND:
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            if ((Program.Config.data_sen.cond[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.cond[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.cond[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    case ControllerConfig.CPRUN_CONDLIST:
                                        for (x = 0; j < 8; j++, x++)
                                        {
                                            if ((Program.Config.data_sen.condlist[Program.Config.eeprom.ihmrun.nb].name[x] == 0) ||
                                                (Program.Config.data_sen.condlist[Program.Config.eeprom.ihmrun.nb].name[x] == 0x20))
                                            {
                                                break;
                                            }
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.condlist[Program.Config.eeprom.ihmrun.nb].name, x, 1);
                                        }
                                        if (x == 0)
                                        {
                                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                            j++;
                                        }
                                        break;
                                    // Any other run type takes one blank column.
                                    default:
                                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                        j++;
                                        break;
                                }
                                break;
                            case 7: // jour
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.datesys.Day.ToString("00"));
                                j += 2;
                                break;
                            case 8: // seconde
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.datesys.Second.ToString("00"));
                                j += 2;
                                break;
                            case 9: // lever soleil heure
                                // Sunrise and sunset come from Plant.Station.suntime, which
                                // ihmpgm_date recomputes after a date change.
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.suntime.risehour.ToString("00"));
                                j += 2;
                                break;
                            case 10: // lever soleil minute
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.suntime.risemin.ToString("00"));
                                j += 2;
                                break;
                            case 11: // coucher soleil heure
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.suntime.downhour.ToString("00"));
                                j += 2;
                                break;
                            case 12: // coucher soleil minute
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Plant.Station.suntime.downmin.ToString("00"));
                                j += 2;
                                break;
                            // An unknown kind 1 parameter takes one blank column, which keeps the
                            // loop moving.
                            default:
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                j++;
                                break;
                        }
                        break;
                    // Kind 2: the parameter picks a run slot from the monitor, and its current
                    // item name is shown using the same rules as above.
                    case 2: // run nb
                        // The parameter is used directly as the rundata index, so it must be a
                        // valid slot number. Only the four types below show a name, and any other
                        // type shows one blank.
                        switch (Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].type)
                        {
                            case ControllerConfig.CPRUN_UNAFF:
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "---");
                                j += 3;
                                break;
                            case ControllerConfig.CPRUN_AMB:
                                // i both counts the characters and indexes the name. The copy
                                // stops at a 0, a space or column 8, as in kind 1.
                                for (i = 0; j < 8; j++, i++)
                                {
                                    if ((Program.Config.data_sen.amb[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name[i] == 0) ||
                                        (Program.Config.data_sen.amb[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name[i] == 0x20))
                                    {
                                        break;
                                    }
                                    Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.amb[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name, i, 1);
                                }
                                // When no character was copied, one blank keeps j moving.
                                if (i == 0)
                                {
                                    Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                    j++;
                                }
                                break;
                            case ControllerConfig.CPRUN_AMBCW:
                                for (i = 0; j < 8; j++, i++)
                                {
                                    if ((Program.Config.data_sen.ambcw[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name[i] == 0) ||
                                        (Program.Config.data_sen.ambcw[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name[i] == 0x20))
                                    {
                                        break;
                                    }
                                    Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.ambcw[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name, i, 1);
                                }
                                if (i == 0)
                                {
                                    Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                    j++;
                                }
                                break;
                            case ControllerConfig.CPRUN_SCNDYN:
                                for (i = 0; j < 8; j++, i++)
                                {
                                    if ((Program.Config.data_sen.scndyn[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name[i] == 0) ||
                                        (Program.Config.data_sen.scndyn[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name[i] == 0x20))
                                    {
                                        break;
                                    }
                                    Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.scndyn[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name, i, 1);
                                }
                                if (i == 0)
                                {
                                    Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                    j++;                                }
                                break;
                            case ControllerConfig.CPRUN_COND:
                                for (i = 0; j < 8; j++, i++)
                                {
                                    if ((Program.Config.data_sen.cond[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name[i] == 0) ||
                                        (Program.Config.data_sen.cond[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name[i] == 0x20))
                                    {
                                        break;
                                    }
                                    Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Program.Config.data_sen.cond[Monitor.MONIdata.rundata[ihmpgm_array2bytes[0]].nb].name, i, 1);
                                }
                                if (i == 0)
                                {
                                    Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                    j++;
                                }
                                break;
                            default:
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                                j++;
                                break;
                        }
                        break;
                    // Kind 3: the low 2 bits of the parameter pick a channel and the rest picks a
                    // projector. For example, 13 gives projector 3, channel 1. "---" stays on
                    // screen when that projector type has fewer channels than this index.
                    case 3: // dal
                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "---");

                        if ((ihmpgm_array2bytes[0] & 3) < Program.Config.data.CPprojset.projtypechannelsnb[Program.Config.data.CPprojset.projtype[ihmpgm_array2bytes[0] >> 2]])
                        {
                            // Projector parameter >> 2 and channel parameter & 3 select the value,
                            // padded to three digits, so 7 shows as 007.
                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, Monitor.MONIdata.projdata[ihmpgm_array2bytes[0] >> 2].valinstaftermodify[ihmpgm_array2bytes[0] & 3].ToString("000"));
                        }
                        // Three columns are taken whether the value or the dashes stayed.
                        j += 3;
                        break;

                    // Kind 8: the parameter shifted right by 2 picks both the run slot and the
                    // projector, and bit 0 picks one of two detect values. The value is shown only
                    // when that slot runs type 40. The sign takes one column and the value three,
                    // so 0 and negative values show as "-", for example -12 shows "-012".
                    case 8: // detect val
                        if (Monitor.MONIdata.rundata[ihmpgm_array2bytes[0] >> 2].type != ControllerConfig.CPRUN_AMBCW)
                        {
                            // Four dashes keep the same width as the value branch.
                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "----");
                            j += 4;
                        }
                        else
                        {
                            // Bit 0 of the parameter picks which of the two detect values to read.
                            // So parameters 8 and 9 read the first and second values of projector
                            // 2, both checked against run slot 2.
                            short detectval = Monitor.MONIdata.projdata[ihmpgm_array2bytes[0] >> 2].detectvalinst[ihmpgm_array2bytes[0] & 1];
                            if (detectval > 0)
                            {
                                // A positive value gets a leading blank, so both branches take
                                // four columns. For example, 45 shows as " 045".
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " " + detectval.ToString("000"));
                            }
                            else
                            {
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "-" + (-detectval).ToString("000"));
                            }
                            j += 4;
                        }
                        break;

                    // "---" is written first and overwritten only when the monitor returns a
                    // nonzero status for this detector.
                    case 4: // break
                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "---");
                        // The detector number is the parameter. The value comes back through
                        // ihmpgm_arraybyte[0] and is shown three digits wide, for example 5 as
                        // 005.
                        if (Monitor.moni_getdetectvalue(ihmpgm_array2bytes[0], ref ihmpgm_arraybyte[0]) != 0)
                        {
                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, ihmpgm_arraybyte[0].ToString("000"));
                        }
                        j += 3;
                        break;

                    case 5: // moni bal
                        // The blank is overwritten at once by the status mark at the same column,
                        // so the item is one column wide.
                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, " ");
                        // Status 0 shows X, status 1 shows ?, and any other status shows -.
                        switch (Monitor.MONIdata.balstatus[ihmpgm_array2bytes[0]])
                        {
                            case 0:
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "X");
                                break;
                            case 1:
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "?");
                                break;

                            case 2:
                            default:
                                Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "-");
                                break;
                        }
                        j++;
                        break;

                    // Kinds 6 and 7 only reserve two blank columns.
                    case 6: // astro in minutes
                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "  ");
                        j += 2;
                        break;

                    case 7: // astro out minutes
                        Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, "  ");
                        j += 2;
                        break;

                    case 0:
                    default:
                        // Kind 0 and unknown kinds show the parameter as a plain character. Only
                        // printable ASCII (32 to 126) is shown; anything else becomes a space, so
                        // the LCD never gets control bytes.
                        if ((ihmpgm_array2bytes[0] >= 32) && (ihmpgm_array2bytes[0] <= 126))
                        {
                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, ihmpgm_array2bytes, 0, 1);
                        }
                        else
                        {
                            // Only the scratch copy is changed, not the stored cell.
                            ihmpgm_array2bytes[0] = 32;
                            Plant.Ihm.ihm_strtolcdafflinebytes(ln, j, ihmpgm_array2bytes, 0, 1);
                        }
                        j++;
                        break;
                }
            }
        }

        // handler pour lecture info dans ihm_level0 
        public static void ihmpgm_info()
        {
            // Minus moves forward and Plus moves back, the opposite of the top menu. Levels below
            // nb-1 show two configured lines, nb-1 shows the programme type and nb the unit
            // version. The level is saved to ihmmenulevelinfo whenever a key moves it.
            bool    chg=false;

            // - => level ++
            if (Plant.Ihm.ihm_keybBPMinus() || Plant.Ihm.ihm_keybBPLongMinus())
            {
                // The level is a byte. The cap below pulls it back before it is used past nb.
                Plant.Ihm.ihmpgm_level++;
                chg = true;
            }
            // The level is capped at nb, the last version screen. When a press is cut back by this
            // cap nothing is saved.
            if (Plant.Ihm.ihmpgm_level > (byte)Program.Config.data.CPinfodata.screenline.nb)
            {
                Plant.Ihm.ihmpgm_level = (byte)Program.Config.data.CPinfodata.screenline.nb;
                chg = false;
            }
            // select+ => level --
            if (Plant.Ihm.ihmpgm_level != 0)
            {
                // Plus is not read at level 0, so the first screen is a hard stop.
                if (Plant.Ihm.ihm_keybBPSelect_Plus() || Plant.Ihm.ihm_keybBPLongPlus())
                {
                    Plant.Ihm.ihmpgm_level--;
                    chg = true;
                }
            }

            if (chg)
            {
                Program.Config.eeprom.ihmmenulevelinfo = Plant.Ihm.ihmpgm_level;
				Program.Config.eeprom.writetofile();    
            }

            // Without the release wait, a held long press would step through several screens.
            if (Plant.Ihm.ihm_keybBPLongMinus() || Plant.Ihm.ihm_keybBPLongPlus())
            {
                Plant.Ihm.ihmpgm_waitforBPreleased = true;
            }

            // Escape is checked after the keys, so a level change made in the same pass is still
            // saved before returning.
            if (Plant.Ihm.ihm_keybEscape())
            {
                Plant.Ihm.ihmpgm_handler = Plant.Ihm.ihmpgm_returnhandler;
                Plant.Ihm.ihmpgm_level = Plant.Ihm.ihmpgm_returnlevel;
                return;
            }

            // Level nb-1 shows the programme type and version instead of screen lines.
            if (Plant.Ihm.ihmpgm_level == (byte)(Program.Config.data.CPinfodata.screenline.nb - 1))
            {
                Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, Program.PgmTypestr);
                Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, " V1.33c");
                Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
                return;
            }

            // The last level shows the unit's own version string, 6 characters from column 1.
            if (Plant.Ihm.ihmpgm_level == (byte)Program.Config.data.CPinfodata.screenline.nb)
            {
                Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, " V1.33c ");
                Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                Plant.Ihm.ihm_strtolcdafflinebytes(1, 1, Plant.UC.version, 0, 6);
                Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
                return;
            }

            ihmpgm_affetat(0, Plant.Ihm.ihmpgm_level);
            ihmpgm_affetat(1, Plant.Ihm.ihmpgm_level + 1);
            Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
        }


        // handler pour lecture/pgm run dans ihm_level0 
        public static void ihmpgm_run()
        {
            int		i;
			// Set by a switch case once the browse has landed on an item. That ends the search
			// loop.
			bool	backhandle;

		    // Level 0 means first pass: the scratch value is loaded and level 1 marks that editing
		    // is in progress.
		    if (Plant.Ihm.ihmpgm_level==0)
		    {
				ihmpgm_runtemp = Program.Config.eeprom.ihmrun;
				Plant.Ihm.ihmpgm_level=1;
		    }


            // rec => fin
		    if (Plant.Ihm.ihm_keybBPRec())
		    {
                // Rec is acted on further down. Here only the release wait is set, so the same
                // press is not taken again after the return.
                Plant.Ihm.ihmpgm_waitforBPreleased = true;
            }
		    // Escape returns before the Rec block, so the run is not started and nothing is
		    // written to the file.
		    if (Plant.Ihm.ihm_keybEscape())
		    {
                Plant.Ihm.ihmpgm_handler = Plant.Ihm.ihmpgm_returnhandler;
                Plant.Ihm.ihmpgm_level = Plant.Ihm.ihmpgm_returnlevel;
                Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
                return;
            }

			// Select+ walks the types in the order 0, 20, 24, 40, 28, 32, 36, 16, 12, 8, 4 and
			// back to 0, landing on the next item that may be run. The loop goes on until some
			// case sets backhandle, so types with no usable item are skipped within one key press.
			if ( Plant.Ihm.ihm_keybBPSelect_Plus() || Plant.Ihm.ihm_keybBPLongPlus() )
			{
				backhandle=false;
				// The loop always ends. CPRUN_CALYEAR and the default case set backhandle on every
				// path, and each other case either lands on an item or moves on to the next type.
				while (!backhandle)
				{
					switch (ihmpgm_runtemp.type)
					{
						case ControllerConfig.CPRUN_UNAFF:
							ihmpgm_runtemp.type=ControllerConfig.CPRUN_AMB;
							// nb = 255 means "before the first item" for the new type.
							// Incrementing it wraps to 0, so the search starts at item 0.
							ihmpgm_runtemp.nb=255;
							break;

						case ControllerConfig.CPRUN_AMB:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 255)
								{
									ihmpgm_runtemp.nb=0;
								}
								else
								{
									ihmpgm_runtemp.nb++;
								}
							} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.amb.nb) 
								&& ( (!Program.Config.data_sen.amb[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valamb[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							// An item is accepted when it is within amb's count, has a valid name
							// and has its bit on in row 0 of userrun.valamb. The bit is entry nb&7
							// of CP_mask8bitsOn in byte nb/8, so nb 10 checks byte 1 with entry 2.
							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.amb.nb)
							{
								backhandle=true;
							}
							else
							{
								// No usable ambiance is left, so the search moves on to the
								// ambiance lists, starting before their first item.
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_AMBLIST;
								ihmpgm_runtemp.nb=255;
							}
							break;

						case ControllerConfig.CPRUN_AMBLIST:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 255)
								{
									ihmpgm_runtemp.nb=0;
								}
								else
								{
									ihmpgm_runtemp.nb++;
								}
							} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.amblist4.nb) 
								&& ( (!Program.Config.data_sen.amblist[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valamblist[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							// The ambiance lists use the same three tests, bounded by amblist4.nb
							// and checked against valamblist.
							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.amblist4.nb)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_AMBCW;
								ihmpgm_runtemp.nb=255;
							}
							break;

						case ControllerConfig.CPRUN_AMBCW:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 255)
								{
									ihmpgm_runtemp.nb=0;
								}
								else
								{
									ihmpgm_runtemp.nb++;
								}
							} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.ambcw.nb) 
								&& ( (!Program.Config.data_sen.ambcw[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valambcw[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							// The ambcw items use the same rule. When none is usable, the dynamic
							// scenes follow.
							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.ambcw.nb)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_SCNDYN;
								ihmpgm_runtemp.nb=255;
							}
							break;

						case ControllerConfig.CPRUN_SCNDYN:
							do
							{
								if (ihmpgm_runtemp.nb == 255)
								{
									ihmpgm_runtemp.nb=0;
								}
								else
								{
									ihmpgm_runtemp.nb++;
								}
							} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.scndyn.nb) 
								&& ( (!Program.Config.data_sen.scndyn[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valscndyn[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							// Dynamic scenes check their bits in valscndyn. Conditions follow when
							// none is usable.
							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.scndyn.nb)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_COND;
								ihmpgm_runtemp.nb=255;
							}
							break;

						case ControllerConfig.CPRUN_COND:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 255)
								{
									ihmpgm_runtemp.nb=0;
								}
								else
								{
									ihmpgm_runtemp.nb++;
								}
							} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.cond.nb)  
								&& ( (!Program.Config.data_sen.cond[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valcond[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							// Conditions use valcond. When none is usable, the condition lists
							// follow.
							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.cond.nb)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CONDLIST;
								ihmpgm_runtemp.nb=255;
							}
							break;

						case ControllerConfig.CPRUN_CONDLIST:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 255)
								{
									ihmpgm_runtemp.nb=0;
								}
								else
								{
									ihmpgm_runtemp.nb++;
								}
							} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.condlist4.nb) 
								&& ( (!Program.Config.data_sen.condlist[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valcondlist[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							// When no condition list is usable, the calendars follow, starting
							// with the daily one.
							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.condlist4.nb)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALDAY;
								ihmpgm_runtemp.nb=255;
							}
							break;

						case ControllerConfig.CPRUN_CALDAY:
							// A calendar type is offered only when byte 0 of its user-run flag is
							// nonzero. When it is zero, nb stays 255, which is not below the
							// count, so the type is skipped.
							if (Program.Config.data_se.userrun.valcalday[0] != 0)
							{
								// list condition !
								do
								{
									if (ihmpgm_runtemp.nb == 255)
									{
										ihmpgm_runtemp.nb=0;
									}
									else
									{
										ihmpgm_runtemp.nb++;
									}
								} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.calday.nb) 
									&& (!Program.Config.data_sen.calday[ihmpgm_runtemp.nb].isvalidname()) );
							}

							// With the flag on, only a valid name is needed. Calendar items have
							// no bit of their own per item.
							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.calday.nb)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALWEEK;
								ihmpgm_runtemp.nb=255;
							}
							break;
						case ControllerConfig.CPRUN_CALWEEK:
							if (Program.Config.data_se.userrun.valcalweek[0] != 0)
							{
								// list condition !
								do
								{
									if (ihmpgm_runtemp.nb == 255)
									{
										ihmpgm_runtemp.nb=0;
									}
									else
									{
										ihmpgm_runtemp.nb++;
									}
								} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.calweek.nb) 
									&& (!Program.Config.data_sen.calweek[ihmpgm_runtemp.nb].isvalidname()) );
							}

							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.calweek.nb)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALMONTH;
								ihmpgm_runtemp.nb=255;
							}
							break;
						case ControllerConfig.CPRUN_CALMONTH:
							if (Program.Config.data_se.userrun.valcalmonth[0] != 0)
							{
								// list condition !
								do
								{
									if (ihmpgm_runtemp.nb == 255)
									{
										ihmpgm_runtemp.nb=0;
									}
									else
									{
										ihmpgm_runtemp.nb++;
									}
								} while ( (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.calmonth.nb) 
									&& (!Program.Config.data_sen.calmonth[ihmpgm_runtemp.nb].isvalidname()) );
							}

							if (ihmpgm_runtemp.nb < Program.Config.data.CPinfodata.calmonth.nb)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALYEAR;
								ihmpgm_runtemp.nb=255;
							}
							break;
						// The annual calendar has only item 0. A second Plus past it goes back to
						// type 0 ("---").
						case ControllerConfig.CPRUN_CALYEAR:
							// Plus enters here with nb 255 from the monthly calendar. The first
							// pass sets nb to 0 and lands if valcalyear[0] is nonzero.
							if (ihmpgm_runtemp.nb == 255)
							{
								ihmpgm_runtemp.nb=0;
							}
							else
							{
								ihmpgm_runtemp.nb++;
							}
							if ( (ihmpgm_runtemp.nb == 0) && 
								 (Program.Config.data_se.userrun.valcalyear[0] != 0) )
							{
								backhandle=true;
							}
							else
							{
								// backhandle is set here too, so "---" is shown at once instead of
								// the search starting over.
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_UNAFF;
								ihmpgm_runtemp.nb=255;
								backhandle=true;
							}
							break;
						default:
							// Any type not in the list is reset to "---" and the search stops.
							ihmpgm_runtemp.type=ControllerConfig.CPRUN_UNAFF;
							backhandle=true;
							break;
					}
				}
		    }

            // Minus walks the same order in reverse. Here nb starts at the type's count, so the
            // first decrement lands on the last item. 255 means the search ran past item 0.
            if (Plant.Ihm.ihm_keybBPMinus() || Plant.Ihm.ihm_keybBPLongMinus())
            {
				backhandle=false;
				// This loop ends too, because CPRUN_AMB and the default case set backhandle on
				// every path.
				while (!backhandle)
				{
					switch (ihmpgm_runtemp.type)
					{
						// Going back from "---" goes to the annual calendar.
						case ControllerConfig.CPRUN_UNAFF:
							ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALYEAR;
							// nb 0 is stepped to 255 by the CPRUN_CALYEAR case on the next turn of
							// the loop.
							ihmpgm_runtemp.nb=0;
							break;

						case ControllerConfig.CPRUN_CALYEAR:
							if (ihmpgm_runtemp.nb == 0)
							{
								ihmpgm_runtemp.nb=255;
							}
							else
							{
								// A second Minus starts from nb 255, steps it to 254, fails the
								// test below and so moves on to the monthly calendars.
								ihmpgm_runtemp.nb--;
							}
							// In this direction the annual calendar is landed on with nb 255, and
							// its display does not use nb. Example: from "---" with valcalyear[0]
							// nonzero, one Minus shows "Run Cal".
							if ( (ihmpgm_runtemp.nb == 255) && 
								(Program.Config.data_se.userrun.valcalyear[0] != 0) )
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALMONTH;
								// The counts are cast to byte, because nb is a byte and 255 is
								// used as the "none" marker.
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.calmonth.nb;
							}
							break;
						case ControllerConfig.CPRUN_CALMONTH:
							if (Program.Config.data_se.userrun.valcalmonth[0] != 0)
							{
								// list condition !
								do
								{
									if (ihmpgm_runtemp.nb == 0)
									{
										ihmpgm_runtemp.nb=255;
									}
									else
									{
										ihmpgm_runtemp.nb--;
									}
								} while ( (ihmpgm_runtemp.nb != 255) 
									&& (!Program.Config.data_sen.calmonth[ihmpgm_runtemp.nb].isvalidname()) );
								
								if (ihmpgm_runtemp.nb != 255)
								{
									backhandle=true;
								}
								else
								{
									ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALWEEK;
									ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.calweek.nb;
								}
							}
							else
							{
								// With the flag off, the monthly calendars are skipped without
								// looking at their names.
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALWEEK;
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.calweek.nb;
							}
							break;
						case ControllerConfig.CPRUN_CALWEEK:
							if (Program.Config.data_se.userrun.valcalweek[0] != 0)
							{
								// list condition !
								do
								{
									if (ihmpgm_runtemp.nb == 0)
									{
										ihmpgm_runtemp.nb=255;
									}
									else
									{
										ihmpgm_runtemp.nb--;
									}
								} while ( (ihmpgm_runtemp.nb != 255) 
									&& (!Program.Config.data_sen.calweek[ihmpgm_runtemp.nb].isvalidname()) );
								if (ihmpgm_runtemp.nb != 255)
								{
									backhandle=true;
								}
								else
								{
									ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALDAY;
									ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.calday.nb;
								}
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CALDAY;
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.calday.nb;
							}
							break;
						case ControllerConfig.CPRUN_CALDAY:
							if (Program.Config.data_se.userrun.valcalday[0] != 0)
							{
								// list condition !
								do
								{
									if (ihmpgm_runtemp.nb == 0)
									{
										ihmpgm_runtemp.nb=255;
									}
									else
									{
										ihmpgm_runtemp.nb--;
									}
								} while ( (ihmpgm_runtemp.nb != 255) 
									&& (!Program.Config.data_sen.calday[ihmpgm_runtemp.nb].isvalidname()) );
								if (ihmpgm_runtemp.nb != 255)
								{
									backhandle=true;
								}
								else
								{
									ihmpgm_runtemp.type=ControllerConfig.CPRUN_CONDLIST;
									ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.condlist4.nb;
								}
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_CONDLIST;
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.condlist4.nb;
							}
							break;

						// Condition lists again need both a valid name and their bit in
						// valcondlist.
						case ControllerConfig.CPRUN_CONDLIST:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 0)
								{
									ihmpgm_runtemp.nb=255;
								}
								else
								{
									ihmpgm_runtemp.nb--;
								}
							} while ( (ihmpgm_runtemp.nb != 255) 
							       && ( (!Program.Config.data_sen.condlist[ihmpgm_runtemp.nb].isvalidname()) 
							       ||   ((Program.Config.data_se.userrun.valcondlist[0,ihmpgm_runtemp.nb/8] 
							       &   ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							if (ihmpgm_runtemp.nb != 255)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_COND;
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.cond.nb;
							}
							break;
						case ControllerConfig.CPRUN_COND:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 0)
								{
									ihmpgm_runtemp.nb=255;
								}
								else
								{
									ihmpgm_runtemp.nb--;
								}
							} while ( (ihmpgm_runtemp.nb != 255) 
								&& ( (!Program.Config.data_sen.cond[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valcond[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							if (ihmpgm_runtemp.nb != 255)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_SCNDYN;
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.scndyn.nb;
							}
							break;
						
						case ControllerConfig.CPRUN_SCNDYN:
							do
							{
								if (ihmpgm_runtemp.nb == 0)
								{
									ihmpgm_runtemp.nb=255;
								}
								else
								{
									ihmpgm_runtemp.nb--;
								}
							} while ( (ihmpgm_runtemp.nb != 255) 
								&& ( (!Program.Config.data_sen.scndyn[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valscndyn[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							if (ihmpgm_runtemp.nb != 255)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_AMBCW;
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.ambcw.nb;
							}
							break;
						case ControllerConfig.CPRUN_AMBCW:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 0)
								{
									ihmpgm_runtemp.nb=255;
								}
								else
								{
									ihmpgm_runtemp.nb--;
								}
							} while ( (ihmpgm_runtemp.nb != 255) 
								&& ( (!Program.Config.data_sen.ambcw[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valambcw[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							if (ihmpgm_runtemp.nb != 255)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_AMBLIST;
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.amblist4.nb;
							}
							break;
						case ControllerConfig.CPRUN_AMBLIST:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 0)
								{
									ihmpgm_runtemp.nb=255;
								}
								else
								{
									ihmpgm_runtemp.nb--;
								}
							} while ( (ihmpgm_runtemp.nb != 255) 
								&& ( (!Program.Config.data_sen.amblist[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valamblist[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							if (ihmpgm_runtemp.nb != 255)
							{
								backhandle=true;
							}
							else
							{
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_AMB;
								ihmpgm_runtemp.nb=(byte)Program.Config.data.CPinfodata.amb.nb;
							}
							break;
						case ControllerConfig.CPRUN_AMB:
							// list condition !
							do
							{
								if (ihmpgm_runtemp.nb == 0)
								{
									ihmpgm_runtemp.nb=255;
								}
								else
								{
									ihmpgm_runtemp.nb--;
								}
							} while ( (ihmpgm_runtemp.nb != 255) 
								&& ( (!Program.Config.data_sen.amb[ihmpgm_runtemp.nb].isvalidname()) 
								|| ( ( Program.Config.data_se.userrun.valamb[0,ihmpgm_runtemp.nb/8] 
								& ControllerConfig.CP_mask8bitsOn[ihmpgm_runtemp.nb&7]) == 0) ) );

							if (ihmpgm_runtemp.nb != 255)
							{
								backhandle=true;
							}
							else
							{
								// Below the first ambiance the browse ends on "---", which closes
								// the cycle.
								ihmpgm_runtemp.type=ControllerConfig.CPRUN_UNAFF;
								backhandle=true;
							}
							break;
						default:
							ihmpgm_runtemp.type=ControllerConfig.CPRUN_UNAFF;
							backhandle=true;
							break;
					}
				}
           }


            // rec => execute commande
            if (Plant.Ihm.ihm_keybBPRec())
            {
                // The chosen item becomes the saved run and is started at once. Then the
                // day-running index is reset and the result is written to the file, so it is kept
                // across a restart.
                Program.Config.eeprom.ihmrun = ihmpgm_runtemp;

                // moni_runcmd takes the saved run and the first day-running definition by
                // reference, so it can change both.
                Monitor.moni_runcmd(ref Program.Config.eeprom.ihmrun, ref Monitor.MONIdata.dayrunning.def[0], false);
                Monitor.MONIdata.daynbrunning=0;

				//de-assoc si run CALMIN
				Monitor.moni_calminhandle(ref Program.Config.eeprom.ihmrun);

                Program.Config.eeprom.writetofile();

                // Acknowledges the confirmed run with the Rec LED.
                Plant.Ihm.ihmpgm_BPrecledtoggle(8);

                // The menu returns to the Run page on the next pass, but the rest of this pass
                // still draws the Run screen once.
                Plant.Ihm.ihmpgm_handler = Plant.Ihm.ihmpgm_returnhandler;
                Plant.Ihm.ihmpgm_level = Plant.Ihm.ihmpgm_returnlevel;
            }

            // affiche valeur
            Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run    ");

            // Line 0 shows a letter for the type and the item number counted from 1, for example
            // nb 4 of type 20 shows "Run a005". Line 1 shows the name up to its first 0 byte, at
            // most 8 characters.
            switch (ihmpgm_runtemp.type)
            {
                case ControllerConfig.CPRUN_AMB:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run a" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    // Declared in the first case and reused by the later cases, since all cases of
                    // a switch share one scope.
                    int x;
                    // Copies at most 8 characters. Unlike in ihmpgm_affetat, a space does not end
                    // the name here.
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.amb[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.amb[ihmpgm_runtemp.nb].name, 0, x);
                    break;

                case ControllerConfig.CPRUN_AMBLIST:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run A" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.amblist[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.amblist[ihmpgm_runtemp.nb].name, 0, x);
                    break;

                case ControllerConfig.CPRUN_AMBCW:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run L" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.ambcw[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.ambcw[ihmpgm_runtemp.nb].name, 0, x);
                    break;

                case ControllerConfig.CPRUN_SCNDYN:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run S" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.scndyn[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.scndyn[ihmpgm_runtemp.nb].name, 0, x);
                    break;

                case ControllerConfig.CPRUN_COND:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run c" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.cond[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.cond[ihmpgm_runtemp.nb].name, 0, x);
                    break;

                case ControllerConfig.CPRUN_CONDLIST:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run C" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.condlist[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.condlist[ihmpgm_runtemp.nb].name, 0, x);
                    break;
                case ControllerConfig.CPRUN_CALDAY:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run P" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.calday[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.calday[ihmpgm_runtemp.nb].name, 0, x);
                    break;
                case ControllerConfig.CPRUN_CALWEEK:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run W" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.calweek[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.calweek[ihmpgm_runtemp.nb].name, 0, x);
                    break;
                case ControllerConfig.CPRUN_CALMONTH:
                    i = ihmpgm_runtemp.nb + 1;
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run M" + i.ToString("D3"));
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    for (x = 0; x < 8; x++)
                    {
                        if (Program.Config.data_sen.calmonth[ihmpgm_runtemp.nb].name[x] == 0)
                        {
                            break;
                        }
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, Program.Config.data_sen.calmonth[ihmpgm_runtemp.nb].name, 0, x);
                    break;
                case ControllerConfig.CPRUN_CALYEAR:
                    // The annual calendar has no number or name to show.
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run Cal ");
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, " Annuel ");
                    break;

                case ControllerConfig.CPRUN_UNAFF:
                default:
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Run --- ");
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
                    break;
            }
            Plant.Ihm.ihm_affactualize(8, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
        }

        /// <summary>
        /// Callback from the date screen: applies the new date, then recomputes sunrise and sunset
        /// for the station's position so that kinds 9 to 12 on the info screens stay correct.
        /// </summary>
        public static void ihmpgm_date()
        {
            Program.Config.eeprom.date_chgthivetemaj(ref Program.Config);
		    Plant.astro.astrocalc(Plant.Station.latitude,Plant.Station.longitude,Plant.Station.UTC,ref Plant.Station.datesys,ref Plant.Station.suntime);
        }


        /// <summary>
        /// Steps: 0 loads the current level, 1 chooses from 0 to 3, 2 to 5 take four password
        /// characters and 6 checks them. Lowering the level, or choosing a level whose stored word
        /// is 0, takes effect straight from step 1.
        /// </summary>
        public static void ihmpgm_setuserlevel()
        {
            // Any Rec press in this screen waits for release, so one press never confirms two
            // steps.
            if (Plant.Ihm.ihm_keybBPRec())
            {
                Plant.Ihm.ihmpgm_waitforBPreleased = true;
            }

            switch (Plant.Ihm.ihmpgm_level)
            {
                case 0:
                    // A clamped copy. The stored user level itself is not changed here.
                    ihmpgm_inttemp = Program.Config.eeprom.ihmuserlevel;
					if(ihmpgm_inttemp >= 3)
						ihmpgm_inttemp = 3;
                    // Nothing is drawn on this pass. Step 1 draws from the next call.
                    Plant.Ihm.ihmpgm_level = 1;
                    break;

                case 1:
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "User    ");
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "Level = ");
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 7, ihmpgm_inttemp.ToString("0"));
                    Plant.Ihm.ihm_affactualize(16, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());

                    // Escape leaves the user level unchanged.
                    if (Plant.Ihm.ihm_keybEscape())
                    {
                        Plant.Ihm.ihmpgm_handler = Plant.Ihm.ihmpgm_returnhandler;
                        Plant.Ihm.ihmpgm_level = Plant.Ihm.ihmpgm_returnlevel;
                        Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
                        break;
                    }

                    // Each handled key ends the pass with break, so only one of Escape, Minus,
                    // Plus and Rec acts per call.
                    if (Plant.Ihm.ihm_keybBPMinus() || Plant.Ihm.ihm_keybBPLongMinus())
                    {
                        if (ihmpgm_inttemp > 0)
                        {
                            ihmpgm_inttemp--;
                        }
                        break;
                    }

                    if ( Plant.Ihm.ihm_keybBPSelect_Plus() || Plant.Ihm.ihm_keybBPLongPlus() )
                    {
                        if (ihmpgm_inttemp < 3)
                        {
                            ihmpgm_inttemp++;
                        }
                        break;
                    }

                    if (Plant.Ihm.ihm_keybBPRec())
                    {
                        // (level <= user) || no pwd => pas de saisie pwd
                        if ((ihmpgm_inttemp <= Program.Config.eeprom.ihmuserlevel) || (Program.Config.eeprom.uce.password[ihmpgm_inttemp] == 0) )
						{
							// Example: at level 1, choosing 0 or 1 takes effect at once. Choosing
							// 3 asks for its password when the stored word for level 3 is not 0.
							Program.Config.eeprom.ihmuserlevel = (byte)ihmpgm_inttemp;
							Program.Config.eeprom.writetofile();

                            // Two quick blinks acknowledge the new level before the return to the
                            // menu.
                            Plant.Ihm.ihm_affactualize(16, false, false);
                            Thread.Sleep(30);
                            Plant.Ihm.ihm_affactualize(16, true, true);
                            Thread.Sleep(50);
                            Plant.Ihm.ihm_affactualize(16, false, false);
                            Thread.Sleep(50);
                            Plant.Ihm.ihm_affactualize(16, true, true);
                            Thread.Sleep(50);
                            Plant.Ihm.ihm_affactualize(16, false, false);

							Plant.Ihm.ihmpgm_handler = Plant.Ihm.ihmpgm_returnhandler;
							Plant.Ihm.ihmpgm_level = Plant.Ihm.ihmpgm_returnlevel;
							Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
						}
                        else
                        {
							// saisit pwd
							Plant.Ihm.ihmpgm_level = 2;
							// Entry starts from an all-zero buffer, shown as blanks.
							ihmpgm_bytetemp[0] = ihmpgm_bytetemp[1] = ihmpgm_bytetemp[2] = ihmpgm_bytetemp[3] = 0;
						}
                    }
                    break;

                case 2:
                case 3:
                case 4:
                case 5:      // saisit character
                    Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Passwd  ");
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "****    ");
                    // A 0 in the buffer is shown as a space while it is edited, and a space is
                    // stored back as 0. So a blank position always adds 0 to the packed password.
                    if (ihmpgm_bytetemp[Plant.Ihm.ihmpgm_level-2] == 0)
                    {
                        ihmpgm_bytetemp[Plant.Ihm.ihmpgm_level-2] = (byte)' ';
                    }
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, Plant.Ihm.ihmpgm_level - 2, ihmpgm_bytetemp, Plant.Ihm.ihmpgm_level-2, 1);
                    // Escape moves back one character, and from the first character back to level
                    // selection.
                    Plant.Ihm.ihm_affactualize((byte)(7 + Plant.Ihm.ihmpgm_level), Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());

                    // Going back to step 1 and pressing Rec there again clears all four
                    // characters.
                    if (Plant.Ihm.ihm_keybEscape())
                    {
                        Plant.Ihm.ihmpgm_level--;
                        break;
                    }

                    // Characters can be chosen from ' ' to '}' only.
                    Plant.Ihm.ihmpgm_keybgetbyte(ref ihmpgm_bytetemp[Plant.Ihm.ihmpgm_level-2], (byte)(' '), (byte)'}');
                    if (ihmpgm_bytetemp[Plant.Ihm.ihmpgm_level-2] == (byte)(' '))
                    {
                        ihmpgm_bytetemp[Plant.Ihm.ihmpgm_level-2] = 0;
                    }

                    if (Plant.Ihm.ihm_keybBPRec())
                    {
                        // After the fourth character, step 6 checks the entry on the next pass.
                        Plant.Ihm.ihmpgm_level++;
                        break;
                    }
                    break;

                case 6:
                    // The blinks come before the check, so they show for a matching and a wrong
                    // entry alike.
                    Plant.Ihm.ihm_affactualize(16, false, false);
                    Thread.Sleep(30);
                    Plant.Ihm.ihm_affactualize(16, true, true);
                    Thread.Sleep(50);
                    Plant.Ihm.ihm_affactualize(16, false, false);
                    Thread.Sleep(50);
                    Plant.Ihm.ihm_affactualize(16, true, true);
                    Thread.Sleep(50);
                    Plant.Ihm.ihm_affactualize(16, false, false);
                    // The 4 characters are read as one little-endian 32-bit number, the first
                    // character in the lowest byte. This must match how the passwords are packed
                    // when they are stored. On a mismatch the flow goes back to level 0 and
                    // reloads the current level.
                    if (Program.Config.eeprom.uce.password[ihmpgm_inttemp] == BitConverter.ToUInt32(ihmpgm_bytetemp, 0))
                    {
						// Example: the characters 'A', 'B' and two blanks are compared as 0x4241.
						Program.Config.eeprom.ihmuserlevel = (byte)ihmpgm_inttemp;
						Program.Config.eeprom.writetofile();
						
						Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
						
						Plant.Ihm.ihmpgm_handler = Plant.Ihm.ihmpgm_returnhandler;
						Plant.Ihm.ihmpgm_level = Plant.Ihm.ihmpgm_returnlevel;
                    }
                    else
                    {
                        // Back to step 0, which reloads the stored level, so the choice starts
                        // again from the level in force.
                        Plant.Ihm.ihmpgm_level = 0;
                    }
                    break;

                default:
                    // Any other step restarts at 0.
                    Plant.Ihm.ihmpgm_level = 0;
                    break;
            }
        }

		/// <summary>
		/// Steps: 0 starts at level 1, 1 chooses a level from 1 to 3, 2 to 5 edit the four
		/// characters of that level's stored word, and 6 packs and saves them and returns to step
		/// 1. The characters are shown in clear at columns 4 to 7.
		/// </summary>
		public static void ihmpgm_setuserlevelpasswords()
        {
            if (Plant.Ihm.ihm_keybBPRec())
            {
                Plant.Ihm.ihmpgm_waitforBPreleased = true;
            }

            switch (Plant.Ihm.ihmpgm_level)
            {
                // The choice starts at 1, and the lower bound in step 1 keeps level 0 out of
                // reach.
                case 0:
					// on change le password du level user
                    ihmpgm_inttemp = 1;
					if(ihmpgm_inttemp >= 3)
						ihmpgm_inttemp = 3;
                    Plant.Ihm.ihmpgm_level = 1;
                    break;

                case 1:
					Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Password");
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "  : ****");
					// The level digit overwrites column 0 of "  : ****", and the characters go
					// from column 4 onward.
					Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, ihmpgm_inttemp.ToString("0"));
                    Plant.Ihm.ihm_affactualize(9, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());

                    if (Plant.Ihm.ihm_keybEscape())
                    {
                        Plant.Ihm.ihmpgm_handler = Plant.Ihm.ihmpgm_returnhandler;
                        Plant.Ihm.ihmpgm_level = Plant.Ihm.ihmpgm_returnlevel;
                        Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
                        break;
                    }

                    if (Plant.Ihm.ihm_keybBPMinus() || Plant.Ihm.ihm_keybBPLongMinus())
                    {
                        if (ihmpgm_inttemp > 1)
						{
							ihmpgm_inttemp--;
                        }
                        break;
                    }

                    if (Plant.Ihm.ihm_keybBPSelect_Plus() || Plant.Ihm.ihm_keybBPLongPlus())
                    {
                        if (ihmpgm_inttemp < 3)
                        {
                            ihmpgm_inttemp++;
                        }
                        break;
                    }

                    if (Plant.Ihm.ihm_keybBPRec())
                    {
						Plant.Ihm.ihmpgm_level = 2;
						// The stored password is split into 4 bytes, lowest byte first, the same
						// order that is used to pack it back and that ihmpgm_setuserlevel uses to
						// check it.
						ihmpgm_bytetemp[0] = (byte)(Program.Config.eeprom.uce.password[ihmpgm_inttemp]&0xff);
						ihmpgm_bytetemp[1] = (byte)((Program.Config.eeprom.uce.password[ihmpgm_inttemp]>>8)&0xff);
						ihmpgm_bytetemp[2] = (byte)((Program.Config.eeprom.uce.password[ihmpgm_inttemp]>>16)&0xff);
						ihmpgm_bytetemp[3] = (byte)((Program.Config.eeprom.uce.password[ihmpgm_inttemp]>>24)&0xff);
					}
                    break;

                case 2:
                case 3:
                case 4:
                case 5:      // saisit character
					Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Passwd  ");
                    Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "  : ****");
					Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, ihmpgm_inttemp.ToString("0"));
                    // All four characters are shown, and 0 bytes appear as blanks.
                    for (int i = 0; i < 4; i++)
					{
						if(ihmpgm_bytetemp[i] == 0)
							ihmpgm_bytetemp[i] = (byte)' ';
					}
					Plant.Ihm.ihm_strtolcdafflinebytes(1, 4, ihmpgm_bytetemp, 0, 4);
					Plant.Ihm.ihm_affactualize((byte)(11 + Plant.Ihm.ihmpgm_level), Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());

                    // Escape from step 2 goes back to the level choice. The characters are
                    // reloaded from the stored word on the next Rec there, so unsaved edits are
                    // dropped.
                    if (Plant.Ihm.ihm_keybEscape())
                    {
                        Plant.Ihm.ihmpgm_level--;
                        break;
                    }

                    // Only the character at ihmpgm_level - 2 is edited. The other three keep what
                    // was loaded or typed.
                    Plant.Ihm.ihmpgm_keybgetbyte(ref ihmpgm_bytetemp[Plant.Ihm.ihmpgm_level-2], (byte)(' '), (byte)'}');

                    // All blanks go back to 0 after each pass, so a blank typed at any position is
                    // stored as 0, the same rule as in ihmpgm_setuserlevel.
                    for (int i = 0; i < 4; i++)
					{
						if (ihmpgm_bytetemp[i] == (byte)(' '))
						{
							ihmpgm_bytetemp[i] = 0;
						}
					}

                    if (Plant.Ihm.ihm_keybBPRec())
                    {
                        Plant.Ihm.ihmpgm_level++;
                        break;
                    }
                    break;

                case 6:
					// Stored with the first character in the lowest byte. For example, bytes
					// 'A',0,0,0 store as 0x41. After saving, the editor goes back to level
					// selection instead of leaving.
					Program.Config.eeprom.uce.password[ihmpgm_inttemp]=(uint)((ihmpgm_bytetemp[0])+(ihmpgm_bytetemp[1]<<8)+(ihmpgm_bytetemp[2]<<16)+(ihmpgm_bytetemp[3]<<24));
					// Written to the file at once, so the new password is kept across a restart.
					Program.Config.eeprom.writetofile();

					Plant.Ihm.ihm_affactualize(0, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());

					// Two blinks confirm the save.
					Plant.Ihm.ihm_affactualize(16, false, false);
                    Thread.Sleep(30);
                    Plant.Ihm.ihm_affactualize(16, true, true);
                    Thread.Sleep(50);
                    Plant.Ihm.ihm_affactualize(16, false, false);
                    Thread.Sleep(50);
                    Plant.Ihm.ihm_affactualize(16, true, true);
                    Thread.Sleep(50);
                    Plant.Ihm.ihm_affactualize(16, false, false);
                    Plant.Ihm.ihmpgm_level = 1;
                    break;

                default:
                    Plant.Ihm.ihmpgm_level = 0;
                    break;
            }
        }

		/// <summary>
		/// Steps: 0 loads the default values and puts all channels in group 0, 1 picks a slot (0
		/// for all channels), and 2 changes the slot's value and resends the frame. Escape at step
		/// 1 restores the configured groups and leaves; at step 2 it goes back to step 1.
		/// </summary>
		public static void ihmpgm_dmxtest()
		{
		    if (Plant.Ihm.ihm_keybBPRec())
		    {
                 Plant.Ihm.ihmpgm_waitforBPreleased = true;
            }   
	
		  	switch (Plant.Ihm.ihmpgm_level)
			{
			    case 0:
					// Starts on slot 0, the all-channels value.
					ihmpgm_dmxtest_channelix = 0;
					// The values start from each channel's configured default, one slot above the
					// channel's index in the configuration.
					for (int i=1;i<=Dmx.DMX_CHANNELSNB;i++)
					{
						ihmpgm_dmxtestchannelsvalues[i] = Program.Config.data.CPdmxchannel.grval[i-1].valdefault;
					}
					Plant.Ihm.ihmpgm_level=1;
					// Group 0 is sent for all 216 channels while testing. Escape restores the
					// configured groups.
					for (int i=0;i<Dmx.DMX_CHANNELSNB;i++)
					{
						ihmpgm_arraybyte[i]=0;
					}
					Plant.Dmx.dmxsend_confgroups(0,ihmpgm_arraybyte,Dmx.DMX_CHANNELSNB);
	                ihmpgm_dmxtest_renew = true;
			      		break;
			      		
			    case 1: // renew des values ?
				  	// Both lines are redrawn on each pass from the current slot and its value.
				  	if (ihmpgm_dmxtest_channelix <= Dmx.DMX_CHANNELSNB)
			   		{				   
						if (ihmpgm_dmxtest_channelix == 0)
			       		{
							// Slot 0 is labelled Cxxx. Its value is the one sent to every channel
							// at step 2.
							Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Cxxx=" + ihmpgm_dmxtestchannelsvalues[0].ToString("000"));
				    		Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
						}
						else
						{
				    				
							// Example: slot 12 holding 200 shows "C012=200".
							Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "C" + ihmpgm_dmxtest_channelix.ToString("000") + "=" +
		                                                  ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix].ToString("000"));
				    		Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        ");
				
						}
					}
		    		// The configured group of channel i+1 goes to frame entry i, the same shift by
		    		// one used for the values.
		    		if (Plant.Ihm.ihm_keybEscape())
		    		{
						for (int i=0;i<Dmx.DMX_CHANNELSNB;i++)
						{
							ihmpgm_arraybyte[i]=Program.Config.data.CPdmxchannel.grval[i].gr;
						}
						Plant.Dmx.dmxsend_confgroups(0,ihmpgm_arraybyte,Dmx.DMX_CHANNELSNB);

						
						// The test values are not saved anywhere, so the next entry reloads the
						// defaults at step 0.
						Plant.Ihm.ihmpgm_handler = Plant.Ihm.ihmpgm_returnhandler;
		       			Plant.Ihm.ihmpgm_level = Plant.Ihm.ihmpgm_returnlevel;
						break;
					}
		    		// A long press speeds up with how long it is held: up to 10 counts the step is
		    		// 1, from 11 to 20 it is 2, and above 20 it is 5. The 200 ms pause sets the
		    		// repeat rate.
		    		if (Plant.Ihm.ihm_keybBPLongPlus())
		    		{
						if (Plant.Ihm.ihmpgm_incrementBPlong <= 10)
						{
							ihmpgm_dmxtest_channelix += 1;
						}
						
						if ((Plant.Ihm.ihmpgm_incrementBPlong > 10) && (Plant.Ihm.ihmpgm_incrementBPlong <= 20))
						{
							ihmpgm_dmxtest_channelix += 2;
						}
						
						if (Plant.Ihm.ihmpgm_incrementBPlong > 20)
						{
							ihmpgm_dmxtest_channelix += 5;
						}
						
						// Passing the top channel wraps to slot 0. With a step of 5, any sum above
						// DMX_CHANNELSNB goes to 0, not to the remainder.
						if (ihmpgm_dmxtest_channelix > Dmx.DMX_CHANNELSNB)
		       			{
			        		ihmpgm_dmxtest_channelix = 0;
					    }
					    Thread.Sleep(200); // anti-rebond
					    ihmpgm_dmxtest_renew = true;
			      	}

		    		// A short Plus always steps by one, with the same wrap to 0.
		    		if (Plant.Ihm.ihm_keybBPSelect_Plus())
		    		{
						ihmpgm_dmxtest_channelix += 1;
						
						
						if (ihmpgm_dmxtest_channelix > Dmx.DMX_CHANNELSNB)
		       			{
			        		ihmpgm_dmxtest_channelix = 0;
					    }
					    ihmpgm_dmxtest_renew = true;
			      	}
		    		if (Plant.Ihm.ihm_keybBPLongMinus())
		    		{
						if (Plant.Ihm.ihmpgm_incrementBPlong <= 10)
						{
							ihmpgm_dmxtest_channelix -= 1;
						}
						
						if ((Plant.Ihm.ihmpgm_incrementBPlong > 10) && (Plant.Ihm.ihmpgm_incrementBPlong <= 20))
						{
							ihmpgm_dmxtest_channelix -= 2;
						}
						
						if (Plant.Ihm.ihmpgm_incrementBPlong > 20)
						{
							ihmpgm_dmxtest_channelix -= 5;
						}
						
						// Going down past channel 0 wraps to the top channel, 216.
						if ((ihmpgm_dmxtest_channelix < 0)||(ihmpgm_dmxtest_channelix >= Dmx.DMX_CHANNELSNB))
		       			{
			        		ihmpgm_dmxtest_channelix = Dmx.DMX_CHANNELSNB;
					    }

					    Thread.Sleep(200); // anti-rebond
					    ihmpgm_dmxtest_renew = true;
			      	}
		    		// A short Minus from slot 0 wraps to the top channel.
		    		if (Plant.Ihm.ihm_keybBPMinus())
		    		{
						if (ihmpgm_dmxtest_channelix > 0)
						{
				    		ihmpgm_dmxtest_channelix -= 1;
						}
						else
						{
				    		ihmpgm_dmxtest_channelix = Dmx.DMX_CHANNELSNB;
						}
						ihmpgm_dmxtest_renew = true;
				  	}
		    		// Rec moves on to editing the current slot's value. break skips this step's
		    		// display refresh for the pass.
		    		if (Plant.Ihm.ihm_keybBPRec())
		    		{
		       			Plant.Ihm.ihmpgm_level++;
		       			Plant.Ihm.ihmpgm_BPrecledtoggle(8);	
		       			break;
		    		}
		    		Plant.Ihm.ihm_affactualize(4, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
		    		break;
		    		
		    	case 2: // change channel value
		    		// Escape keeps the edited values and the frame already sent. Only the step
		    		// goes back.
		    		if (Plant.Ihm.ihm_keybEscape())
		    		{
				    	Plant.Ihm.ihmpgm_level = 1; 
					   	break;
				   	}
			  
			   		if (ihmpgm_dmxtest_channelix <= Dmx.DMX_CHANNELSNB)
			   		{
						if (ihmpgm_dmxtest_channelix == 0)
						{
				    		Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "Cxxx=" + ihmpgm_dmxtestchannelsvalues[0].ToString("000"));
                            Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        " );
						}
						else
						{
				    	
							Plant.Ihm.ihm_strtolcdafflinebytes(0, 0, "C" + ihmpgm_dmxtest_channelix.ToString("000") + "=" +
		                                                  ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix].ToString("000"));
                    		Plant.Ihm.ihm_strtolcdafflinebytes(1, 0, "        " );
					  
						}
					}
		    		// Long presses use the same speed steps as the channel choice at step 1.
		    		if (Plant.Ihm.ihm_keybBPLongPlus())
		    		{
						if (Plant.Ihm.ihmpgm_incrementBPlong <= 10)
						{
							ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] += 1;
						}
						
						if ((Plant.Ihm.ihmpgm_incrementBPlong > 10) && (Plant.Ihm.ihmpgm_incrementBPlong <= 20))
						{
							ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] += 2;
						}
						
						if (Plant.Ihm.ihmpgm_incrementBPlong > 20)
						{
							ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] += 5;
						}
						
						// Values stay within 0 to 255. Going up past 255 wraps to 0, and going
						// down past 0 wraps to 255.
						if (ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] > 255)
		       			{
			        		// Example: 253 plus a step of 5 gives 258, which becomes 0, not 2.
			        		ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] = 0;
					    }
					    Thread.Sleep(200); // anti-rebond
					    ihmpgm_dmxtest_renew = true;
					}

		    		if (Plant.Ihm.ihm_keybBPSelect_Plus())
		    		{
						ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] += 1;
						if (ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] > 255)
		       			{
			        		ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] = 0;
					    }
					    ihmpgm_dmxtest_renew = true;
					}

		    		if (Plant.Ihm.ihm_keybBPLongMinus())
		    		{
						if (Plant.Ihm.ihmpgm_incrementBPlong <= 10)
						{
							ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] -= 1;
						}
						
						if ((Plant.Ihm.ihmpgm_incrementBPlong > 10) && (Plant.Ihm.ihmpgm_incrementBPlong <= 20))
						{
							ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] -= 2;
						}
						
						if (Plant.Ihm.ihmpgm_incrementBPlong > 20)
						{
							ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] -= 5;
						}
						
						if ((ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] < 0)
						   ||(ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] > 255))
		       			{
			        		// Example: 3 minus a step of 5 gives -2, which becomes 255.
			        		ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] = 255;
					    }
					    Thread.Sleep(200); // anti-rebond
					    ihmpgm_dmxtest_renew = true;
					}
		    		// A short Minus at 0 wraps to 255.
		    		if (Plant.Ihm.ihm_keybBPMinus())
		    		{
						if (ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] > 0)
						{
							ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] -= 1;
						}
						else
						{
							ihmpgm_dmxtestchannelsvalues[ihmpgm_dmxtest_channelix] = 255;
						}
						ihmpgm_dmxtest_renew = true;
					}
					
					// re-envoi du test DMX...
					if (ihmpgm_dmxtest_renew)
					{
						// When slot 0 is being edited, its value is sent to all 216 channels and
						// copied into every channel slot, so later single-channel edits start from
						// it.
						if (ihmpgm_dmxtest_channelix == 0)
						{
							// Example: slot 0 set to 100 puts 100 in every frame byte and in slots
							// 1 to DMX_CHANNELSNB.
							for (int i=0;i<Dmx.DMX_CHANNELSNB;i++)
							{
								ihmpgm_arraybyte[i]=(byte)ihmpgm_dmxtestchannelsvalues[0];
				ihmpgm_dmxtestchannelsvalues[i+1] = ihmpgm_dmxtestchannelsvalues[0];
							}
						}
						else
						{
							// Frame byte i takes slot i+1, so channel 1 is the first byte of the
							// frame.
							for (int i=0;i<Dmx.DMX_CHANNELSNB;i++)
							{
								ihmpgm_arraybyte[i]=(byte)ihmpgm_dmxtestchannelsvalues[i+1];
							}
						}
						
						// The whole frame is sent as default values, followed by a 150 ms pause.
						// The renew flag keeps resending to real changes only.
						Plant.Dmx.dmxsend_defaultvalues(0,ihmpgm_arraybyte,Dmx.DMX_CHANNELSNB);
						Thread.Sleep(150);
						ihmpgm_dmxtest_renew = false;
					}
		    		Plant.Ihm.ihm_affactualize(8, Plant.Ihm.ihm_lcdled1(), Plant.Ihm.ihm_lcdled2());
			    	break;

		    	default:
		       		// Any unexpected step restarts at 0, which reloads the defaults and sets group
		       		// 0 again.
		       		Plant.Ihm.ihmpgm_level = 0; 
		       		break;
			}
		
		}
	}

}
