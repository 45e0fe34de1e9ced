/*
 * Computes sunrise and sunset as hour and minute from latitude, longitude, UTC offset and a date,
 * using only 16- and 32-bit integer arithmetic. Angles live on a circle of 21600 units, in which
 * 900 units are one hour of time and 15 units one minute, as the final conversion loops show.
 * astrocalc turns the date into a day count with date_daysfromdataactualize and builds angles from
 * it through the table lookups in calc_sinus and calc_tang. Every fixed-point product is rescaled
 * with astro_slr8, astro_slr16 or astro_slr24, which shift right by one, two or three bytes with
 * rounding, and the result goes into the caller's ASTROSUNTIME.
 */
using System;
using System.Text;

namespace Plant
{
    public class astro
    {
        /// <summary>
        /// Quarter-wave table read by calc_sinus, one entry per 64 angle units, rising from 0 to
        /// 65534; its 85 entries cover indices 0 to 84, and interpolation reads at most index 84.
        /// </summary>
        public static readonly UInt16[] sinus_1mh_64 = new ushort[]
{
        0,
       1220,
       2439,
       3658,
       4875,
       6091,
       7305,
       8516,
       9724,
      10929,
      12130,
      13327,
      14519,
      15706,
      16888,
      18064,
      19233,
      20396,
      21552,
      22701,
      23841,
      24973,
      26097,
      27212,
      28317,
      29412,
      30497,
      31572,
      32635,
      33688,
      34728,
      35757,
      36773,
      37777,
      38767,
      39744,
      40707,
      41656,
      42591,
      43511,
      44415,
      45305,
      46178,
      47036,
      47877,
      48702,
      49510,
      50301,
      51074,
      51830,
      52567,
      53287,
      53988,
      54670,
      55333,
      55977,
      56602,
      57207,
      57793,
      58358,
      58903,
      59427,
      59931,
      60415,
      60877,
      61318,
      61738,
      62137,
      62514,
      62869,
      63203,
      63514,
      63804,
      64071,
      64317,
      64540,
      64741,
      64919,
      65074,
      65208,
      65318,
      65406,
      65471,
      65514,
      65534,
};

        /// <summary>
        /// 64 entries falling from 400 to 50, read by astrocalc with an index of 0..63 derived from
        /// the summed squares of two sines.
        /// </summary>
        public static readonly UInt16[] cosh0divsqrt_64 = new ushort[]
        {
            400,
     282,
     230,
     200,
     178,
     163,
     151,
     141,
     133,
     126,
     120,
     115,
     110,
     106,
     103,
     100,
      97,
      94,
      91,
      89,
      87,
      85,
      83,
      81,
      80,
      78,
      76,
      75,
      74,
      73,
      71,
      70,
      69,
      68,
      67,
      66,
      65,
      64,
      64,
      63,
      62,
      61,
      60,
      60,
      59,
      58,
      58,
      57,
      57,
      56,
      56,
      55,
      54,
      54,
      53,
      53,
      52,
      52,
      52,
      51,
      51,
      50,
      50,
      50,
        };

