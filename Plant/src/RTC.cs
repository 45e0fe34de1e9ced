using System;

namespace Plant
{
	/// <summary>
	/// The RTC thread reads the clock every 100 ms. The same thread advances a counter in 100 ms
	/// steps, which the software timers below use.
	/// </summary>
	public class RTC
	{
		//fermé à clé, si active dans lecture pas de récuperation dans RTC

		private static volatile bool m_IsInitialized = false;
		public static volatile bool isrenewed = false;
		private static System.DateTime m_RTCdate = new System.DateTime(2013, 11, 1, 12, 0, 0, DateTimeKind.Unspecified);

		static System.Threading.Thread m_RTC_thread = null;
		public static object RTC_initlocker = new object();
		private static object m_RTC_locker = new object();
		private static object m_RTC_timerlocker = new object();
		static byte[] m_data = new byte[8];
		static int m_RTC_timer = 0;


		public RTC()
		{
			if (m_IsInitialized == false)
			{
				m_RTC_thread = new System.Threading.Thread(RTC_task1);
				m_RTC_thread.Priority = System.Threading.ThreadPriority.BelowNormal;
				m_RTC_thread.Start();
				m_IsInitialized = true;
				System.Threading.Thread.Sleep(1);
			}
		}


		private void RTC_task1()
		{
			while (true)
			{
				// Holding RTC_initlocker from outside stops the clock reads, because the RTC
				// thread cannot take the lock.
				lock (RTC_initlocker)
				{
					//RTC => date
					isrenewed = GetFromRTC();
				}

				//timer 100 ms increment
				lock (m_RTC_timerlocker)
				{
					// The counter runs from 0 to 10000 and then goes back to 0, which is a period
					// of 10001 ticks.
					if (m_RTC_timer < 10000)
					{
						m_RTC_timer++;
					}
					else
					{
						m_RTC_timer = 0;
					}
				}

				System.Threading.Thread.Sleep(100);
			}
		}

		private static bool GetFromRTC()
		{

			// Reads 7 registers starting at offset 1. The fields are packed BCD, so m_data[3] (the
			// weekday) is skipped. A reply shorter than 7 bytes keeps the old date.
			if (I2C.RTCrec(1, m_data, 7) != 7)
			{
				return false;
			}

			// BCD decode: for example 0x59 gives 5*10 + 9 = 59. Out-of-range fields are reset
			// below, the day also against the length of its month (31 February gives day 1).
			int sec = (((m_data[0] & 0x70) >> 4) * 10) + (m_data[0] & 0x0F);
			int minute = (((m_data[1] & 0x70) >> 4) * 10) + (m_data[1] & 0x0F);
			int hour = (((m_data[2] & 0x30) >> 4) * 10) + (m_data[2] & 0x0F);
			int day = (((m_data[4] & 0x30) >> 4) * 10) + (m_data[4] & 0x0F);
			int month = (((m_data[5] & 0x10) >> 4) * 10) + (m_data[5] & 0x0F);
			int year = (((m_data[6] & 0xF0) >> 4) * 10) + (m_data[6] & 0x0F);
			year += 2000;
			if ((sec < 0) || (sec > 59))
			{
				sec = 0;
			}
			if ((minute < 0) || (minute > 59))
			{
				minute = 0;
			}
			if ((hour < 0) || (hour > 23))
			{
				hour = 0;
			}

			if ((day < 1) || (day > 31))
			{
				day = 1;
			}

			if ((month < 1) || (month > 12))
			{
				month = 1;
			}

			if (day > DateTime.DaysInMonth(year, month))
			{
				day = 1;
			}


			lock (m_RTC_locker)
			{
				m_RTCdate = new System.DateTime(year, month, day, hour, minute, sec, DateTimeKind.Unspecified);
			}
			return true;
		}



		public static void GetTime(ref System.DateTime date)
		{
			lock (m_RTC_locker)
			{
				date = m_RTCdate;
			}
		}

		/// <summary>
		/// Builds the register write: byte 0 is the register address, then a 0 byte and the BCD
		/// fields. Each value becomes (v/10)&lt;&lt;4 | v%10, so 45 becomes 0x45. The year is
		/// stored minus 2000, so years before 2000 or after 2099 do not fit. The clock reads are held
		/// off until the chip is written, so a read under way cannot bring the old time back.
		/// </summary>
		public static void SetTime(System.DateTime date)
		{
			lock (RTC_initlocker)
			{
			lock (m_RTC_locker)
			{
				m_RTCdate = date;
			}
			// write to rtc's register
			UInt32 temp;
			byte[] data = new byte[9];

			data[0] = 0;
			temp = (ushort)(m_RTCdate.Second);
			temp = ((temp / 10) << 4) + (temp % 10);
			data[1] = 0;
			data[2] = (byte)temp;
			temp = (ushort)(m_RTCdate.Minute);
			temp = ((temp / 10) << 4) + (temp % 10);
			data[3] = (byte)temp;
			temp = (ushort)(m_RTCdate.Hour);
			temp = ((temp / 10) << 4) + (temp % 10);
			data[4] = (byte)temp;
			// DayOfWeek counts Sunday as 0 and never reaches 7, so the check below never changes
			// anything.
			data[5] = (byte)(m_RTCdate.DayOfWeek);
			if (data[5] == 7)
			{
				data[5] = 0;
			}
			temp = (ushort)(m_RTCdate.Day);
			temp = ((temp / 10) << 4) + (temp % 10);
			data[6] = (byte)temp;
			temp = (ushort)(m_RTCdate.Month);
			temp = ((temp / 10) << 4) + (temp % 10);
			data[7] = (byte)temp;
			temp = (ushort)(m_RTCdate.Year-2000);
			temp = ((temp / 10) << 4) + (temp % 10);
			data[8] = (byte)(temp);
			I2C.RTCsend(data, 9);
			}
		}

		/// <summary>
		/// Saves the current tick count as the start point, for use with RTC_timer100mshandle.
		/// </summary>
		public static void RTC_timer100msstart(ref int timerstart)
		{
			lock (m_RTC_timerlocker)
			{
				timerstart = m_RTC_timer;
			}
		}

		/// <summary>
		/// Returns true once timer100mslength ticks of 100 ms have passed since timerstart, taking
		/// the counter's wrap at 10000 into account. For example, start 9990 and length 20 gives an
		/// end of 10 after the wrap, so the timer is due once the counter is between 10 and 9989.
		/// </summary>
		public static bool RTC_timer100mshandle(int timerstart, int timer100mslength)
		{
			int timer;
			lock (m_RTC_timerlocker)
			{
				timer = m_RTC_timer;
			}

			if (timerstart + timer100mslength <= 10000)
			{
				// The counter wrapped before the end point was reached, so the time is treated as
				// elapsed.
				if (timer < timerstart)
				{
					return true;
				}
				else
					if (timer >= timerstart + timer100mslength)
					{
						return true;
					}
				return false;

			}
			int timerend = timerstart + timer100mslength - 10000;
			if (timer < timerend)
			{
				return false;
			}
			if (timer >= timerstart)
			{
				return false;
			}
			return true;
		}
	}
}
