using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Console.Controls.Animation
{
	#region Delegates

	/// <summary>
	/// Thread delegate to animate the gif image
	/// </summary>
    /// <param name="animImage"></param>
    /// <param name="frameChange"></param>
	internal delegate void RunAnimate(Image animImage, EventHandler frameChange);

	#endregion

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