        /// <summary>
        /// 133 entries, one per 32 input units, rising from 0 to 46005; calc_tang accepts inputs up
        /// to 4208, so it reads at most index 132.
        /// </summary>
        public static readonly UInt16[] tang_1mh_32 = new ushort[]
{
            0,
     152,
     305,
     457,
     610,
     763,
     916,
    1069,
    1222,
    1375,
    1529,
    1683,
    1837,
    1992,
    2147,
    2302,
    2458,
    2614,
    2771,
    2928,
    3085,
    3244,
    3402,
    3562,
    3722,
    3883,
    4044,
    4206,
    4369,
    4533,
    4698,
    4863,
    5029,
    5197,
    5365,
    5535,
    5705,
    5877,
    6049,
    6223,
    6398,
    6575,
    6752,
    6932,
    7112,
    7294,
    7478,
    7663,
    7849,
    8038,
    8228,
    8420,
    8613,
    8809,
    9007,
    9206,
    9408,
    9612,
    9818,
   10027,
   10237,
   10451,
   10667,
   10885,
   11106,
   11330,
   11557,
   11787,
   12020,
   12256,
   12496,
   12739,
   12985,
   13235,
   13489,
   13747,
   14009,
   14275,
   14546,
   14821,
   15101,
   15385,
   15675,
   15969,
   16270,
   16575,
   16887,
   17204,
   17528,
   17859,
   18196,
   18540,
   18891,
   19251,
   19618,
   19993,
   20377,
   20770,
   21172,
   21585,
   22007,
   22440,
   22884,
   23340,
   23809,
   24290,
   24784,
   25293,
   25817,
   26356,
   26911,
   27484,
   28075,
   28685,
   29315,
   29967,
   30641,
   31339,
   32063,
   32813,
   33592,
   34401,
   35242,
   36118,
   37030,
   37982,
   38975,
   40014,
   41101,
   42240,
   43435,
   44690,
   46005
};
        /// <summary>
        /// Days before each month in a non-leap year, indexed by month number 1..12; entry 0 is a
        /// placeholder so DateTime.Month can index it directly.
        /// </summary>
        public static readonly UInt16[] ldate_daycaltonb_addarray = new ushort[] { 0, 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };
        /// <summary>
        /// Length of each month, January first, with February fixed at 28.
        /// </summary>
        public static readonly Byte[] ldate_daycaltonb_addarray1 = new byte[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };


        /// <summary>
        /// Counts days so that the first day of year 2000 is day 1. Example, year 2015, month 3,
        /// day 1: 15*365 = 5475, plus 59, plus (15&gt;&gt;2)+1 = 4, no leap step since 2015&amp;3
        /// is 3, plus 1 gives 5539. The largest result, at the end of 2099, is 36525, which fits in
        /// UInt16.
        /// </summary>
        public static UInt16 date_daysfromdataactualize(DateTime date)
        {
            UInt16 retval;
            // Years outside 2000..2099 return 0; within that range every year divisible by four is
            // a leap year, so the simple rule below holds.
            if ((date.Year < 2000) || (date.Year >= 2100)) return 0;
            retval = (UInt16)((date.Year - 2000) * 365);
            retval = (UInt16)(retval + ldate_daycaltonb_addarray[date.Month]);
            // Adds one leap day for each year divisible by four from 2000 up to and including this
            // year.
            retval = (UInt16)(retval + ((date.Year - 2000) >> 2) + 1);
            // In a leap year the leap day has not yet passed in January or February, so the count
            // added above is taken back by one.
            if (((date.Year & 3) == 0) && (date.Month <= 2)) retval--;
            retval = (UInt16)(retval + date.Day);
            
            return retval;
        
        }

        /// <summary>
        /// Divides by 256 with rounding by moving bytes down one place; this relies on BitConverter
        /// giving byte 0 as the lowest byte. Rounding happens only when the dropped byte is above
        /// 128, and it is skipped at the 24-bit maximum 16777215. Example: 0x0381 has low byte 129,
        /// so 3 becomes 4.
        /// </summary>
        public static void astro_slr8(ref UInt32 data)
        {
            bool roundup;
            byte[] databuf = new byte[4];

            roundup = false;
            Buffer.BlockCopy(BitConverter.GetBytes(data), 0, databuf,0, 4);
            if (databuf[0] > 128) roundup = true;
            databuf[0] = databuf[1];
            databuf[1] = databuf[2];
            databuf[2] = databuf[3];
            databuf[3] = 0;
            data = BitConverter.ToUInt32(databuf, 0);
            if (roundup == true) if (data < 16777215) data++;
        }

