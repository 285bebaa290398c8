/*
 * Declares serializable, Int32-backed enumerations for a backup's type, its point-in-time stop
 * kind and its source.
 */
#region Imports
using System;
using System.IO;
#endregion

namespace Core.BackupInfo
{
	#region Enumerations
	
	[Serializable]
	public enum BackupType : Int32 
	{ 
		/// <summary>
		/// Unknown is at zero here and in the other two enums, so an unset field reads as Unknown.
		/// </summary>
		Unknown, 
		Full, 
		Diff, 
		Log, 
		File, 
		FileDiff, 
		Table, 
		Partial, 
		PartialDiff
	}
	
	[Serializable]
	public enum PointInTimeType : Int32
	{
		Unknown,
		StopAtDate,
		StopAtMark,
		StopAtMarkAfter,
		StopAtNamedMark,
		StopAtNamedMarkAfter,
		StopBeforeMark,
		StopBeforeMarkAfter,
		StopBeforeNamedMark,
		StopBeforeNamedMarkAfter
	}
	
	[Serializable]
	public enum BackupSource : Int32 
	{
		Unknown,
		Native,
		Melretro,
		Compressed
	}
	#endregion
}
