/*
 * Runs all I2C traffic on one background thread, which shares the bus among a microcontroller, a
 * KNX device and a real-time clock. Callers never use the bus directly. The public methods fill a
 * static send buffer, or set a wanted receive length, under that device's task lock. They then
 * poll until the bus thread clears the length or fills in a result. Microcontroller frames arrive
 * on their own, and UCrechandle sends them on to the keyboard, version and DALI handlers. The
 * constructor, or I2Cinit, must run before any other call, because it allocates the buffers and
 * starts the thread.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Plant
{
	/// <summary>
	/// Every field is static, so all instances share one bus thread and one set of buffers.
	/// </summary>
	public class I2C : IDisposable
	{
		/// <summary>
		/// Native bus setup, called by the first constructor before the bus thread starts.
		/// </summary>
		[DllImport("CalnetiaLib.dll", EntryPoint = "I2CInit")]
		private static extern void I2CInit();
		[DllImport("CalnetiaLib.dll", EntryPoint = "I2CDeInit")]
		private static extern void I2CDeInit();

		[DllImport("CalnetiaLib.dll", EntryPoint = "I2CRxFull")]
		private static extern bool I2CRxFull(UInt32 timeout);
		[DllImport("CalnetiaLib.dll", EntryPoint = "I2CTxEmpty")]
		private static extern bool I2CTxEmpty(UInt32 timeout);
		/// <summary>
		/// The bus thread keeps the result of a write only for RTC writes, in m_I2C_RTCsendstatus.
		/// </summary>
		[DllImport("CalnetiaLib.dll", EntryPoint = "I2CWrite")]
		private static extern bool I2CWrite(byte slaveAddr, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] bytesBuf, UInt32 bytesCount);
		[DllImport("CalnetiaLib.dll", EntryPoint = "I2CRead")]
		private static extern bool I2CRead(byte slaveAddr, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] bytesBuf, UInt32 bytesCount);
		/// <summary>
		/// Used for RTC and KNX reads. A false result makes the bus thread set that device's error
		/// field to -1.
		/// </summary>
		[DllImport("CalnetiaLib.dll", EntryPoint = "I2CReadwithAdress")]
		private static extern bool I2CReadwithAdress(byte slaveAddr, byte offset, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] bytesBuf, UInt32 bytesCount);
		/// <summary>
		/// The out count is written straight into m_I2C_UCbufferreceivedlength. A count of 0 there
		/// means the receive buffer is free for the next frame.
		/// </summary>
		[DllImport("CalnetiaLib.dll", EntryPoint = "I2CReadUCwithLengthinfirstdata")]
		private static extern bool I2CReadUCwithLengthinfirstdata(byte slaveAddr, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] bytesBuf, out byte bytesCount);

		private const byte I2C_UC_ADR = 0x22;
		/// <summary>
		/// Command codes go out in bytes 1–2 of each frame in BitConverter byte order (see
		/// UCsendcmd), and are read back from bytes 0–1 of received frames (see UCrechandle).
		/// </summary>
		public const UInt16 I2C_UCCMD_SYSTEM_IHMRENEW = 1;
		public const UInt16 I2C_UCCMD_SYSTEM_VERSION = 2;
		public const UInt16 I2C_UCCMD_DALIINCNF = 0x100;
		public const UInt16 I2C_UCCMD_DALIINDATA = 0x101;
		public const UInt16 I2C_UCCMD_DALIOUT1CNF = 0x200;
		public const UInt16 I2C_UCCMD_DALIOUT1FRAME_NOANSWER = 0x201;
		public const UInt16 I2C_UCCMD_DALIOUT1FRAME_ANSWER = 0x202;
		public const UInt16 I2C_UCCMD_DALIOUT1TEST = 0x203;
		public const UInt16 I2C_UCCMD_DALIOUT1CHECK = 0x204;
		public const UInt16 I2C_UCCMD_DALIOUT2CNF = 0x300;
		public const UInt16 I2C_UCCMD_DALIOUT2FRAME_NOANSWER = 0x301;
		public const UInt16 I2C_UCCMD_DALIOUT2FRAME_ANSWER = 0x302;
		public const UInt16 I2C_UCCMD_DALIOUT2TEST = 0x303;
		public const UInt16 I2C_UCCMD_DALIOUT2CHECK = 0x304;
		public const UInt16 I2C_UCCMD_DALIRESET = 0x0400;

		public const UInt16 I2C_UCCMD_DMXRESET = 0x0500;
		public const UInt16 I2C_UCCMD_DMXCHANNELSDEFAULTVALUES = 0x501;
		public const UInt16 I2C_UCCMD_DMXCHANNELSGROUPS = 0x502;
		public const UInt16 I2C_UCCMD_DMXGROUPSVALUES = 0x503;
		public const UInt16 I2C_UCCMD_DMXFRAME216VALUES = 0x504;
		public enum UCCMD { GETVERSION = I2C_UCCMD_SYSTEM_VERSION }
 

		/// <summary>
		/// Outgoing microcontroller frame. A nonzero length means a frame is queued, and the bus
		/// thread owns the buffer until it sets the length back to zero.
		/// </summary>
		static byte[] m_I2C_UCbuffersend = null;
		static byte m_I2C_UCbuffersendlength = 0;
		/// <summary>
		/// Filled by the bus thread and consumed by UCrechandle. A received length of 0 lets the
		/// bus thread overwrite this buffer.
		/// </summary>
		static byte[] m_I2C_UCbufferrec = null;
		static byte m_I2C_UCbufferreceivedlength;
		/// <summary>
		/// Set false by a failed read. UCrechandle resets it and reports 255.
		/// </summary>
		static bool m_I2C_UCrecstatus = true;

		private const byte I2C_KNX_ADR = 0x51;

		static byte[] m_I2C_KNXbuffersend = null;
		static byte m_I2C_KNXbuffersendlength = 0;
		static byte[] m_I2C_KNXbufferrec = null;
		/// <summary>
		/// Request handshake: a caller sets the wanted length. The bus thread reads, sets either
		/// the received length or the error to -1, and then clears the wanted length. The offset is
		/// not assigned in this class, so KNX reads use offset 0.
		/// </summary>
		static byte m_I2C_KNXbufferrecwaitedlength = 0;
		static int m_I2C_KNXbufferreceivedlength = 0;
		static byte m_I2C_KNXbufferrecOffsetdata = 0;
		static int m_I2C_KNXrecerror = 0;

		private const byte I2C_RTC_ADR = 0x68;

		static byte[] m_I2C_RTCbuffersend = null;
		static byte m_I2C_RTCbuffersendlength = 0;
		static byte[] m_I2C_RTCbufferrec = null;
		/// <summary>
		/// Same request handshake as the KNX fields. RTCrec also sets the offset below.
		/// </summary>
		static byte m_I2C_RTCbufferrecwaitedlength = 0;
		static byte m_I2C_RTCbufferreceivedlength = 0;
		static byte m_I2C_RTCbufferrecOffsetdata = 0;
		static int m_I2C_RTCrecerror = 0;
		static bool m_I2C_RTCsendstatus = true;

		private const byte I2C_NOADR = 0xFF;

		private static bool m_IsInitialized = false;
		private static System.Threading.Thread m_I2C_thread = null;
		/// <summary>
		/// Each device has a Task lock, shared with the bus thread around its buffers, and an outer
		/// lock that lets only one caller per device have a request in flight while it waits.
		/// </summary>
		private static object m_I2C_UCTasklocker = new object();
		private static object m_I2C_UClocker = new object();
		private static object m_I2C_RTCTasklocker = new object();
		private static object m_I2C_RTClocker = new object();
		private static object m_I2C_KNXTasklocker = new object();
		private static object m_I2C_KNXlocker = new object();

		/// <summary>
		/// Bus loop, run every 2 ms. The microcontroller exchange goes first. RTC traffic runs only
		/// when busfree is still true, which means no microcontroller read or write happened in
		/// this pass, and KNX traffic the same way when no RTC transfer happened either.
		/// </summary>
		private void I2C_task1()
		{
			bool readok;
			bool busfree;
			// Stays true across passes when a queued write was set aside because the
			// microcontroller asked to be read during the handover. The read path then drops the
			// control line instead of raising it again.
			bool pxa_masterrequest = false;

			while (true)
			{
				busfree = true;

				lock (m_I2C_UCTasklocker)
				{
					// ---------- UCTasklocker -----

					if (IO.GetMccI2CAskToBeRead() && (IO.GetMccI2CCtrl() == true)) //MCC ask pxa master and mcc as token
					{
						// While the previous frame is still unconsumed, the read is skipped so
						// that frame is not overwritten. The bus still counts as busy, so RTC and
						// KNX wait.
						if (m_I2C_UCbufferreceivedlength == 0) // buffer have been read
						{    //answer mcc
							if (pxa_masterrequest == false)
							{
								// Raising this side's line asks for the bus. The microcontroller
								// answers by dropping its line, which ends the spin below, and
								// this side's line is then dropped before the read.
								IO.SetPXAI2CCtrl(true);
								pxa_masterrequest = true;
								while (IO.GetMccI2CCtrl() == true) { }      //wait mcc answer
								IO.SetPXAI2CCtrl(false);
								pxa_masterrequest = false;
							}
							else //mcc has answered to pxa wait mcc release
							{
								// This side's line is already high from an abandoned write
								// handover, so it is only dropped.
								IO.SetPXAI2CCtrl(false);
								pxa_masterrequest = false;
								while (IO.GetMccI2CCtrl() == true) { }      //wait mcc relase  
							}
							// A false status is picked up by UCrechandle, which clears the count
							// and returns 255.
							m_I2C_UCrecstatus = I2CReadUCwithLengthinfirstdata(I2C_UC_ADR, m_I2C_UCbufferrec, out m_I2C_UCbufferreceivedlength);
						}
						busfree = false;
					}

					// A write is tried only when no read request is pending, so an incoming frame
					// goes ahead of the queued one.
					if ((busfree) && (m_I2C_UCbuffersendlength != 0) && (!IO.GetMccI2CAskToBeRead()))//  IO is allowed for PXA and send buffer is not empty
					{
						IO.SetPXAI2CCtrl(true); //ask for MCC token
						pxa_masterrequest = true;
						while (!IO.GetMccI2CCtrl()) { }      //wait mcc answer ( mcc now have released token) 
						// The microcontroller may raise its read request while the token is being
						// handed over. In that case the write is skipped and the frame stays queued:
						// its request is read first, then the frame is sent on a later pass.
						if (!IO.GetMccI2CAskToBeRead()) //not MCC ask yet ...
						{
							IO.SetPXAI2CCtrl(false);
							pxa_masterrequest = false;
							while (IO.GetMccI2CCtrl() == true) { }      //wait mcc relase i2c 
							// The length is cleared whatever the write returns, and that clearing
							// is what releases the caller polling in UCsendcmd.
							I2CWrite(I2C_UC_ADR, m_I2C_UCbuffersend, m_I2C_UCbuffersendlength);
							m_I2C_UCbuffersendlength = 0; // i2c synchronous = > the buffer are now free
						}

						// Set even when the write was deferred, so RTC and KNX still wait a pass.
						busfree = false;
					}



					// ---------- UCTasklocker -----
				}


				if (busfree)
				{
					lock (m_I2C_RTCTasklocker)
					{
						// A queued write uses up the pass, and a pending read waits for the next
						// one.
						if (m_I2C_RTCbuffersendlength != 0)
						{
							m_I2C_RTCsendstatus = I2CWrite(I2C_RTC_ADR, m_I2C_RTCbuffersend, m_I2C_RTCbuffersendlength);
							// RTCsend polls for this zero and then reads the status, so the status
							// must be stored first.
							m_I2C_RTCbuffersendlength = 0;
							busfree = false;

						}

						if ((busfree) && (m_I2C_RTCbufferrecwaitedlength != 0))
						{
							// On failure, RTCrec gets -1 through m_I2C_RTCrecerror.
							readok = I2CReadwithAdress(I2C_RTC_ADR, m_I2C_RTCbufferrecOffsetdata, m_I2C_RTCbufferrec, m_I2C_RTCbufferrecwaitedlength);
							if (readok == true)
							{
								// RTCrec waits until this length or the error field is nonzero.
								m_I2C_RTCbufferreceivedlength = m_I2C_RTCbufferrecwaitedlength;
								m_I2C_RTCrecerror = 0;
							}
							else
							{
								m_I2C_RTCbufferreceivedlength = 0;
								m_I2C_RTCrecerror = -1;
							}
							// Clearing the wanted length stops the same read from repeating on the
							// next pass.
							m_I2C_RTCbufferrecwaitedlength = 0;
						}
					}
				}

				if (busfree)
				{
					lock (m_I2C_KNXTasklocker)
					{
						// Same order as for the RTC: a write uses up the pass before any read.
						if (m_I2C_KNXbuffersendlength != 0)
						{
							I2CWrite(I2C_KNX_ADR, m_I2C_KNXbuffersend, m_I2C_KNXbuffersendlength);
							m_I2C_KNXbuffersendlength = 0;
							busfree = false;
						}

						if ((busfree) && (m_I2C_KNXbufferrecwaitedlength != 0))
						{
							readok = I2CReadwithAdress(I2C_KNX_ADR, m_I2C_KNXbufferrecOffsetdata, m_I2C_KNXbufferrec, m_I2C_KNXbufferrecwaitedlength);
							if (readok == true)
							{
								m_I2C_KNXbufferreceivedlength = m_I2C_KNXbufferrecwaitedlength;
								m_I2C_KNXrecerror = 0;
							}
							else
							{
								m_I2C_KNXbufferreceivedlength = 0;
								m_I2C_KNXrecerror = -1;
							}
							m_I2C_KNXbufferrecwaitedlength = 0;
						}
					}
				}

				// Each device group gets at most one transfer per pass. For example, a queued RTC
				// write followed by an RTC read needs at least two passes, about 4 ms apart.
				System.Threading.Thread.Sleep(2);
			}
		}


		/// <summary>
		/// Only the first construction does any work. Later instances return at once and share the
		/// static state.
		/// </summary>
		public I2C()
		{
			if (m_IsInitialized == false)
			{
				// Each buffer is 255 bytes, the largest value the byte-sized length fields can
				// hold.
				m_I2C_UCbuffersend = new byte[255];
				m_I2C_UCbufferrec = new byte[255];

				m_I2C_KNXbuffersend = new byte[255];
				m_I2C_KNXbufferrec = new byte[255];

				m_I2C_RTCbuffersend = new byte[255];
				m_I2C_RTCbufferrec = new byte[255];

				I2CInit();
				IO.SetI2CPXAMaster(true);
				// The line starts low, which matches the bus thread's first value of false for
				// pxa_masterrequest.
				IO.SetPXAI2CCtrl(false);
				m_I2C_thread = new System.Threading.Thread(I2C_task1);
				m_I2C_thread.Priority = System.Threading.ThreadPriority.Highest;
				m_I2C_thread.Start();
				m_IsInitialized = true;
				//wait for IO 
				System.Threading.Thread.Sleep(1);
			}
		}

		/// <summary>
		/// The new instance is thrown away; only the static setup matters.
		/// </summary>
		public static void I2Cinit()
		{
			new I2C();
		}

		/// <summary>
		/// Does nothing; the static bus thread keeps running.
		/// </summary>
		public void Dispose()
		{
		}

		#region "functions available for Gui by UC"


		/// <summary>
		/// Frame layout: byte 0 is 2 + datalength, bytes 1–2 are the command, then the data. For
		/// example, command 2 with no data gives [2, 2, 0] on a little-endian machine and a send
		/// length of 3. The limit of 252 keeps datalength + 3 within the buffer. Returns false when
		/// the frame is too long or another frame is still queued; otherwise it blocks until the
		/// frame is written.
		/// </summary>
		public static bool UCsendcmd(UInt16 cmd, byte[] data, byte datalength)
		{
			if (datalength >= 253)
			{
				return false;
			}

			lock (m_I2C_UClocker)
			{
				lock (m_I2C_UCTasklocker)
				{
					// This busy check is made under the locks. When a frame is already queued, the
					// call returns false instead of waiting.
					if (m_I2C_UCbuffersendlength != 0)
					{
						return false;
					}

					byte[] tabcmd = BitConverter.GetBytes(cmd);
					m_I2C_UCbuffersend[0] = (byte)(2 + datalength);
					m_I2C_UCbuffersend[1] = tabcmd[0];
					m_I2C_UCbuffersend[2] = tabcmd[1];
					for (UInt32 i = 0; i < datalength; i++)
					{
						m_I2C_UCbuffersend[i + 3] = data[i];
					}
					m_I2C_UCbuffersendlength = (byte)(datalength + 3);
				}
			}

			// Polled after both locks are released, so the bus thread can take the task lock and
			// send the frame.
			while (m_I2C_UCbuffersendlength != 0)
			{
				System.Threading.Thread.Sleep(1);
			}

			return true;
		}

		/// <summary>
		/// Returns 255 after a failed read, 1 when nothing is waiting, 2 for a frame shorter than 2
		/// bytes, and 0 once a frame is handled. Every path leaves the received length at 0, so the
		/// bus thread can read again.
		/// </summary>
		public static byte UCrechandle()
		{
			UInt16 cmd;
			byte myreturn = 0;
			lock (m_I2C_UCTasklocker)
			{
				// no buffer available need to be recalled after ~ 2 5ms
				if (m_I2C_UCrecstatus == false)
				{
					m_I2C_UCrecstatus = true;
					m_I2C_UCbufferreceivedlength = 0;
					myreturn = 255;
				}

				if ((myreturn == 0) && (m_I2C_UCbufferreceivedlength == 0))
				{
					myreturn = 1;
				}
				if ((myreturn == 0) && (m_I2C_UCbufferreceivedlength < 2))
				{
					m_I2C_UCbufferreceivedlength = 0;
					myreturn = 2;
				}

				if (myreturn == 0)
				{
					cmd = BitConverter.ToUInt16(m_I2C_UCbufferrec,0);
					// Bytes 0–1 hold the command and the payload starts at byte 2. Commands
					// without a case are dropped, and the buffer is still cleared below.
					switch (cmd)
					{
						case I2C_UCCMD_SYSTEM_IHMRENEW:  //KEYS
							Ihm.ihm_keyboardactualize(m_I2C_UCbufferrec, m_I2C_UCbufferreceivedlength);
							break;
						case I2C_UCCMD_SYSTEM_VERSION:
							// Seven payload bytes are copied. The last one is kept as the type and
							// then replaced by 0 in version.
							Buffer.BlockCopy(m_I2C_UCbufferrec, 2, UC.version, 0, 7);
							UC.type = UC.version[6];
							UC.version[6] = 0;
							UC.versionenabled = true;
							break;
						case I2C_UCCMD_DALIINDATA:
							Dali.daliinrecframestore(m_I2C_UCbufferrec, m_I2C_UCbufferreceivedlength);
							break;
						case I2C_UCCMD_DALIOUT1TEST:
							Dali.daliout1_linkdefault = m_I2C_UCbufferrec[2];
							break;
						case I2C_UCCMD_DALIOUT1CHECK:
							Dali.daliout1_linkcheck = m_I2C_UCbufferrec[2];
							break;
						case I2C_UCCMD_DALIOUT1FRAME_ANSWER:
							Dali.daliout1recframestore(m_I2C_UCbufferrec, m_I2C_UCbufferreceivedlength);
							break;
						case I2C_UCCMD_DALIOUT2TEST:
							Dali.daliout2_linkdefault = m_I2C_UCbufferrec[2];
							break;
						case I2C_UCCMD_DALIOUT2CHECK:
							Dali.daliout2_linkcheck = m_I2C_UCbufferrec[2];
							break;
						case I2C_UCCMD_DALIOUT2FRAME_ANSWER:
							Dali.daliout2recframestore(m_I2C_UCbufferrec, m_I2C_UCbufferreceivedlength);
							break;

					}
					//clear buffer for availibility for next rec
					m_I2C_UCbufferreceivedlength = 0;
				}
			}
			return myreturn;

		}

		#endregion

		#region "to KNX"

		/// <summary>
		/// Precondition: length is at most myData.Length and 255. Holding the KNX caller lock, the
		/// method blocks until the bus thread has written the data.
		/// </summary>
		public static bool KNXsend(byte[] myData, byte length)
		{


			lock (m_I2C_KNXlocker)
			{
				//data copy
				lock (m_I2C_KNXTasklocker)
				{
					for (int i = 0; i < length; i++)
					{
						m_I2C_KNXbuffersend[i] = myData[i];
					}
					m_I2C_KNXbuffersendlength = length;
				}

				// Sleep(0) only yields, so the wait ends soon after the bus thread's pass.
				while (m_I2C_KNXbuffersendlength != 0)
				{
					System.Threading.Thread.Sleep(0);
				}
			}
			return true;
		}


		/// <summary>
		/// Returns the number of bytes copied, or -1 if lengthmax is larger than myData or the read
		/// failed. lengthmax must be nonzero, because a wanted length of 0 tells the bus thread
		/// there is nothing to read.
		/// </summary>
		public static int KNXrec(byte[] myData, byte lengthmax)
		{
			if (lengthmax > myData.Length)
			{
				return -1;
			}
			int messagelength;
			int messageindex;

			lock (m_I2C_KNXlocker)
			{
				//waiting data for rec 
				lock (m_I2C_KNXTasklocker)
				{
					m_I2C_KNXbufferrecwaitedlength = lengthmax;

				}
				// Ends once the bus thread sets either result field.
				while ((m_I2C_KNXrecerror == 0) && (m_I2C_KNXbufferreceivedlength == 0))
				{
					System.Threading.Thread.Sleep(0);
				}
				//data copy
				if (m_I2C_KNXrecerror == 0)
				{
					// On success the bus thread reports the wanted length, so this copies
					// lengthmax bytes; lengthmax 10 returns 10.
					if (lengthmax >= m_I2C_KNXbufferreceivedlength)
					{
						messagelength = m_I2C_KNXbufferreceivedlength;
					}
					else
					{
						messagelength = lengthmax;
					}
					for (messageindex = 0; messageindex < messagelength; messageindex++)
					{
						myData[messageindex] = m_I2C_KNXbufferrec[messageindex];
					}
				}
				else
				{
					messagelength = m_I2C_KNXrecerror;
				}
				// Both fields go back to zero, the state the next request's wait loop relies on.
				m_I2C_KNXbufferreceivedlength = 0;
				m_I2C_KNXrecerror = 0;
			}
			return messagelength;
		}
		#endregion


		#region "to RTC"

		/// <summary>
		/// Only the bus thread sends this buffer. The call returns once the bus thread clears the
		/// length, and it returns whether the write succeeded.
		/// </summary>
		public static bool RTCsend(byte[] myData, byte length)
		{
			bool sent;


			lock (m_I2C_RTClocker)
			{
				//data copy
				lock (m_I2C_RTCTasklocker)
				{
					for (int i = 0; i < length; i++)
					{
						m_I2C_RTCbuffersend[i] = myData[i];
					}
					m_I2C_RTCbuffersendlength = length;
				}

				while (m_I2C_RTCbuffersendlength != 0)
				{
					System.Threading.Thread.Sleep(0);
				}
				// Read only after the length is cleared, so it holds this write's result. The
				// outer lock stops another RTCsend from replacing it first.
				sent = m_I2C_RTCsendstatus;
			}
			return sent;
		}


		/// <summary>
		/// Works like KNXrec and also passes an offset. RTCrec(1, buf, 7) asks for 7 bytes from
		/// offset 1 and returns 7 or -1.
		/// </summary>
		public static int RTCrec(byte offset, byte[] myData, byte lengthmax)
		{
			if (lengthmax > myData.Length)
			{
				return -1;
			}
			int messagelength;
			int messageindex;

			lock (m_I2C_RTClocker)
			{
				//waiting data for rec 
				lock (m_I2C_RTCTasklocker)
				{
					// The offset is set under the same lock as the length, so the bus thread never
					// pairs a new length with an old offset.
					m_I2C_RTCbufferrecOffsetdata = offset;
					m_I2C_RTCbufferrecwaitedlength = lengthmax;

				}
				while ((m_I2C_RTCrecerror == 0) && (m_I2C_RTCbufferreceivedlength == 0))
				{
					System.Threading.Thread.Sleep(0);
				}
				//data copy
				if (m_I2C_RTCrecerror == 0)
				{
					if (lengthmax >= m_I2C_RTCbufferreceivedlength)
					{
						messagelength = m_I2C_RTCbufferreceivedlength;
					}
					else
					{
						messagelength = lengthmax;
					}
					for (messageindex = 0; messageindex < messagelength; messageindex++)
					{
						myData[messageindex] = m_I2C_RTCbufferrec[messageindex];
					}
				}
				else
				{
					messagelength = m_I2C_RTCrecerror;
				}
				m_I2C_RTCbufferreceivedlength = 0;
				m_I2C_RTCrecerror = 0;
			}
			return messagelength;
		}

		#endregion

	}
}