        /// <summary>
        /// Divides by 65536 the same way; only byte 1, the top dropped byte, decides rounding.
        /// Example: 0x00018100 gives 1, then 2 because byte 1 is 129. 65535 is never incremented.
        /// </summary>
        public static void astro_slr16(ref UInt32 data)
        {
            bool roundup;
            byte[] databuf = new byte[4];

            roundup = false;
            Buffer.BlockCopy(BitConverter.GetBytes(data), 0, databuf, 0, 4);
            if (databuf[1] > 128) roundup = true;
            databuf[0] = databuf[2];
            databuf[1] = databuf[3];
            databuf[2] = 0;
            databuf[3] = 0;
            data = BitConverter.ToUInt32(databuf, 0);
            if (roundup == true) if (data < 65535) data++;
        }

        /// <summary>
        /// Keeps only the top byte and rounds up when byte 2 is above 128 and the result is below
        /// 255.
        /// </summary>
        public static void astro_slr24(ref UInt32 data)
        {
            bool roundup;
            byte[] databuf = new byte[4];

            roundup = false;
            Buffer.BlockCopy(BitConverter.GetBytes(data), 0, databuf, 0, 4);
            if (databuf[2] > 128) roundup = true;
            databuf[0] = databuf[3];
            databuf[1] = 0;
            databuf[2] = 0;
            databuf[3] = 0;
            data = BitConverter.ToUInt32(databuf, 0);
            if (roundup == true) if (data < 255) data++;
        }




        /// <summary>
        /// Gives the sine of input as a magnitude in sinvalue and a sign in signeflag, with 1
        /// meaning negative. The input is reduced modulo 21600, folded into 0..5400, then looked up
        /// at 64 units per table step with linear interpolation on the low 6 bits.
        /// </summary>
        public static void calc_sinus(UInt16 input, ref byte signeflag, ref UInt16 sinvalue)
        {
           
            while (input >= 21600) input = (UInt16)(input - 21600);
            // Folding: values up to 5400 stay as they are, values up to 10800 are mirrored from
            // 10800, values up to 16200 are shifted back by 10800 with the sign set, and the rest
            // are mirrored from 21600 with the sign set. Example: 15000 gives a = 4200 and
            // signeflag 1.
            UInt16 a;
            if (input <= 5400)
            {
                signeflag = 0;
                a = input;
            }
            else
            {
                if (input <= 10800)
                {
                    signeflag = 0;
                    a = (UInt16)(10800 - input);
                }
                else
                {
                    if (input <= 16200)
                    {
                        signeflag = 1;
                        a = (UInt16)(input - 10800);
                    }
                    else
                    {
                        signeflag = 1;
                        a = (UInt16)(21600 - input);
                    }
                }
            }
            UInt16 b,c,d;


            UInt16 index = (UInt16)(a >> 6);
            // Folded angles from 5376 to 5400 give index 84, which has no next entry to
            // interpolate toward, so the result is set directly to 0xFFFF.
            if (index > 83)
            {
                sinvalue = 0xFFFF;
                return;
            }
            b = sinus_1mh_64[index];
            c = (UInt16)(sinus_1mh_64[index + 1] - sinus_1mh_64[index]);
            d = (UInt16)(a & 0x3F);
            // The step is quartered before the multiply and the product is divided by 16, which
            // together divide by 64 while keeping the product within 16 bits. Example: input 100
            // gives index 1 and a step of 1219, quartered to 304; the fraction 36 times 304,
            // shifted right by 4, is 684, so the result is 1904.
            c = (UInt16)(c >> 2);
            d = (UInt16)(d * c);
            d = (UInt16)(d >> 4);
            b = (UInt16)(b + d);
            sinvalue = b;
        }

