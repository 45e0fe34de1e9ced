using Plant;
using SelroVik;

namespace Tests
{
    /// <summary>
    /// Brings the board layer up on the board stand-in as Program.Main does it, once per test process.
    /// </summary>
    public static class Board
    {
        static bool up;

        public static void Up()
        {
            if (up) return;
            up = true;
            new Station();
            new Timeout();
            I2C.I2Cinit();
            IO.SetI2CPXAMaster(true);
            new Monitor();
            Program.MODULO_DALI1 = true;
            Program.MODULO_DALI2 = true;
            Program.MODULO_DMX = true;
        }
    }
}
