using Plant;
using SelroVik;

namespace Tests
{
    /// <summary>
    /// Brings the board layer up on the board stand-in as Program.Main does it, once per test process; each
    /// call gives the program its flash disk and all its modules again, no DALI sensor, and frees both DALI
    /// lines of an answer another test left unread.
    /// </summary>
    public static class Board
    {
        static bool up;

        public static void Up()
        {
            System.IO.Directory.CreateDirectory("/FlashDisk/www");
            Program.MODULO_DALI1 = true;
            Program.MODULO_DALI2 = true;
            Program.MODULO_DMX = true;
            System.Environment.SetEnvironmentVariable("BOARD_DALI_SENSOR", null);
            Dali.daliout1_reinitflagpxa();
            Dali.daliout2_reinitflagpxa();
            if (up) return;
            up = true;
            new Station();
            new Timeout();
            I2C.I2Cinit();
            IO.SetI2CPXAMaster(true);
            new Monitor();
        }
    }
}