        /// <summary>
        /// Interpolates tang_1mh_32 at 32 units per entry, and inputs above 4208 return 0. Example:
        /// input 40 gives index 1, so 152 plus (8*153)&gt;&gt;5 = 38 makes 190.
        /// </summary>
        public static void calc_tang(UInt16 input, ref UInt16 tangvalue)
        {
            if (input > 4208)
            {
                tangvalue = 0;
                return;
            }
            UInt16 a,b;
            UInt16 index = (UInt16)(input >> 5);
            tangvalue = tang_1mh_32[index];
            a = (UInt16)(tang_1mh_32[index + 1] - tang_1mh_32[index]);
            b = (UInt16)(input & 31);
            b = (UInt16)(b * a);
            b = (UInt16)(b >> 5);
            tangvalue = (UInt16)(tangvalue + b);

        }
        
        /// <summary>
        /// Reads date only and writes all four fields of suntime. Latitude, longitude and UTC are
        /// split into a magnitude and a sign flag, so all later arithmetic runs on unsigned values.
        /// </summary>
        public static void astrocalc(Int16 latitude, Int16 longitude, Int16 UTC, ref DateTime date, ref ASTROSUNTIME suntime)
        {
	        UInt16 daysfromdatumactualize;
	        UInt16 day_angle;
	        UInt16 first_angle;
	        byte rb=0;
	        UInt16 rw,rw2=0;

	        UInt32 r,rh,ri;

	        UInt16 correction_angle=0;
	        UInt16 d_sin_body_0=0;
	        UInt16 d_tan_latitude=0;

            UInt16 a, rise_angle, down_angle, c_latitude;

            // The latitude magnitude feeds both calc_tang and calc_sinus as an angle; calc_tang
            // returns 0 above 4208.
            if (latitude >= 0) c_latitude = (UInt16)latitude; else c_latitude = (UInt16)(-latitude);
            UInt16 c_longitude;
            bool longitude_orient_do;
            if (longitude >= 0)
            {
                longitude_orient_do = true;
                c_longitude = (UInt16)longitude;
            }
            else
            {
                longitude_orient_do = false;
                c_longitude = (UInt16)(-longitude);
            }

	        bool c_UTC_orient_do;
            UInt16 c_UTC;
	        if (UTC >= 0)
	        {
		        c_UTC_orient_do = true;
                c_UTC = (UInt16)UTC;
	        }
	        else
	        {
		        c_UTC_orient_do = false;
		        c_UTC = (UInt16)(-UTC);
	        }

	        // A year outside 2000..2099 gives day 0 here, and the calculation still runs.
	        daysfromdatumactualize = date_daysfromdataactualize(date);

	        // first_angle is the day count times 15139, divided by 256, plus 21452, reduced into
	        // the circle. At the largest day count, 36525, the product is about 553 million, well
	        // within UInt32.
	        r = 15139u*daysfromdatumactualize;
	        astro_slr8(ref r);

            r = r + 21452;
	        while (r > 21600)
	        {
		        r = r-21600;
	        }
	        first_angle = (UInt16)r;
	        // rw starts as first_angle plus a fixed offset, wrapped once into the circle. A sine
	        // term of first_angle, 29411*sin>>24 (at most about 115), is then added or subtracted
	        // according to the sine's sign.
	        rw=(UInt16)(first_angle+ 16976);
	        if (rw >= 21600)
	        {
		        rw=(UInt16)(rw-21600);
	        }
	        calc_sinus(first_angle,ref rb,ref rw2);
	        r=29411u*rw2;
	        astro_slr24(ref r);
	        if (rb == 0)
	        {
		        rw=(UInt16)(rw+r);
	        }
	        else
	        {
		        rw=(UInt16)(rw-r);
	        }
            while (rw >= 21600) rw = (UInt16)(rw - 21600);

	        // day_angle starts at 10800, half the circle, and the longitude magnitude is added for
	        // positive longitude and subtracted for negative.
	        day_angle = 10800;
	        if (longitude_orient_do) day_angle = (UInt16)(day_angle+c_longitude);
	        else day_angle =  (UInt16)(day_angle-c_longitude);
	        // The same sine of first_angle is scaled by 29304 instead and enters day_angle with
	        // the same sign rule as for rw.
	        calc_sinus(first_angle,ref rb,ref rw2);
	        r=29304u*rw2;
	        astro_slr24(ref r);
	        if (rb == 0)
	        {
		        day_angle=(UInt16)(day_angle+r);
	        }
	        else
	        {
		        day_angle=(UInt16)(day_angle-r);
	        }
                // The sine of twice rw, scaled by 38154>>24 (at most about 149), enters day_angle
                // with the opposite sign: it is subtracted when the sine is positive.
                calc_sinus((UInt16)(rw << 1), ref rb, ref rw2);

            r = 38154u * rw2;
            astro_slr24(ref r);
            if (rb == 0)
            {
                day_angle = (UInt16)(day_angle - r);
            }
            else
            {
                day_angle = (UInt16)(day_angle + r);
            }
	        while (day_angle > 21600)
	        {
		        day_angle=(UInt16)(day_angle-21600);
	        }

	        // correction_angle starts at 5400, six hours. Three terms follow: the first two use
	        // the sign in rb, and the third is always added.
	        correction_angle = 5400;
	        calc_tang(c_latitude, ref d_tan_latitude);
	        calc_sinus(rw, ref rb, ref d_sin_body_0);
	        // South of the equator the day-length correction takes the opposite sign.
	        if (latitude < 0) rb = (byte)(rb ^ 1);

	        // First term: r is tan times sin shifted down 16 bits. It is multiplied by a factor of
	        // 1368 plus a small part built from tan squared plus 12288 times sin squared, then by
	        // 4, and shifted down 16 bits.
	        r=(UInt32)d_tan_latitude*(UInt32)d_sin_body_0;
	        astro_slr16(ref r);

	        rh=(UInt32)d_tan_latitude*(UInt32)d_tan_latitude;
	        astro_slr16(ref rh);
	        rh=rh+12288;

	        ri=(UInt32)d_sin_body_0*(UInt32)d_sin_body_0;
	        astro_slr16(ref ri);
	        rh=rh*ri;
	        astro_slr8(ref rh);
	        rh=rh*144;
	        astro_slr16(ref rh);
	        rh=rh*4;
	        astro_slr8(ref rh);
	        rh=1368+rh;
	        rh=rh*r;
	        rh=rh*4;
	        astro_slr16(ref rh);

	        if (rb==0) correction_angle=(UInt16)(correction_angle+rh);
	        else correction_angle=(UInt16)(correction_angle-rh);

	        // Second term: r becomes sin to the fifth power in the same 16-bit scale (sin squared,
	        // squared again, then times sin, each product shifted by 16).
	        ri=(UInt32)d_sin_body_0*(UInt32)d_sin_body_0;
	        astro_slr16(ref ri);

	        r=ri*ri;
	        astro_slr16(ref r);
	        r=r*d_sin_body_0;
	        astro_slr16(ref r);

	        // rh is 3*(tan²)²>>8 + 160*tan² + 983040, scaled by 64>>16 and by tan, then multiplied
	        // by the fifth power and by 3932, with each product shifted down 16 bits.
	        rh=(UInt32)d_tan_latitude*(UInt32)d_tan_latitude;
	        astro_slr16(ref rh);
	        ri=rh*16;
	        rh=rh*rh;
	        astro_slr8(ref rh);
	        rh=3*rh+10*ri+983040;
	        rh=rh*64;
	        astro_slr16(ref rh);
	        rh=rh*d_tan_latitude;
	        astro_slr16(ref rh);
	        rh=r*rh;
	        astro_slr16(ref rh);
	        rh=rh*3932;
	        astro_slr16(ref rh);


	        if (rb==0) correction_angle=(UInt16)(correction_angle+rh);
	        else correction_angle=(UInt16)(correction_angle-rh);


	        // Third term: the sine magnitude scaled by 1368>>16 is used as an angle. The squares
	        // of its sine and of the latitude's sine, each shifted down 16 bits, are summed into
	        // ri.
	        r=1368u*d_sin_body_0;
	        astro_slr16(ref r);
	        a=(UInt16)r;


	        calc_sinus(a,ref rb,ref rw2);

	        r=(UInt32)rw2*(UInt32)rw2;
	        astro_slr16(ref r);

	        calc_sinus(c_latitude,ref rb, ref rw2);

	        rh=(UInt32)rw2*(UInt32)rw2;
	        astro_slr16(ref rh);
	        ri=r+rh;

	        // A sum below 65536 maps 65536 minus the sum, times 64>>16, to an index of 0..64 that
	        // falls as the sum grows. Example: a sum of 32768 gives 2097152>>16 = 32. A sum of
	        // 65536 or more uses index 1.
	        if (ri < 65536)
	        {
		        ri=65536-ri;
		        ri=ri*64;
		        astro_slr16(ref ri);
		        a=(UInt16)ri;
	        }
	        else a=1;

	        // Takes the table value for indices below 64. Rounding can give 64, which takes the last one.
	        if (a <64) a=cosh0divsqrt_64[a];
	        else a=cosh0divsqrt_64[63];


	        // The table value is always added, then the total is reduced below 10800, half the
	        // circle.
	        correction_angle=(UInt16)(correction_angle+a);


	        while (correction_angle >= 10800) correction_angle=(UInt16)(correction_angle-10800);


	        // UTC counts whole hours at 900 units each. A positive offset is added with day_angle
	        // clamped at 21600; a negative one is subtracted with a floor of 0.
	        r=(UInt16)(c_UTC*900); //TimeZone angle
	        a = (UInt16)r;

	        if (c_UTC_orient_do) //Timezone addieren
	        {
		        day_angle=(UInt16)(day_angle+a);
		        if (day_angle >= 21600) day_angle=21600;
	        }
	        else
	        {
		        if (day_angle > a)	day_angle=(UInt16)(day_angle-a);
		        else day_angle=0;
	        }

	        // Sunrise is day_angle minus the correction. When the correction is larger, rise_angle
	        // becomes 15, one minute after midnight, instead of wrapping.
	        if (correction_angle <= day_angle) rise_angle=(UInt16)(day_angle-correction_angle);
	        else rise_angle=15;

	        // Sunset is day_angle plus the correction, capped at 21585 so it reads at most 23:59.
	        down_angle=(UInt16)(day_angle+correction_angle);

	        if (down_angle >= 21585) down_angle=21585;


	        // Hours are the count of whole 900-unit steps and minutes the count of 15-unit steps
	        // in the rest, dropping any remainder below 15, so minutes stay in 0..59. Example:
	        // 5430 gives 6 hours, a remainder of 30 and 2 minutes.
	        suntime.risehour=0;
	        rw=rise_angle;
	        while (rw >= 900)
	        {
		        suntime.risehour=((byte)(suntime.risehour+1));
		        rw=(UInt16)(rw-900);
	        }
	        rw=(UInt16)(900*suntime.risehour);
	        rw=(UInt16)(rise_angle-rw);
	        suntime.risemin=0;

	        while (rw >= 15)
	        {
		        suntime.risemin=((byte)(suntime.risemin+1));
		        rw=(UInt16)(rw-15);
	        }

            // The same conversion applies to down_angle, and its cap keeps downhour at most 23.
            suntime.downhour = 0;
	        rw=down_angle;
	        while (rw >= 900)
	        {
		        suntime.downhour=((byte)(suntime.downhour+1));
		        rw=(UInt16)(rw-900);
	        }
	        rw=(UInt16)(900*suntime.downhour);
	        rw=(UInt16)(down_angle-rw);
	        suntime.downmin=0;
	        while (rw>=15)
	        {
		        suntime.downmin=(byte)(suntime.downmin+1);
		        rw=(UInt16)(rw-15);
	        }

        }
    }
}
