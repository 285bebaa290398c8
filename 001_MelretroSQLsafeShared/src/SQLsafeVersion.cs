/*
 * Defines the product's release versions as constants and compares caller-supplied versions
 * against the running version. Static initializers run in textual order: Current comes from this
 * class's assembly, CurrentRepository from Current with its build replaced by a parsed shared
 * resource string, and ApplicationVersion from the entry assembly's file version. The Is* checks
 * compare only selected parts against Current or CurrentRepository. IsFeatureSupported maps each
 * feature to a release threshold or range. GetFriendlyVersionString formats a version for display,
 * reading build and revision differently from Callisto on.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Melretro.SQLsafe.Shared
{
	public static class SQLsafeVersion
	{
		public static readonly Version Ananke = new Version(4, 0, 0, 0);
		public static readonly Version Titan = new Version(4, 5, 0, 0);
		public static readonly Version Janus = new Version(4, 6, 0, 0);
		public static readonly Version Oberon = new Version(4, 7, 0, 0);
		public static readonly Version Europa = new Version(4, 8, 0, 0);
		public static readonly Version Io = new Version(4, 9, 0, 0);
		public static readonly Version Atlas = new Version(5, 0, 0, 0);
		public static readonly Version Leda = new Version(6, 0, 0, 0);
		public static readonly Version Charon = new Version(6, 1, 0, 0);
		public static readonly Version Charon2 = new Version(6, 2, 0, 0);
		public static readonly Version Charon3 = new Version(6, 3, 0, 0);
		/// <summary>
		/// After the 6.4 release we added the ability for service upgrades separate from full version upgrades.
		/// As a result we made our versions build.revision i.e. 6.4.0.1 and there for all respositories 
		/// are based on build.
		/// </summary>
		public static readonly Version Callisto = new Version(6, 4, 0, 0);
		/// <summary>
		/// After the 6.5 release we had to add the ability to remove the native compression and encryption.
		/// While a service upgrade it is a much much larger one than usual so we made it 6.6.
		/// </summary>
		public static readonly Version Hyperion = new Version(6, 5, 0, 0);
		public static readonly Version Hyperion2 = new Version(6, 6, 0, 0);
		public static readonly Version Hydra = new Version(7, 0, 0, 0);
		public static readonly Version Triton = new Version(7, 1, 0, 0);
		public static readonly Version Triton2 = new Version(7, 2, 0, 0);
		public static readonly Version Achelous = new Version(7, 3, 0, 0);
		public static readonly Version Amphitrite = new Version(7, 4, 0, 0);
		public static readonly Version Aphrodite = new Version(8, 0, 0, 0);
		public static readonly Version Athena = new Version(8, 2, 0, 0);
		public static readonly Version Apollo = new Version(8, 3, 0, 0);
		public static readonly Version Artemis = new Version(8, 4, 0, 0);
		public static readonly Version Elara = new Version(8, 5, 0, 0);
		public static readonly Version Saturn = new Version(8, 6, 0, 0);

		public const string CodeName = "Artemis";
		public const string Platform = "x64";
		/// <summary>
		/// These aliases depend on field order, because static fields initialize top to bottom; an
		/// alias placed above the field it copies would be null.
		/// </summary>
		public static readonly Version MinimumSupported = Ananke;
		public static readonly Version MinimumSupportedBackupPolicy = Amphitrite;
		public static readonly Version MinimumSupportedLogShipPolicy = Amphitrite;
		public static readonly Version MinimumSupportRestorePolicy = Amphitrite;
		public static readonly Version MinimumSupportedTSM = Callisto;
		public static readonly Version MinimumSupportedWindowsAzure = Apollo;
		public static readonly Version MinimumSupportedTSMStripes = Apollo;
		public static readonly Version MinimumSupportedVistualRestore = new Version(8, 4, 0, 0);
		/// <summary>
		/// This reads the version of the assembly that contains this class, not the entry
		/// assembly's, which is what ApplicationVersion uses.
		/// </summary>
		public static readonly Version Current = typeof(SQLsafeVersion).Assembly.GetName().Version;
		/// <summary>
		/// Current must already be set, so this field has to stay below it; a resource string that
		/// is not an integer makes Int32.Parse throw during type initialization.
		/// </summary>
		public static readonly Version CurrentRepository = BuildRepositoryVersion(Current, SharedResources.RepositoryVersionString);
		public static readonly Version CurrentArchive = new Version(7, 0, 0, 0);
		public static readonly Version ApplicationVersion = GetVersion();

		/// <summary>
		/// Only major and minor are compared, so 8.4.2.1500 counts as current when Current is
		/// 8.4.0.0.
		/// </summary>
		public static bool IsCurrent(Version version)
		{
			ArgumentHelper.AssertNotNull(version, "version");
			return ((Current.Major == version.Major) && (Current.Minor == version.Minor));
		}

		/// <summary>
		/// Build is compared too because the repository build comes from the resource string, while
		/// revision is ignored.
		/// </summary>
		public static bool IsCurrentRepository(Version version)
		{
			ArgumentHelper.AssertNotNull(version, "version");
			var release = CurrentRepository;
			return ((release.Major == version.Major) && (release.Minor == version.Minor) && (release.Build == version.Build));
		}

		public static bool IsPast(Version version)
		{
			ArgumentHelper.AssertNotNull(version, "version");
			return ((version.Major < Current.Major) ||
				((version.Major == Current.Major) && (version.Minor < Current.Minor))
				);
		}

		public static bool IsFuture(Version version)
		{
			ArgumentHelper.AssertNotNull(version, "version");
			return ((version.Major > Current.Major) ||
				((version.Major == Current.Major) && (version.Minor > Current.Minor))
				);
		}



		public static bool IsFeatureSupported(ProductFeature feature, Version version)
		{
			ArgumentHelper.AssertNotNull(version, "version");
			var release = new Version(version.Major, version.Minor, version.Build, 0);
			switch (feature)
			{
				case ProductFeature.Any:
					return (release >= MinimumSupported);
				case ProductFeature.UnlockEnterpriseTrial:
					return (release >= Leda);
				case ProductFeature.ObjectRecovery:
					// Both ends are inclusive, so 4.5 through 5.0 qualify and 6.0 does not.
					return (release >= Titan && release <= Atlas);
				case ProductFeature.WildcardDatabase:
				case ProductFeature.Mirroring:
				case ProductFeature.OperationSkipping:
				case ProductFeature.BackupServiceUpdatesDatabaseList:
					return release >= Oberon;
				case ProductFeature.Notifications:
				case ProductFeature.ServiceSystemMetrics:
					return (release >= Europa);
				case ProductFeature.LogShipping:
				case ProductFeature.FIPSCompliantEncryption:
					return (release >= Atlas);
				case ProductFeature.PreLedaCompressionEncryption:
					// This is the only case that is true for old releases and false from 6.0 on.
					return (release < Leda);
				case ProductFeature.AutomaticCompressionThreadSetting:
				case ProductFeature.CrossBlade:
				case ProductFeature.BackupNetworkRetry:
					return (release >= Leda);
				case ProductFeature.FqdnCompatibility:
				case ProductFeature.NonTrustedCommunication:
				case ProductFeature.AncillaryFileGrooming:
				case ProductFeature.KeepReplicationSettings:
                case ProductFeature.BackupLogWithStandyOrNoRecovery:
					return (release >= Callisto);
				case ProductFeature.RestoreNetworkRetry:
				case ProductFeature.RestoreLast:
                case ProductFeature.EncryptedTSMPassword:
					return (release >= Hyperion);
				case ProductFeature.TSMServerAddressAndPort:
				case ProductFeature.VdiFilterBackupEngine:
					return (release >= Hyperion2);
				case ProductFeature.InstantRestore:
				case ProductFeature.AdvancedDebugging:
					return (release >= Hydra);
				case ProductFeature.ClusteredFilterService:
					return (release >= Triton);
				case ProductFeature.VirtualDatabase:
					return (release >= Achelous);
				case ProductFeature.ManagementServiceLicensing:
					return (release >= Achelous);
				case ProductFeature.BackupFileType:
					return (release >= Artemis);
                case ProductFeature.DownloadFileFromCloud:
                    return (release >= Saturn);
                case ProductFeature.TemporaryDownloadLocation:
                    return (release >= Saturn);
                case ProductFeature.PartSize:
                    return (release >= Saturn);
                case ProductFeature.ObjectLevelRecovery:
					// With a strict comparison, 8.6.1.x or any later minor qualifies, but 8.6.0.x
					// does not.
					return (release > Saturn);
				case ProductFeature.VirtualDatabase_:
					return (release > Saturn);
				default:
					// Features not listed here are reported as unsupported for every version.
					return false;
			}
		}

		/// <summary>
		/// A null version gives "Unknown"; otherwise only major and minor are kept, so 8.4.2.1500
		/// gives "8.4".
		/// </summary>
		public static string GetMajorMinorString(Version version)
		{
			if (version == null)
				return "Unknown";
			return version.ToString(2);
		}

		private static Version BuildRepositoryVersion(Version release, string repositoryVersionString)
		{
			// The revision is kept from the release, so Current 8.4.0.1234 with a resource string
			// of "2" gives 8.4.2.1234.
			return new Version(release.Major, release.Minor, Int32.Parse(repositoryVersionString), release.Revision);
		}

		private static Version GetVersion()
		{
			try
			{
				var entryAssembly = Assembly.GetEntryAssembly();
				var fileVersionInfo = FileVersionInfo.GetVersionInfo(entryAssembly.Location);
				// The four parts come from the file version resource, which can differ from the
				// assembly version used for Current.
				return new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
			}
			catch (Exception)
			{
				return new Version(0, 0, 0, 0);
			}
		}

		/// <summary>
		/// Build a standard version string.
		/// </summary>
		/// <param name="version">The complete product version like '1.0.2001.1'</param>
		/// <param name="is64bit">If the supplied version is 64 bit.</param>
		/// <returns>A simplified version string like '1.0 (Build 2001: 64-bit)'</returns>
		public static string GetFriendlyVersionString(Version version, bool? is64bit, bool isFilterAvailable)
		{
			// The pieces are appended in a fixed order: major.minor, an optional service pack, an
			// optional InstantRestore note, then the build and bitness in parentheses.
			var str = new StringBuilder();
			str.Append(version.Major);
			str.Append(".");

			str.Append(version.Minor);
			// The comparison uses all four parts. For example, 8.4.2.1500 on 64-bit without the
			// filter gives "8.4 SP2 (Build 1500: 64-bit)", while 8.4.0.1500 gives no SP part.
			if (version >= Callisto && version.Build > 0)
			{
				//From the 6.4 release on, the service pack is the value of the build number and the revision is the real version
				str.Append(" SP");

				str.Append(version.Build);
			}
			// The note goes before the parenthesis, so the result reads like "8.4 SP2 with
			// InstantRestore (Build 1500)".
			if (isFilterAvailable)
			{
				str.Append(" with InstantRestore");
			}

			str.Append(" (Build ");
			if (version >= Callisto)
			{
				//From the 6.4 release on, the service pack is the value of the build number and the revision is the real version
				str.Append(version.Revision);
			}
			else
			{
				// Older versions show their build, so 6.3.2001.0 becomes "6.3 (Build 2001)".
				str.Append(version.Build);
			}

			// A null value leaves out the bitness, and the parenthesis closes right after the
			// build number.
			if (is64bit != null)
			{
				if ((bool)is64bit)
					str.Append(": 64-bit");
				else
					str.Append(": 32-bit");
			}

			str.Append(")");
			return str.ToString();
		}
	}
}
