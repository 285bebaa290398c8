using System.ComponentModel;

namespace Melretro.SQLsafe.Shared {
	/// <summary>
	/// Enumeration of the available byte size units.
	/// </summary>
	public enum ByteSizeUnit : ulong {

		/// <summary>
		/// Unsupported unit value.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		Unsupported = 0,

		/// <summary>
		/// Byte.
		/// </summary>
		Byte = 1,

		/// <summary>
		/// SI Kilobyte.
		/// </summary>
		Kilobyte = 1000,

		/// <summary>
		/// IEC Kibibyte.
		/// </summary>
		Kibibyte = 1024,

		/// <summary>
		/// SI Megabyte.
		/// </summary>
		Megabyte = 1000 * Kilobyte,

		/// <summary>
		/// IEC Mebibyte.
		/// </summary>
		Mebibyte = 1024 * Kibibyte,

		/// <summary>
		/// SI Gigabyte.
		/// </summary>
		Gigabyte = 1000 * Megabyte,

		/// <summary>
		/// IEC Gibibyte.
		/// </summary>
		Gibibyte = 1024 * Mebibyte,

		/// <summary>
		/// SI Terabyte.
		/// </summary>
		Terabyte = 1000 * Gigabyte,

		/// <summary>
		/// IEC Tebibyte.
		/// </summary>
		Tebibyte = 1024 * Gibibyte,

		/// <summary>
		/// SI Petabyte.
		/// </summary>
		Petabyte = 1000 * Terabyte,

		/// <summary>
		/// IEC Pebibyte.
		/// </summary>
		Pebibyte = 1024 * Tebibyte,

		/// <summary>
		/// SI Exabyte.
		/// </summary>
		Exabyte = 1000 * Petabyte,

		/// <summary>
		/// IEC Exbibyte.
		/// </summary>
		Exbibyte = 1024 * Pebibyte

	};

}
