using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// One file of a database, as it is backed up or restored: its filegroup, logical name,
	/// physical name, and the physical name it is moved to on restore.
	/// </summary>
	[Serializable]
	public sealed class DatabaseFile
	{
		private readonly string logicalFilegroup;
		private string logicalFilename;
		private readonly string physicalFilename;
		private string movePhysicalFilename;
		private readonly DatabaseFileType type;

		#region Constructors

		/// <summary>
		/// Creates a database file that is not moved on restore.
		/// </summary>
		/// <param name="logicalFilegroup">Filegroup the file belongs to; empty or null for a log file.</param>
		/// <param name="logicalFilename">Logical name of the file.</param>
		/// <param name="physicalFilename">Physical name of the file.</param>
		/// <param name="type">Kind of file.</param>
		public DatabaseFile(string logicalFilegroup, string logicalFilename, string physicalFilename, DatabaseFileType type)
			: this(logicalFilegroup, logicalFilename, physicalFilename, null, type)
		{
		}

		/// <summary>
		/// Creates a database file with the physical name it is moved to on restore.
		/// </summary>
		/// <param name="logicalFilegroup">Filegroup the file belongs to; empty or null for a log file.</param>
		/// <param name="logicalFilename">Logical name of the file.</param>
		/// <param name="physicalFilename">Physical name of the file.</param>
		/// <param name="movePhysicalFilename">Physical name to restore the file to; null when not moved.</param>
		/// <param name="type">Kind of file.</param>
		public DatabaseFile(string logicalFilegroup, string logicalFilename, string physicalFilename, string movePhysicalFilename, DatabaseFileType type)
		{
			this.logicalFilegroup = logicalFilegroup;
			this.logicalFilename = logicalFilename;
			this.physicalFilename = physicalFilename;
			this.movePhysicalFilename = movePhysicalFilename;
			this.type = type;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the filegroup the file belongs to.
		/// </summary>
		public string LogicalFilegroup
		{
			get { return logicalFilegroup; }
		}

		/// <summary>
		/// Gets or sets the logical name of the file.
		/// </summary>
		public string LogicalFilename
		{
			get { return logicalFilename; }
			set { logicalFilename = value; }
		}

		/// <summary>
		/// Gets the physical name of the file.
		/// </summary>
		public string PhysicalFilename
		{
			get { return physicalFilename; }
		}

		/// <summary>
		/// Gets or sets the physical name the file is restored to (RESTORE ... MOVE); null when the
		/// file is not moved.
		/// </summary>
		public string MovePhysicalFilename
		{
			get { return movePhysicalFilename; }
			set { movePhysicalFilename = value; }
		}

		/// <summary>
		/// Gets the kind of file.
		/// </summary>
		public DatabaseFileType Type
		{
			get { return type; }
		}

		#endregion
	}
}
