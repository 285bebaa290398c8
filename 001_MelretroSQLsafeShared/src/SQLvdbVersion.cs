namespace Melretro.SQLsafe.Shared
{
	using System;
	using System.Diagnostics;
	using System.Reflection;

	/// <summary>
	/// Provides static methods that return the version of the current application.
	/// </summary>
	public static class SQLvdbVersion
	{
		/// <summary>
		/// Returns the version of the current application from the currently assembly. If an exception is thrown while getting the assembly version 0.0.0.0 is returned.
		/// </summary>
		/// <returns>The version of the current application from the currently assembly or 0.0.0.0 if an exception is thrown while getting the assembly version.</returns>
		static Version GetVersion()
		{
			try
			{
				// GetEntryAssembly returns null when no managed entry point started the process,
				// for example under an unmanaged host. The resulting NullReferenceException is
				// caught below.
				Assembly assembly = Assembly.GetEntryAssembly();
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
				// Uses the file version resource of the entry executable, not its AssemblyVersion
				// attribute.
				return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
			}
			catch (Exception /* exc */)
			{
				// Swallow it.
			}

			return new Version(0, 0, 0, 0);
		}

		/// <summary>
		/// The current application version loaded from the currently assembly. If an exception is thrown while getting the assembly version 0.0.0.0 is the value for the current application version.
		/// </summary>
		public static readonly Version Current = GetVersion();
	}
}
