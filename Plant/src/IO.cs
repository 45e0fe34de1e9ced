namespace Plant
{
    /// <summary>
    /// The pins are configured by the constructor, yet the public methods are static and only touch
    /// the pins; create an IO instance before calling them, or the pins keep whatever direction
    /// they had.
    /// </summary>
    public  class IO
    {
        #region Nom des PXA_GPIO Connects au µC


        /// <summary>
        /// Pin numbers as passed to GpioLib's pin functions; no pin is mapped to a GPIO number
        /// before use.
        /// </summary>
        const int RESET_UC_PIN_NUMBER = 174;
        const int ACK1_PXA_PIN_NUMBER = 176;
        const int ACK2_PXA_PIN_NUMBER = 156;
        const int ACK3_PXA_PIN_NUMBER = 158;
        const int ACK4_PXA_PIN_NUMBER = 160;
        const int ACK5_PXA_PIN_NUMBER = 118;
        const int ACK6_PXA_PIN_NUMBER = 120;
        const int KNX_DR_PXA_PIN_NUMBER = 122;
        const int KNX_SAVE_PXA_PIN_NUMBER = 124;
        const int ACK7_PXA_PIN_NUMBER = 33;
        const int ACK8_PXA_PIN_NUMBER = 35;
        #endregion

        #region Variables locales

        /// <summary>
        /// Static, so the pin setup runs once per process no matter how many IO instances are
        /// created; the flag is not guarded against two constructors running at the same time.
        /// </summary>
        static bool m_IsInitialized = false; // Init du module IO uniquement 1 fois

        #endregion

        #region Inclusion des fonctions en provenance d'autres DLL

        /// <summary>
        /// The return values of these GPIO calls are ignored everywhere in this class, so a failed
        /// pin operation goes unnoticed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("GpioLib.dll")]
        static extern bool SetPinAltFn(int myPinNum, int myAltFn, bool myDir);
        [System.Runtime.InteropServices.DllImport("GpioLib.dll")]
        static extern bool SetPinLevel(int myPinNum, int myVal);
        [System.Runtime.InteropServices.DllImport("GpioLib.dll")]
        static extern bool GetPinLevel(int myPinNum);

        //-----------------------------------------------------------------------------
        // Permet de traduire le numero du Pin (via OEMGetPinFormatGpio) en une reference de GPIO dont
        // laquelle il est mapp.  Les 2 derniers parametres correspondent  un tableau de references de
        // GPIO  retourner.
        // PRAs pin: numro du pin telle qu'indiqu par le constructeur
        //  extensionConnector:
        //		0, ce pin n'appartient pas au connecteur d'extension
        //		1, ce pin appartient au connecteur d'extension.
        //	outputs  @arg gpioinstances: Contient les rfrences GPIO (ex:GPIO 107).
        //	returns:
        //		true si succs, dans ce cas la premire rfrence GPIO est retourne
        //		dans gpioinstances (ex: gpioinstances[0] = 107)
        //-----------------------------------------------------------------------------
        [System.Runtime.InteropServices.DllImport("GpioLib.dll")]
        static extern unsafe bool GetGPIOFromPin(int pin, bool extensionConnector, short* gpioinstances);

        //-----------------------------------------------------------------------------
        // 
        //        Permet de connatre le numro d'IRQ associ avec un GPIO [OEMInterruptEx v1.1]	       
        //        PRA  0 <= dwGpio <= 176
        // 
        //	Returns: 
        //        IRQ associ avec la source d'interruption pour le GPIO
        //----------------------------------------------------------------------------- 
        [System.Runtime.InteropServices.DllImport("IntLib.dll")] 
        static extern int GetGPIOIrq(int dwGpio); 
          
        //----------------------------------------------------------------------------- 
        //
        //        Configure les fronts montants et/ou descendants qui gnrent un signal d'interruption 
        //        PRA  dwGpio = 0 <= dwGpio <= 176 
        //             dwEdge = GPIO_EDGE_RISE 
        //                           |GPIO_EDGE_FALL 
        //       
        //	Returns: 
        //        TRUE = succ, GPIO valide
        //        FALSE = chec (GPIO invalide) 
        //
        //-----------------------------------------------------------------------------
        [System.Runtime.InteropServices.DllImport("IntLib.dll")] 
        static extern bool SetGPIOIrqEdge(int dwGpio, int dwEdge); 
          
        //----------------------------------------------------------------------------- 
        //
        //        Prends une IRQ et la convertit en un SysIntr.  La signification de la valeur SysIntr tant 
        //        propritaire, nous nous basons sur l'IRQ donne par le CPU, laquelle par dfinition est linaire. 
        //        En gardant l'IRQ fix, cette fonction peut tre appele par le driver via plusieurs 
        //        dispositifs PnP sur une plate-forme Windows. 
        // 
        //	  PRA   dwIrq = de 0 jusqu'a OAL_INTR_IRQ_MAX (c.f. Oalintr.h)
        // 
        //	Returns: 
        //		Valeur SysIntr associ avec l'IRQ ou SYSINTR_UNDEFINED on chec
        //
        //-----------------------------------------------------------------------------
        [System.Runtime.InteropServices.DllImport("IntLib.dll")] 
        static extern int RequestSysInterrupt(int dwIrq); 
         
        //----------------------------------------------------------------------------- 
        //
        //        Effacement d'une source d'interruption
        //        PRA  dwSysIntr = SysIntr (c.f. OAL_INTR_QUERY_SYSINTR) 
        // 
        //	Returns: 
        //		TRUE = Succs 
        //        FALSE = chec
        // 
        //----------------------------------------------------------------------------- 
        [System.Runtime.InteropServices.DllImport("IntLib.dll")] 
        static extern bool ReleaseSysIntr(int dwSysIntr); 

        #endregion

        #region Fonctions lies au Pin et au GPIO du PXA270, lies au SODIMM

        static int IOGetGPIOFromSodimmPin(int mySodimmPin)
        {
            return 0;
        }
        #endregion

        #region Constructeur
        //
        // Constructeur par dfaut de la "classe" IO
        //
        public IO()
        {
            if (!m_IsInitialized)
            {
                // An alternate function of -1 with true makes the pin an output and with false an
                // input: reset, ACK1, ACK2, ACK3 and ACK8 are driven by this side, while ACK4 to
                // ACK7 are read from the microcontroller.
                SetPinAltFn(RESET_UC_PIN_NUMBER, -1, true);  // Reset du µC
                SetPinAltFn(ACK1_PXA_PIN_NUMBER, -1, true);
                SetPinAltFn(ACK2_PXA_PIN_NUMBER, -1, true);
                SetPinAltFn(ACK3_PXA_PIN_NUMBER, -1, true);
                SetPinAltFn(ACK4_PXA_PIN_NUMBER, -1, false); // actif à bas niveau
                SetPinAltFn(ACK5_PXA_PIN_NUMBER, -1, false); // actif à bas niveau
                SetPinAltFn(ACK6_PXA_PIN_NUMBER, -1, false);
                SetPinAltFn(ACK7_PXA_PIN_NUMBER, -1, false);
                SetPinAltFn(ACK8_PXA_PIN_NUMBER, -1, true);  
                
                // Drives every output to 0 after its direction is set, so the reset line starts
                // released and ACK1, ACK2, ACK3 and ACK8 start low.
                SetPinLevel(RESET_UC_PIN_NUMBER, 0);
                SetPinLevel(ACK1_PXA_PIN_NUMBER, 0);
                SetPinLevel(ACK2_PXA_PIN_NUMBER, 0);
                SetPinLevel(ACK3_PXA_PIN_NUMBER, 0);
                SetPinLevel(ACK8_PXA_PIN_NUMBER, 0);

                m_IsInitialized = true;
            }

        }
        #endregion

        #region Methode

        /// <summary>
        /// Drives the reset line high, which holds the microcontroller in reset until ReleaseUC is
        /// called.
        /// </summary>
        public static void ResetUC()
        {
            SetPinLevel(RESET_UC_PIN_NUMBER, 1);
        }

        /// <summary>
        /// Drives the reset line back to 0, the same level the constructor sets, which lets the
        /// microcontroller run.
        /// </summary>
        public static void ReleaseUC()
        {
            SetPinLevel(RESET_UC_PIN_NUMBER, 0);
        }

        /// <summary>
        /// Sets ACK3 high for true and low for false; the line is driven and never read back.
        /// </summary>
        public static void SetI2CPXAMaster(bool myLevel)
        {
            if (myLevel == true)
            {
                SetPinLevel(ACK3_PXA_PIN_NUMBER, 1);
            }
            else
            {
                SetPinLevel(ACK3_PXA_PIN_NUMBER, 0);
 
            }
             
        }

        /// <summary>
        /// Sets ACK8 high for true and low for false; ACK8 starts low after construction.
        /// </summary>
        public static void SetPXAI2CCtrl(bool myLevel)
        {
            if (myLevel == true)
            {
                SetPinLevel(ACK8_PXA_PIN_NUMBER, 1);
            }
            else
            {
                SetPinLevel(ACK8_PXA_PIN_NUMBER, 0);
            }
        }

        /// <summary>
        /// Reports true when the ACK4 line reads low: the line is active-low, so the raw level is
        /// inverted before being returned.
        /// </summary>
        public static bool GetMccI2CAskToBeRead()
        {
            return (!GetPinLevel(ACK4_PXA_PIN_NUMBER));
        }

        /// <summary>
        /// Reports true when the ACK5 line reads low; like ACK4 it is active-low and the raw level
        /// is inverted.
        /// </summary>
        public static bool GetMccI2CCtrl()
        {
            return (!GetPinLevel(ACK5_PXA_PIN_NUMBER));
        }

        /// <summary>
        /// Prepares the wait for a fresh RTC reading: the next read of the RTC thread sets isrenewed again.
        /// </summary>
        public static void RTC_init()
        {
            lock (RTC.RTC_initlocker)
            {
                RTC.isrenewed = false;
            }
        }

        #endregion



    }
}
