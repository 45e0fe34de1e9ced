/*
 * Converts entries of the running day timetable in Monitor.MONIdata.dayrunning that are given
 * relative to sunrise or sundown into clock times. cal_stepmax finds the last index of the
 * time-ordered part of the def list. cal_dayrunning_astrorange moves the flagged relative entries
 * to the front, resolves them against P.suntime, drops those outside the day and merges them back
 * into time order. Both work on the shared dayrunning record in place.
 */
using System.Linq;

using P = Plant.Station;

namespace SelroVik
	{
	class DayCalendar
		{
		private const int MAXDAYHOUR = 24;
		private const int MAXDAYTIME = 1440;
		/// <summary>
		/// In a def hour byte, bit 128 flags a sun-relative entry, the low five bits hold the hour
		/// offset and the top three bits select the event type.
		/// </summary>
		private const int CPCALTIMECON_MASK_ASTR = 128;
		private const int CPCALTIMECON_MASK_DATIME = 31;
		private const int CPCALTIMECON_MASK_TYPE = 224;
		private const int CPCALTIMECON_INT_ASTR_BEFSTARTSUN = 128;
		private const int CPCALTIMECON_INT_ASTR_AFTERSTARTSUN = 160;
		private const int CPCALTIMECON_INT_ASTR_BEFDOWNSUN = 192;
		private const int CPCALTIMECON_INT_ASTR_AFTERDOWNSUN = 224;
		
		/*******************************************************
			return the number of valid def.h time's 
		*******************************************************/
		static public byte cal_stepmax(ref ControllerConfig.CPCALDAY_SE day)			
			{
			int min = 0;
			byte hm=0, h=0, mm=0;
			byte i;
			
			for(i=0;i<ControllerConfig.CPCAL_DAYSTEPNB;i++)
				{
				// Sun-relative entries have bit 128 set, so they exceed MAXDAYHOUR and are skipped
				// without ending the scan.
				if(day.def[i].h>MAXDAYHOUR)
					continue;
					
				mm = day.def[i].min;
				hm = day.def[i].h;
				
				if((hm<h)||((hm==h)&&(mm<min)))					// break if decreasing time	
					break;
					
				min = mm;
				h = hm;
				} // for...
				
			// Returns an index, not a count: when a decrease is found at i, this is the entry
			// before it. The first entry never breaks, since h and min start at zero.
			return (byte)(i-1);
			} // cal_stepmax()
			
			
		/****************************************************
			" create astrorange items for CPCALTIME
	        ****************************************************/
		static public void cal_dayrunning_astrorange()
			{
			byte i, j, jmax;
			ControllerConfig.TimeSlot hm;
			int sunrise, sundown, tevent;
			
			sunrise = 60*P.suntime.risehour + P.suntime.risemin;
			sundown = 60*P.suntime.downhour + P.suntime.downmin;

			jmax = cal_stepmax(ref Monitor.MONIdata.dayrunning);
			
			//  " renumber with the valid astrorange items in lead "
			byte is_astr = 0;
			// Stable move: each flagged entry is lifted out and the entries between the lead block
			// and it shift up one, so flagged and fixed entries each keep their relative order.
			for( j=0; j<=jmax; j++ )
				if( (Monitor.MONIdata.dayrunning.def[j].h & CPCALTIMECON_MASK_ASTR)!=0 )
					{
					hm = Monitor.MONIdata.dayrunning.def[j];
					
					for( i=j; i>is_astr; i-- )			// " extract astrorange item from list to lead "
						Monitor.MONIdata.dayrunning.def[i] = Monitor.MONIdata.dayrunning.def[i-1];
						
					Monitor.MONIdata.dayrunning.def[is_astr] = hm; 		// "  psh astrorange item in lead "
					is_astr++;
					}
					
			//  "calc time the astrorange day events " 
			for( i=0; i<is_astr; i++)
				{
				// Example: a sunrise of 6:30 gives 390. An h of 129 (type 128, 1 hour) with min 15
				// gives an offset of 75, so case 128 yields 315, stored as 5:15.
				tevent = 60* (Monitor.MONIdata.dayrunning.def[i].h & CPCALTIMECON_MASK_DATIME) + Monitor.MONIdata.dayrunning.def[i].min;		// " astr interval in min "
				
				switch((Monitor.MONIdata.dayrunning.def[i].h&CPCALTIMECON_MASK_TYPE))
					{
					case CPCALTIMECON_INT_ASTR_BEFSTARTSUN:  tevent = sunrise - tevent; break;
					case CPCALTIMECON_INT_ASTR_AFTERSTARTSUN: tevent = sunrise + tevent; break;
					case CPCALTIMECON_INT_ASTR_BEFDOWNSUN:  tevent = sundown - tevent; break;
					case CPCALTIMECON_INT_ASTR_AFTERDOWNSUN: tevent = sundown + tevent; break;
					default: tevent=0; break;
					}

		    	// Results at or before midnight, or at 24:00 and later, are marked with hour 25 so
		    	// the next loop removes them.
		    	if((tevent<=0)||(tevent>=MAXDAYTIME))			// " time out of 0-24h "
		    		Monitor.MONIdata.dayrunning.def[i].h = MAXDAYHOUR+1;
			    else
			    	{
			    	Monitor.MONIdata.dayrunning.def[i].h = 0;
			    	while(tevent>=60)
			    		{
			    		Monitor.MONIdata.dayrunning.def[i].h++;
			    		tevent-=60;
			    		}
			    	Monitor.MONIdata.dayrunning.def[i].min=(byte)tevent;	// "  time finished form the exact astr time "
			    	}
			    }
			    

			// "  remove astr items set to MAXDAYHOUR+1   "
			for( i=is_astr; i>0; i-- )
				if( Monitor.MONIdata.dayrunning.def[i-1].h== MAXDAYHOUR+1)
					{
					for( j=i; j<=jmax; j++ )
						{
						Monitor.MONIdata.dayrunning.def[j-1] = Monitor.MONIdata.dayrunning.def[j];
						}
					is_astr--;
					jmax--;
					}
					
			// "  bublesort in increasing (hour) sequence   "
			for( i=is_astr; i>0; i-- )
				for( j=i; j<=jmax; j++ )
					if( (Monitor.MONIdata.dayrunning.def[j-1].h>Monitor.MONIdata.dayrunning.def[j].h)	/* "  try (hour) exchange" */
						||((Monitor.MONIdata.dayrunning.def[j-1].h==Monitor.MONIdata.dayrunning.def[j].h)&&(Monitor.MONIdata.dayrunning.def[j-1].min>Monitor.MONIdata.dayrunning.def[j].min)))
						{
						hm = Monitor.MONIdata.dayrunning.def[j];
						Monitor.MONIdata.dayrunning.def[j] = Monitor.MONIdata.dayrunning.def[j-1];
						Monitor.MONIdata.dayrunning.def[j-1] = hm;
						}
			} // cal_dayrunning_astrorange()
			
				
			
		} // class DayCalendar
	} // namespace SelroVik
