/*
 * Bit flags for a database's state that combine with bitwise OR; Online is zero, so it means no
 * bit is set and HasFlag(Online) is true for any value.
 */
using System;

namespace Melretro.SQLsafe.Shared {

	[Flags]
	public enum DatabaseStatus {
		Online = 0,
		AutoClose = 1,
		/// <summary>
		/// Each Undocumented name carries its bit position counted from one: Undocumented14 is 1
		/// &lt;&lt; 13.
		/// </summary>
		Undocumented2 = 1 << 1,
		SelectInto_BulkCopy = 1 << 2,
		TruncateLogOnCheckPoint = 1 << 3,
		TornPageDetection = 1 << 4,
		Loading = 1 << 5,
		RecoveryPending = 1 << 6,
		Recovering = 1 << 7,
		Suspect = 1 << 8,
		Offline = 1 << 9,
		ReadOnly = 1 << 10,
		DboUseOnly = 1 << 11,
		SingleUser = 1 << 12,
		Undocumented14 = 1 << 13,
		Undocumented15 = 1 << 14,
		EmergencyMode = 1 << 15,
		Undocumented17 = 1 << 16,
		Undocumented18 = 1 << 17,
		Undocumented19 = 1 << 18,
		Undocumented20 = 1 << 19,
		Undocumented21 = 1 << 20,
		Standby = 1 << 21,
		AutoShrink = 1 << 22,
		Undocumented24 = 1 << 23,
		Undocumented25 = 1 << 24,
		Undocumented26 = 1 << 25,
		Undocumented27 = 1 << 26,
		Undocumented28 = 1 << 27,
		Undocumented29 = 1 << 28,
		Undocumented30 = 1 << 29,
		CleanlyShutdown = 1 << 30,
		/// <summary>
		/// Set when the status could not be read; no other bit is set with it.
		/// </summary>
		DATABASE_UNKNOWN = 1 << 31
	}
}
