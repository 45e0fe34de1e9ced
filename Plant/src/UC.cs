/*
 * Runs a thread that calls I2C.UCrechandle about every millisecond to handle microcontroller
 * frames, and sends the version request.
 */
namespace Plant
{
	public class UC
	{
		//types
		public const byte UCTYPE_ENABLED = 0x80;
		public const byte UCTYPE_DALI1 = 0x01;
		public const byte UCTYPE_DALI2 = 0x02;
		public const byte UCTYPE_DMX = 0x04;
     
		private static bool m_IsInitialized = false;
		private static System.Threading.Thread m_UC_thread = null;
		
		/// <summary>
		/// Filled by UCrechandle from a version reply, with its last byte set to 0.
		/// </summary>
		public static byte[] version = new byte[7];
		public static bool versionenabled = false;
		public static byte type;


		public UC()
		{
			if (m_IsInitialized == false)
			{
				m_IsInitialized = true;
				m_UC_thread = new System.Threading.Thread(UC_task);
				m_UC_thread.Priority = System.Threading.ThreadPriority.AboveNormal;
				m_UC_thread.Start();

				System.Threading.Thread.Sleep(1);
			}
		}

		private void UC_task()
		{
			while (true)
			{
				
				I2C.UCrechandle();

				System.Threading.Thread.Sleep(1);
			}
		}

		public static void UC_askforversion()
		{
			byte[] data = new byte[1];
			// Cleared first, so callers can poll it for the reply.
			versionenabled = false;
			I2C.UCsendcmd(I2C.I2C_UCCMD_SYSTEM_VERSION, data, 0);
		}
	}

}
