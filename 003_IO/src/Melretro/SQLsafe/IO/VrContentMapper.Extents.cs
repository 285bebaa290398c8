using System;

namespace Melretro.SQLsafe.IO
{
	public partial class VrContentMapper
	{
		/// <summary>
		/// Initial size of each file's temporary extent array; the array grows past it as needed.
		/// </summary>
		const long MapSize = 1024 * 1024;
	}
}
