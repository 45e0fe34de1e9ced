/*
 * Exposes one native call that triggers the watchdog with a timeout.
 */
using System;
using System.Runtime.InteropServices;

namespace Plant
{

	public class WDT
	{
		[DllImport("CalnetiaLib.dll", EntryPoint = "WdtTrigger")]
		public static extern void WdtTrigger(UInt32 timeout);
	}

}
