/*
 * Int-backed share kinds; Special's 0x80000000 exceeds int.MaxValue, so it needs unchecked.
 */
using System;
using System.Xml.Serialization;

namespace Core.Win32
{
	[Flags] 
	public enum ShareType : int
	{ 
		Disk = 0,
		Printer = 1,
		Device = 2,
		IPC = 3,
		Special = unchecked((int)0x80000000) 	//(Special share reservation)
	}
}
