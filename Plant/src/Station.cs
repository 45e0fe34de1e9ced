/*
 * Holds program-wide static state: eight private objects built when the type is first used, plus
 * public date, latitude, longitude, UTC and sun-time fields whose types match astro.astrocalc's
 * parameters.
 */
using System;

namespace Plant
{
    public class Station
    {
        
        #region variable
        private static IO io = new IO();
        private static I2C i2c = new I2C();
        private static RTC rtc = new RTC();
        private static Ihm ihm = new Ihm();
        private static Dali dali = new Dali();
        private static Dmx dmx=new Dmx();
        private static Ethernet eth=new Ethernet();
        private static UC uc =new UC();

        public static DateTime datesys=new DateTime(2015,01,01);

        public static ASTROSUNTIME suntime;
        public static Int16 latitude=0;
        public static Int16 longitude=0;
        public static Int16 UTC=1;
#endregion

    }


    /// <summary>
    /// Sunrise (rise) and sunset (down) hour and minute as astro.astrocalc writes them; minutes
    /// stay within 0..59.
    /// </summary>
    public struct ASTROSUNTIME //Zeit des Sonnenaufgangs bzw. untergangs
    {
        public byte risehour;
        public byte risemin;
        public byte downhour;
        public byte downmin;
    }
}
