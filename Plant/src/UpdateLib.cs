/*
 * Declares the status constants and native entry points of an update library: init, deinit, and
 * saving or clearing a registry. The constants run from 0 for success to 24, and every extern
 * returns an Int32. There is no managed logic here, so callers use the externs directly and read
 * the status themselves.
 */
using System;
using System.Runtime.InteropServices;


namespace Plant
{
	public class UpdateLib
	{
		const int UDL_SUCCESS = 0;
		const int UDL_ERROR = 1;
		const int UDL_USER_ABORT = 2;
		const int UDL_NOT_INITIALIZED = 3;
		const int UDL_HW_NOT_SUPPORTED = 4;
		const int UDL_INVALID_FILE_PATH = 5;
		const int UDL_INVALID_BIN_FILE = 6;
		const int UDL_INVALID_FILE_VERSION = 7;
		const int UDL_FILE_WRITE_ERROR = 8;
		const int UDL_INSUFFICIENT_MEMORY = 9;
		const int UDL_RANGE_VERIFICATION_FAILED = 10;
		const int UDL_REGION_NOT_FOUND = 11;
		const int UDL_REGION_INVALID = 12;
		const int UDL_FLASH_INIT_ERROR = 13;
		const int UDL_FLASH_READ_ERROR = 14;
		const int UDL_FLASH_WRITE_ERROR = 15;
		const int UDL_FLASH_ERASE_ERROR = 16;
		const int UDL_CRC_ERROR=  17;
		const int UDL_WRITE_VERIFICATION_FAILED = 18;
		const int UDL_FILE_SYSTEM_ERROR = 19;
		const int UDL_FILE_SYSTEM_DRIVER_LOAD_ERROR	= 20;
		const int UDL_FILE_SYSTEM_FORMATING_ERROR = 21;
		const int UDL_CPLD_NOT_FOUND = 22;
		const int UDL_CPLD_READ_WRITE_ERROR = 23;
		const int UDL_DISMOUNT_ERROR = 24;

		[DllImport("UpdateLib.dll", EntryPoint = "UDLInit")]
		public static extern Int32 UDLInit();

		[DllImport("UpdateLib.dll", EntryPoint = "UDLDeInit")]
		public static extern Int32 UDLDeInit();

		/// <summary>
		/// Both UDLDeInit overloads bind the same native entry point; this one also passes a regID.
		/// </summary>
		[DllImport("UpdateLib.dll", EntryPoint = "UDLDeInit")]
		public static extern Int32 UDLDeInit(Int32 regID);

		[DllImport("UpdateLib.dll", EntryPoint = "UDLSaveRegistry")]
		public static extern Int32 UDLSaveRegistry();

		/// <summary>
		/// Private, so only this class can call it.
		/// </summary>
		[DllImport("UpdateLib.dll", EntryPoint = "UDLClearRegistry")]
		private static extern Int32 UDLClearRegistry();

	}
}
