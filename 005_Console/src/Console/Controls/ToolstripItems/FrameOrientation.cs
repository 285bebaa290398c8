using System;
using System.Drawing.Imaging;

namespace Console.Controls.ToolstripItems
{
	#region Enumrations

	/// <summary>
	/// Type of orientation of the gif image
	/// </summary>
	public enum FrameOrientation
	{
		/// <summary>
		/// Horizontal alignment
		/// </summary>
		Horizontal,
		/// <summary>
		/// Vertical alignment
		/// </summary>
		Vertical
	}
	#endregion
}
