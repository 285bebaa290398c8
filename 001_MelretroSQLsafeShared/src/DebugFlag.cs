/*
 * Bit flags choosing which debug output is on; Disabled, being zero, means none.
 */
using System;

namespace Melretro.SQLsafe.Shared
{
	[Flags]
	public enum DebugFlag : uint
	{
		Disabled = 0x000000,

		ServiceLevel1 = 0x00000001,

		ServiceLevel2 = 0x00000002,

		BackupServiceEngine = 0x00002000,
		BackupServiceIO = 0x00004000,

		MapGeneration = 0x00008000,

		XBladeLevel1 = 0x00010000,
		XBladeLevel2 = 0x00020000,
		/// <summary>
		/// Equals XBladeLevel1 | XBladeLevel2, so HasFlag(XBladeLevel3) holds only when both bits
		/// are set.
		/// </summary>
		XBladeLevel3 = 0x00030000,

		DriverTrace = 0x00040000,

		Backup_Destination = 0x00000010,
		ClusterExeShowCommand = 0x00000020,
		DEBUG_CM = 0x00000040,
		Methods = 0x00000100,
		Uninteresting = 0x00000400,

		/// <summary>
		/// Covers the low 16 bits, holding every flag except the XBlade and DriverTrace ones, which
		/// lie in the high 16.
		/// </summary>
		MASK_SERVICE = 0x0000FFFF,           //usemask for masking SQLsafe service
		MASK_XBLADE_AND_DRIVER = 0xFFFF0000, //usemask for masking dll, driver

		Everything = (ServiceLevel1 | ServiceLevel2 | BackupServiceEngine | BackupServiceIO | MapGeneration | XBladeLevel1 | XBladeLevel2 | XBladeLevel3 | DriverTrace |
		              Backup_Destination | ClusterExeShowCommand | DEBUG_CM | Methods | Uninteresting)

	}
}
