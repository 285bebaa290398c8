/*
 * Turns a parsed command line into an operation configuration object. TryCreateConfig picks a
 * backup, restore, instant-restore or verify config type from the action argument, then hands the
 * object to a PopulateConfig overload chosen by the cast it applies. Each typed overload first
 * runs the shared private PopulateConfig, which fills connection, authentication, encryption,
 * storage and cloud settings, and then adds options of its own kind. For instant-restore configs
 * the argument list is split into backup-set groups and the shared step runs once per group. Later
 * handlers can overwrite fields set by earlier ones, so the order of the ProcessFirst calls
 * decides which option wins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Enums;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
	/// <summary>
	/// Holds no state of its own; every method works only on the config and argument collection
	/// passed in.
	/// </summary>
	public static class OperationConfigHelper
	{
		/// <summary>
		/// Matches the action argument's name against groups of action names in order, and returns
		/// false with a null config when none match. The cast on each PopulateConfig call picks the
		/// overload at compile time: BackupOperationConfig reaches the backup overload and the
		/// other types reach the public restore overload. The created object must therefore derive
		/// from the cast type, or the cast throws InvalidCastException.
		/// </summary>
		public static bool TryCreateConfig(CommandLineArgument actionArg, CommandLineArgumentCollection allArgs, out OperationConfig config)
		{
			if (actionArg.Name.AnyMatch(new string[] { CliOption.BackupAction.Name, CliOption.LogShipBackupAction.Name }))
			{
				config = new BackupOperationConfig();
				OperationConfigHelper.PopulateConfig((BackupOperationConfig)config, actionArg, allArgs);
				return true;
			}
			if (actionArg.Name.AnyMatch(new string[] { CliOption.RestoreAction.Name, CliOption.LogShipRestoreAction.Name, CliOption.RestoreLastAction.Name }))
			{
				// Instant takes precedence over Virtual. With Instant present, Virtual is not
				// checked. With only Virtual, an InstantRestoreOperationConfig(true) is made. With
				// neither, a plain RestoreOperationConfig is made.
				OperationConfig instantRestoreOperationConfig;
				if (!allArgs.Contains(CliOption.Instant))
				{
					instantRestoreOperationConfig = (!allArgs.Contains(CliOption.Virtual) ? new RestoreOperationConfig() : new InstantRestoreOperationConfig(true));
				}
				else
				{
					instantRestoreOperationConfig = new InstantRestoreOperationConfig(false);
				}
				config = instantRestoreOperationConfig;
				OperationConfigHelper.PopulateConfig((RestoreOperationConfig)config, actionArg, allArgs);
				return true;
			}
			if (actionArg.Name.AnyMatch(new string[] { CliOption.InstantRestoreAction.Name }))
			{
				config = new InstantRestoreOperationConfig(false);
				OperationConfigHelper.PopulateConfig((RestoreOperationConfig)config, actionArg, allArgs);
				return true;
			}
			if (actionArg.Name.AnyMatch(new string[] { CliOption.CreateAction.Name }))
			{
				config = new InstantRestoreOperationConfig(true);
				OperationConfigHelper.PopulateConfig((RestoreOperationConfig)config, actionArg, allArgs);
				return true;
			}
			if (actionArg.Name.AnyMatch(new string[] { CliOption.VerifyAction.Name }))
			{
				config = new VerifyOperationConfig();
				OperationConfigHelper.PopulateConfig((RestoreOperationConfig)config, actionArg, allArgs);
				return true;
			}
			if (actionArg.Name.AnyMatch(new string[] { CliOption.ObjectLevelRecoveryAction.Name }))
			{
				config = new InstantRestoreOperationConfig(true);
				OperationConfigHelper.PopulateConfig((RestoreOperationConfig)config, actionArg, allArgs);
				return true;
			}
			// For an unrecognized action the caller gets false and a null config.
			config = null;
			return false;
		}

		/// <summary>
		/// Fills the fields common to all operation kinds. For instant restores it runs once per
		/// backup-set collection against the same object, so steps that look at AdditionalMediaSets
		/// see media sets added by earlier passes as well as by the Diff and Log handlers in the
		/// current pass.
		/// </summary>
		private static void PopulateConfig(OperationConfig config, CommandLineArgument actionArg, CommandLineArgumentCollection allArgs)
		{
			ArgumentHelper.AssertNotNull<OperationConfig>(config, "config");
			ArgumentHelper.AssertNotNull<CommandLineArgument>(actionArg, "actionArg");
			ArgumentHelper.AssertNotNull<CommandLineArgumentCollection>(allArgs, "allArgs");
			if (config == null)
			{
				return;
			}
			allArgs.ProcessFirst(CliOption.Server, (CommandLineArgument arg) => config.HostName = arg.Value);
			allArgs.ProcessFirst(CliOption.InstanceName, (CommandLineArgument arg) => config.InstanceName = arg.Value);
			// If ProcessFirst returns false because no DatabaseName option was handled, the action
			// argument's own value is taken as the database name.
			if (!allArgs.ProcessFirst(CliOption.DatabaseName, (CommandLineArgument arg) => config.DatabaseName = arg.Value) && config != null)
			{
				config.DatabaseName = actionArg.Value;
			}
			allArgs.ProcessFirst(CliOption.NoStatus, (CommandLineArgument param0) => config.SendStatus = false);
			// ProcessAll handles every MailTo argument. Each of its values may hold several
			// recipients separated by ';' or ','. The pieces are trimmed and empty ones are
			// dropped, so a value "one; two,," adds two entries.
			allArgs.ProcessAll(CliOption.MailTo, delegate(CommandLineArgument arg)
			{
				foreach (string str in arg.Values)
				{
					string[] strArrays = str.Split(new char[] { ';', ',' });
					for (int i = 0; i < strArrays.Length; i++)
					{
						strArrays[i] = strArrays[i].Trim();
						if (strArrays[i].Length > 0)
						{
							config.MailTo.Add(strArrays[i]);
						}
					}
				}
			});
			// new Guid throws FormatException when the value is not GUID text, and nothing here
			// catches it.
			allArgs.ProcessFirst(CliOption.Policy, (CommandLineArgument arg) => config.PolicyGuid = new Guid(arg.Value));
			// SQL authentication is applied before Windows authentication. The two helpers write
			// separate fields.
			OperationConfigHelper.SetSqlAuthOptions(config, allArgs);
			OperationConfigHelper.SetWindowsAuthOptions(config, allArgs);
			// For instant restores, a Diff or Log option in the current collection adds a new
			// media set. The later "last media set" branches in this method (backup set index,
			// password, restore password, striped files) then target that media set instead of the
			// top-level config. If both options are present, they target the Log one, because it
			// is added second.
			if (config is InstantRestoreOperationConfig)
			{
				allArgs.ProcessFirst(CliOption.Diff, (CommandLineArgument arg) => ((InstantRestoreOperationConfig)config).AdditionalMediaSets.Add(new MediaSetInfo(arg.Value)));
			}
			if (config is InstantRestoreOperationConfig)
			{
				allArgs.ProcessFirst(CliOption.Log, (CommandLineArgument arg) => ((InstantRestoreOperationConfig)config).AdditionalMediaSets.Add(new MediaSetInfo(arg.Value)));
			}
			// The last value of the action argument is the default backup filename. For example,
			// an action with values db and path yields path. A BackupLocation option, handled
			// next, overrides it.
			if (actionArg.Values.Count > 0)
			{
				config.BackupFilename = actionArg.Values[actionArg.Values.Count - 1];
			}
			// For any action other than RestoreLastAction, BackupLocation becomes a log-shipping
			// folder and forces the Log backup type. RestoreLastAction instead flags a
			// restore-policy operation. The BackupType option is handled after this and can still
			// change BackupType.
			allArgs.ProcessFirst(CliOption.BackupLocation, delegate(CommandLineArgument arg)
			{
				config.BackupFilename = arg.Value;
				if (actionArg.Name != CliOption.RestoreLastAction)
				{
					config.IsLogShippingOperation = true;
					config.BackupType = BackupType.Log;
					config.LogShippingFolder = arg.Value;
					return;
				}
				config.IsRestorePolicyOperation = true;
			});
			// A non-numeric BackupSet falls back to index 1. When no media set exists, this branch
			// casts config to CommonRestoreOperationConfig, so it relies on config being of that
			// type.
			allArgs.ProcessFirst(CliOption.BackupSet, delegate(CommandLineArgument arg)
			{
				int num;
				if (!int.TryParse(arg.Value, out num))
				{
					num = 1;
				}
				if (config is InstantRestoreOperationConfig && ((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count > 0)
				{
					((InstantRestoreOperationConfig)config).AdditionalMediaSets[((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count - 1].BackupSetIndex = num;
					return;
				}
				((CommonRestoreOperationConfig)config).BackupSetIndex = num;
			});
			// Unrecognized BackupType values fall back to Full.
			allArgs.ProcessFirst(CliOption.BackupType, delegate(CommandLineArgument arg)
			{
				if (arg.Value.AnyMatch(CliOption.BackupType_Full))
				{
					config.BackupType = BackupType.Full;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupType_Diff))
				{
					config.BackupType = BackupType.Differential;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupType_Log))
				{
					config.BackupType = BackupType.Log;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupType_File))
				{
					config.BackupType = BackupType.File;
					return;
				}
				config.BackupType = BackupType.Full;
			});
			// A plain Password goes to the last media set when one exists. The encrypted variants
			// are processed later and overwrite EncryptionPrivateKey, so an encrypted password
			// wins over a plain one when both are given.
			allArgs.ProcessFirst(CliOption.Password, delegate(CommandLineArgument arg)
			{
				if (config is InstantRestoreOperationConfig && ((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count > 0)
				{
					((InstantRestoreOperationConfig)config).AdditionalMediaSets[((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count - 1].EncryptionPrivateKey = arg.Value;
					return;
				}
				config.EncryptionPrivateKey = arg.Value;
			});
			// EncryptedPassword is decoded with QuickDecrypt and written to the top-level key even
			// when a media set exists. Errors from the decode are not caught here.
			allArgs.ProcessFirst(CliOption.EncryptedPassword, (CommandLineArgument arg) => config.EncryptionPrivateKey = EncryptionHelper.QuickDecrypt(arg.Value));
			// A decryption failure is caught and ignored, which leaves any key set by earlier
			// options unchanged. This handler also writes only the top-level key.
			allArgs.ProcessFirst(CliOption.EncryptedBackupPassword, delegate(CommandLineArgument arg)
			{
				try
				{
					config.EncryptionPrivateKey = EncryptionHelper.DecryptBackupPassword(arg.Value);
				}
				catch
				{
				}
			});
			// Uses the same media-set routing as Password. A decryption failure is ignored and
			// leaves the earlier key in place.
			allArgs.ProcessFirst(CliOption.EncryptedRestorePassword, delegate(CommandLineArgument arg)
			{
				try
				{
					if (config is InstantRestoreOperationConfig && ((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count > 0)
					{
						((InstantRestoreOperationConfig)config).AdditionalMediaSets[((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count - 1].EncryptionPrivateKey = EncryptionHelper.DecryptRestorePassword(arg.Value);
					}
					else
					{
						config.EncryptionPrivateKey = EncryptionHelper.DecryptRestorePassword(arg.Value);
					}
				}
				catch
				{
				}
			});
			// Unrecognized encryption names map to EncryptionType.None.
			allArgs.ProcessFirst(CliOption.EncryptionType, delegate(CommandLineArgument arg)
			{
				if (arg.Value.AnyMatch(CliOption.EncryptionType_DES))
				{
					config.EncryptionType = EncryptionType.DES_56_CAPI;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.EncryptionType_RC2))
				{
					config.EncryptionType = EncryptionType.RC2_40_CAPI;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.EncryptionType_Rijndael))
				{
					config.EncryptionType = EncryptionType.AES_128_CAPI;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.EncryptionType_TripleDES))
				{
					config.EncryptionType = EncryptionType.TripleDES_CAPI;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.EncryptionType_AES_FIPS))
				{
					config.EncryptionType = EncryptionType.AES_128_CAPI_ATLAS;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.EncryptionType_AES_128))
				{
					config.EncryptionType = EncryptionType.AES_128_SAFE;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.EncryptionType_AES_256))
				{
					config.EncryptionType = EncryptionType.AES_256_SAFE;
					return;
				}
				config.EncryptionType = EncryptionType.None;
			});
			// Unrecognized values map to EncryptionOptionType.None.
			allArgs.ProcessFirst(CliOption.EncryptionOptionType, delegate(CommandLineArgument arg)
			{
				if (arg.Value.AnyMatch(CliOption.EncryptionOptionTypeServerAsymmetricKey))
				{
					config.EncryptionOptionType = EncryptionOptionType.ServerAsymmetricKey;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.EncryptionOptionTypeServerCertificate))
				{
					config.EncryptionOptionType = EncryptionOptionType.ServerCertificate;
					return;
				}
				config.EncryptionOptionType = EncryptionOptionType.None;
			});
			// A null value stores an empty string, so EncryptionOptionName is not null whenever
			// this option is handled.
			allArgs.ProcessFirst(CliOption.EncryptionOptionName, delegate(CommandLineArgument arg)
			{
				if (!ArgumentHelper.AreEqual<string>(arg.Value, null))
				{
					config.EncryptionOptionName = arg.Value;
					return;
				}
				config.EncryptionOptionName = string.Empty;
			});
			allArgs.ProcessFirst(CliOption.IncludeLogins, (CommandLineArgument param0) => config.IncludeLogins = true);
			allArgs.ProcessFirst(CliOption.ReportTLog, (CommandLineArgument param0) => config.ReportTLog = true);
			// The thread count applies only to configs that implement IVirtualDeviceConfig. A
			// number is stored as given, the Threads_Auto keyword stores 0, and any other text
			// leaves the count unchanged.
			if (config is IVirtualDeviceConfig)
			{
				allArgs.ProcessFirst(CliOption.Threads, delegate(CommandLineArgument arg)
				{
					int num;
					if (int.TryParse(arg.Value, out num))
					{
						((IVirtualDeviceConfig)config).NumberOfVirtualDevices = num;
						return;
					}
					if (arg.Value.AnyMatch(CliOption.Threads_Auto))
					{
						((IVirtualDeviceConfig)config).NumberOfVirtualDevices = 0;
					}
				});
			}
			// Unrecognized recovery modes fall back to NoRecovery.
			allArgs.ProcessFirst(CliOption.RecoveryMode, delegate(CommandLineArgument arg)
			{
				if (arg.Value.AnyMatch(CliOption.RecoveryMode_NoRecovery))
				{
					config.RecoveryMode = RecoveryMode.NoRecovery;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.RecoveryMode_Recovery))
				{
					config.RecoveryMode = RecoveryMode.Recovery;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.RecoveryMode_Standby))
				{
					config.RecoveryMode = RecoveryMode.Standby;
					return;
				}
				config.RecoveryMode = RecoveryMode.NoRecovery;
			});
			allArgs.ProcessFirst(CliOption.Checksum, (CommandLineArgument param0) => config.SqlChecksum = true);
			allArgs.ProcessFirst(CliOption.ContinueAfterError, (CommandLineArgument param0) => config.SqlContinueAfterError = true);
			allArgs.ProcessFirst(CliOption.ReadWriteFileGroups, (CommandLineArgument param0) => config.SqlReadWriteFilegroups = true);
			// TSM options go into the StorageConfigOptions dictionary. StorageProvider is then set
			// to TSM on every call, whichever StorageType is chosen below.
			OperationConfigHelper.SetTsmOptions(config.StorageConfigOptions, allArgs);
			config.StorageProvider = StorageDeviceProvider.TSM;
			// A backup filename matching the Tsm keyword means tape storage: the filename is
			// cleared and cross-blade is switched off. The VDB option handled later can still
			// switch it back on. Otherwise storage is disk unless a cloud bucket or Azure
			// container argument is present. Azure is checked last, so it wins when both are
			// present.
			if (config.BackupFilename.AnyMatch(new string[] { CliOption.Tsm }))
			{
				config.StorageType = StorageDevice.Tape;
				config.BackupFilename = null;
				config.CrossBladeEnabled = false;
			}
			else
			{
				config.StorageType = StorageDevice.Disk;
				// Presence is tested by argument name only, ignoring case under the current
				// culture; the argument's value is not consulted.
				if (allArgs.ToList<CommandLineArgument>().Exists((CommandLineArgument a) => a.Name.Equals(CliOption.CloudBucketName, StringComparison.CurrentCultureIgnoreCase)))
				{
					config.StorageType = StorageDevice.Cloud;
					config.BackupDestinationType = BackupDestinationType.Cloud;
				}
				if (allArgs.ToList<CommandLineArgument>().Exists((CommandLineArgument a) => a.Name.Equals(CliOption.AzureContainerName, StringComparison.CurrentCultureIgnoreCase)))
				{
					config.StorageType = StorageDevice.Azure;
					config.BackupDestinationType = BackupDestinationType.AzureBlob;
				}
			}
			// Every BackupFile and AdditionalBackupFile argument is visited in collection order.
			// When a media set exists, only arg.Value is added to that media set. Without one, all
			// of the argument's values are appended to config.StripedBackupFiles.
			foreach (CommandLineArgument commandLineArgument in allArgs)
			{
				if (!CliOption.AdditionalBackupFile.IsMatch(commandLineArgument.Name, false) && !CliOption.BackupFile.IsMatch(commandLineArgument.Name, false))
				{
					continue;
				}
				if (config is InstantRestoreOperationConfig && ((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count > 0)
				{
					((InstantRestoreOperationConfig)config).AdditionalMediaSets[((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count - 1].StripedBackupFiles.Add(commandLineArgument.Value);
				}
				else
				{
					config.StripedBackupFiles.AddRange(commandLineArgument.Values);
				}
			}
			// TsmLowLevel arguments follow the same routing: into the last media set's
			// StripedBackupFiles, or all values into TsmStripedLowLevels. SetTsmOptions above also
			// wrote them into the options dictionary.
			foreach (CommandLineArgument commandLineArgument1 in allArgs)
			{
				if (!CliOption.TsmLowLevel.IsMatch(commandLineArgument1.Name, false))
				{
					continue;
				}
				if (config is InstantRestoreOperationConfig && ((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count > 0)
				{
					((InstantRestoreOperationConfig)config).AdditionalMediaSets[((InstantRestoreOperationConfig)config).AdditionalMediaSets.Count - 1].StripedBackupFiles.Add(commandLineArgument1.Value);
				}
				else
				{
					config.TsmStripedLowLevels.AddRange(commandLineArgument1.Values);
				}
			}
			allArgs.ProcessFirst(CliOption.UndoFile, (CommandLineArgument arg) => config.UndoFilename = arg.Value);
			// Only the first value is read, lowercased: 'off' disables cross-blade, 'on' enables
			// it, and anything else leaves the current setting, including the false set for tape
			// above.
			allArgs.ProcessFirst(CliOption.VDB, delegate(CommandLineArgument arg)
			{
				string lower = null;
				lower = arg.Values[0].ToLower();
				if (!string.IsNullOrEmpty(lower))
				{
					string str = lower;
					if (str != null)
					{
						if (!(str == "off"))
						{
							if (str != "on")
							{
								return;
							}
						}
						else
						{
							config.CrossBladeEnabled = false;
							return;
						}
						config.CrossBladeEnabled = true;
					}
				}
			});
			if (config is InstantRestoreOperationConfig)
			{
				allArgs.ProcessFirst(CliOption.NoChecksum, (CommandLineArgument param0) => ((InstantRestoreOperationConfig)config).NoChecksum = true);
			}
			// Fresh CloudConfig and AzureConfig objects are created on every call. In a multi-pass
			// instant restore their settings therefore reflect only the last collection processed.
			config.CloudConfig = new CloudConfig();
			allArgs.ProcessFirst(CliOption.CloudBucketName, (CommandLineArgument arg) => config.CloudConfig.BucketName = arg.Value);
			allArgs.ProcessFirst(CliOption.CloudRegion, (CommandLineArgument arg) => config.CloudConfig.RegionEndpointName = arg.Value);
			allArgs.ProcessFirst(CliOption.CloudStorageClass, (CommandLineArgument arg) => config.CloudConfig.StorageClass = arg.Value);
			// Access and secret keys arrive encoded and go through QuickDecrypt. Unlike the
			// password handlers, failures here are not caught.
			allArgs.ProcessFirst(CliOption.CloudAccessKey, (CommandLineArgument arg) => config.CloudConfig.AccessKey = EncryptionHelper.QuickDecrypt(arg.Value));
			allArgs.ProcessFirst(CliOption.CloudSecretKey, (CommandLineArgument arg) => config.CloudConfig.SecretKey = EncryptionHelper.QuickDecrypt(arg.Value));
			// int.Parse throws on non-numeric sizes. PartSize is applied both here and to the
			// Azure settings below.
			allArgs.ProcessFirst(CliOption.CloudFileSize, (CommandLineArgument arg) => config.CloudConfig.FileSize = int.Parse(arg.Value));
			allArgs.ProcessFirst(CliOption.PartSize, (CommandLineArgument arg) => config.CloudConfig.PartSizeText = int.Parse(arg.Value));
			config.AzureConfig = new AzureConfig();
			allArgs.ProcessFirst(CliOption.AzureContainerName, (CommandLineArgument arg) => config.AzureConfig.ContainerName = arg.Value);
			allArgs.ProcessFirst(CliOption.AzureFileName, (CommandLineArgument arg) => config.AzureConfig.FileName = arg.Value);
			allArgs.ProcessFirst(CliOption.AzureStorageAccountName, (CommandLineArgument arg) => config.AzureConfig.StorageAccount = arg.Value);
			allArgs.ProcessFirst(CliOption.AzureAccessKey, (CommandLineArgument arg) => config.AzureConfig.AccessKey = EncryptionHelper.QuickDecrypt(arg.Value));
			// Blank or whitespace values default the sector type to 'Public' and the auth type to
			// 'SAS'.
			allArgs.ProcessFirst(CliOption.AzureSectorType, (CommandLineArgument arg) => config.AzureConfig.SectorType = string.IsNullOrWhiteSpace(arg.Value) ? "Public" : arg.Value);
			allArgs.ProcessFirst(CliOption.AzureAuthType, (CommandLineArgument arg) => config.AzureConfig.AuthType = string.IsNullOrWhiteSpace(arg.Value) ? "SAS" : arg.Value);
			allArgs.ProcessFirst(CliOption.AzureSasToken, (CommandLineArgument arg) => config.AzureConfig.SasToken = EncryptionHelper.QuickDecrypt(arg.Value));
			allArgs.ProcessFirst(CliOption.PartSize, (CommandLineArgument arg) => config.AzureConfig.PartSizeText = int.Parse(arg.Value));
			// The parsed integer is cast straight to BackupFileType, so numbers with no named
			// member are stored as they are. int.Parse throws on non-numeric text.
			allArgs.ProcessFirst(CliOption.BackupFileType, (CommandLineArgument arg) => config.BackupFileType = (BackupFileType)int.Parse(arg.Value));
		}

		/// <summary>
		/// Runs the shared step first, so that BackupFilename, StorageType and BackupType are
		/// settled before the backup-only options read or override them.
		/// </summary>
		public static void PopulateConfig(BackupOperationConfig config, CommandLineArgument actionArg, CommandLineArgumentCollection allArgs)
		{
			OperationConfigHelper.PopulateConfig((OperationConfig)config, actionArg, allArgs);
			allArgs.ProcessFirst(CliOption.BackupDescription, (CommandLineArgument arg) => config.BackupSetDescription = arg.Value);
			allArgs.ProcessFirst(CliOption.BackupName, (CommandLineArgument arg) => config.BackupSetName = arg.Value);
			allArgs.ProcessFirst(CliOption.NoTruncate, (CommandLineArgument param0) => config.BackupLogNoTruncate = true);
			// A backup filename matching the TruncateOnly keyword marks a truncate-only log backup
			// and clears the filename. Any other name resets the flag to false.
			if (config.BackupFilename.AnyMatch(new string[] { CliOption.TruncateOnly }))
			{
				config.BackupLogTruncateOnly = true;
				config.BackupFilename = null;
			}
			else
			{
				config.BackupLogTruncateOnly = false;
			}
			// Retention accepts either two values, a count and a unit ('3' 'days'), or one value
			// of digits followed by a unit ('3days'). The unit is lowercased and must be minutes,
			// hours, days, weeks or months. For example, '2weeks' gives num 2 and unit 'weeks', so
			// DeleteTimePeriod is 14 days and the scalar is 2. An unparsable count or unknown unit
			// leaves DeleteOldArchives unchanged.
			allArgs.ProcessFirst(CliOption.Delete, delegate(CommandLineArgument arg)
			{
				int num;
				string lower = null;
				if (arg.Values.Count == 2)
				{
					if (int.TryParse(arg.Values[0], out num))
					{
						lower = arg.Values[1].ToLower();
					}
				}
				else
				{
					int num1 = 0;
					// Counts the leading digits. With no digits, Substring(0, 0) is empty and
					// TryParse fails. With only digits, nothing remains for a unit. Either way no
					// unit is taken.
					while (num1 < arg.Values[0].Length && char.IsNumber(arg.Values[0][num1]))
					{
						num1++;
					}
					if (int.TryParse(arg.Values[0].Substring(0, num1), out num) && num1 < arg.Values[0].Length)
					{
						lower = arg.Values[0].Substring(num1).ToLower();
					}
				}
				if (!string.IsNullOrEmpty(lower))
				{
					switch (lower)
					{
						case "minutes":
						{
							config.DeleteOldArchives = true;
							config.DeleteTimePeriod = new TimeSpan(0, num, 0);
							config.DeleteArchiveScalar = num;
							config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Minutes;
							return;
						}
						case "hours":
						{
							config.DeleteOldArchives = true;
							config.DeleteTimePeriod = new TimeSpan(num, 0, 0);
							config.DeleteArchiveScalar = num;
							config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Hours;
							return;
						}
						case "days":
						{
							config.DeleteOldArchives = true;
							config.DeleteTimePeriod = new TimeSpan(num, 0, 0, 0);
							config.DeleteArchiveScalar = num;
							config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Days;
							return;
						}
						case "weeks":
						{
							config.DeleteOldArchives = true;
							config.DeleteTimePeriod = new TimeSpan(num * 7, 0, 0, 0);
							config.DeleteArchiveScalar = num;
							config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Weeks;
							return;
						}
						case "months":
						{
							config.DeleteOldArchives = true;
							// The month period depends on the current date: it spans from num
							// calendar months ago until now, so 1 month is 28 to 31 days.
							config.DeleteTimePeriod = DateTime.Now - DateTime.Now.AddMonths(-num);
							config.DeleteArchiveScalar = num;
							config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Months;
							return;
						}
					}
				}
			});
			// Parses exactly like Delete, but writes the mirror retention fields.
			allArgs.ProcessFirst(CliOption.DeleteMirror, delegate(CommandLineArgument arg)
			{
				int num;
				string lower = null;
				if (arg.Values.Count == 2)
				{
					if (int.TryParse(arg.Values[0], out num))
					{
						lower = arg.Values[1].ToLower();
					}
				}
				else
				{
					int num1 = 0;
					while (num1 < arg.Values[0].Length && char.IsNumber(arg.Values[0][num1]))
					{
						num1++;
					}
					if (int.TryParse(arg.Values[0].Substring(0, num1), out num) && num1 < arg.Values[0].Length)
					{
						lower = arg.Values[0].Substring(num1).ToLower();
					}
				}
				if (!string.IsNullOrEmpty(lower))
				{
					switch (lower)
					{
						case "minutes":
						{
							config.DeleteOldMirrors = true;
							config.DeleteMirrorTimePeriod = new TimeSpan(0, num, 0);
							config.DeleteMirrorScalar = num;
							config.DeleteMirrorTimeframe = DeleteArchiveTimeframe.Minutes;
							return;
						}
						case "hours":
						{
							config.DeleteOldMirrors = true;
							config.DeleteMirrorTimePeriod = new TimeSpan(num, 0, 0);
							config.DeleteMirrorScalar = num;
							config.DeleteMirrorTimeframe = DeleteArchiveTimeframe.Hours;
							return;
						}
						case "days":
						{
							config.DeleteOldMirrors = true;
							config.DeleteMirrorTimePeriod = new TimeSpan(num, 0, 0, 0);
							config.DeleteMirrorScalar = num;
							config.DeleteMirrorTimeframe = DeleteArchiveTimeframe.Days;
							return;
						}
						case "weeks":
						{
							config.DeleteOldMirrors = true;
							config.DeleteMirrorTimePeriod = new TimeSpan(num * 7, 0, 0, 0);
							config.DeleteMirrorScalar = num;
							config.DeleteMirrorTimeframe = DeleteArchiveTimeframe.Weeks;
							return;
						}
						case "months":
						{
							config.DeleteOldMirrors = true;
							config.DeleteMirrorTimePeriod = DateTime.Now - DateTime.Now.AddMonths(-num);
							config.DeleteMirrorScalar = num;
							config.DeleteMirrorTimeframe = DeleteArchiveTimeframe.Months;
							return;
						}
					}
				}
			});
			allArgs.ProcessFirst(CliOption.AddUtcDate, (CommandLineArgument param0) => config.AddUtcDate = true);
			allArgs.ProcessFirst(CliOption.FailOnMirrorError, (CommandLineArgument param0) => config.FailOnMirrorError = true);
			// Overwrite and Init both set InitBackupArchive.
			allArgs.ProcessFirst(CliOption.Overwrite, (CommandLineArgument param0) => config.InitBackupArchive = true);
			allArgs.ProcessFirst(CliOption.Init, (CommandLineArgument param0) => config.InitBackupArchive = true);
			allArgs.ProcessFirst(CliOption.Verify, (CommandLineArgument param0) => config.VerifyBackup = true);
			// Every MirrorFile argument contributes all of its values, in order.
			allArgs.ProcessAll(CliOption.MirrorFile, (CommandLineArgument arg) => config.MirrorBackupFiles.AddRange(arg.Values));
			// NoSkip clears all skip conditions.
			allArgs.ProcessFirst(CliOption.NoSkip, (CommandLineArgument param0) => config.SkipOperationConditions = SkipOperationConditionsEnum.None);
			// Non-numeric values are ignored and leave the setting as it was.
			allArgs.ProcessFirst(CliOption.MaxTransferSize, delegate(CommandLineArgument arg)
			{
				int num;
				if (int.TryParse(arg.Value, out num))
				{
					config.VdiMaxTransferSize = num;
				}
			});
			allArgs.ProcessFirst(CliOption.NumBuffers, delegate(CommandLineArgument arg)
			{
				int num;
				if (int.TryParse(arg.Value, out num))
				{
					config.VdiNumberOfBuffers = num;
				}
			});
			allArgs.ProcessFirst(CliOption.TransferBlockSize, delegate(CommandLineArgument arg)
			{
				int num;
				if (int.TryParse(arg.Value, out num))
				{
					config.VdiMaxTransferSize = num;
				}
			});
			// Named levels are tried first. Otherwise the level defaults to DEFAULT, and two byte
			// values are combined as high and low byte: '1' '2' gives 1 << 8 | 2 = 258. That
			// number is kept only if CompressionLevel defines it. A single unmatched value stays
			// DEFAULT.
			allArgs.ProcessFirst(CliOption.CompressionLevel, delegate(CommandLineArgument arg)
			{
				if (arg.Value.AnyMatch(CliOption.CompressionLevel_ISpeed))
				{
					config.CompressionLevel = Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel.DEFAULT;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.CompressionLevel_ISize))
				{
					config.CompressionLevel = Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel.AdaptivePIDSize;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.CompressionLevel_0))
				{
					config.CompressionLevel = Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel.None;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.CompressionLevel_1))
				{
					config.CompressionLevel = Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel.LEVEL1;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.CompressionLevel_2))
				{
					config.CompressionLevel = Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel.LEVEL2;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.CompressionLevel_3))
				{
					config.CompressionLevel = Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel.LEVEL3;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.CompressionLevel_4))
				{
					config.CompressionLevel = Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel.LEVEL4;
					return;
				}
				int num = 0;
				config.CompressionLevel = Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel.DEFAULT;
				byte num1;
				byte num2;
				if (arg.Values.Count == 2 && byte.TryParse(arg.Values[0], out num1) && byte.TryParse(arg.Values[1], out num2))
				{
					num = num1 << 8 | num2;
				}
				if (Enum.IsDefined(typeof(Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel), num))
				{
					config.CompressionLevel = (Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel)num;
				}
			});
			// Unrecognized destination names fall back to FilesystemSingle.
			allArgs.ProcessFirst(CliOption.BackupDestinationType, delegate(CommandLineArgument arg)
			{
				if (arg.Value.AnyMatch(CliOption.BackupDestinationType_Single))
				{
					config.BackupDestinationType = BackupDestinationType.FilesystemSingle;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupDestinationType_Striped))
				{
					config.BackupDestinationType = BackupDestinationType.FilesystemStriped;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupDestinationType_Mirrored))
				{
					config.BackupDestinationType = BackupDestinationType.FilesystemMirrored;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupDestinationType_Tsm))
				{
					config.BackupDestinationType = BackupDestinationType.Tsm;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupDestinationType_DataDomain))
				{
					config.BackupDestinationType = BackupDestinationType.FilesystemDataDomain;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupDestinationType_Cloud))
				{
					config.BackupDestinationType = BackupDestinationType.Cloud;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupDestinationType_Azure))
				{
					config.BackupDestinationType = BackupDestinationType.AzureBlob;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.BackupDestinationType_TsmStriped))
				{
					config.BackupDestinationType = BackupDestinationType.TSMStriped;
					return;
				}
				config.BackupDestinationType = BackupDestinationType.FilesystemSingle;
			});
			// This check runs after the BackupDestinationType option, so the storage type found in
			// the shared step overrides that option for cloud and Azure.
			if (config.StorageType == StorageDevice.Cloud)
			{
				config.BackupDestinationType = BackupDestinationType.Cloud;
			}
			if (config.StorageType == StorageDevice.Azure)
			{
				config.BackupDestinationType = BackupDestinationType.AzureBlob;
			}
			allArgs.ProcessFirst(CliOption.CopyOnly, (CommandLineArgument param0) => config.SqlCopyOnlyBackup = true);
			// NoWrite also forces a copy-only backup. If any BackupType argument asks for Log, it
			// sets BackupLogNoTruncate as well. The scan uses ProcessAll, so it checks every
			// BackupType argument, not just the first.
			allArgs.ProcessFirst(CliOption.NoWrite, delegate(CommandLineArgument param0)
			{
				config.NoWrite = true;
				config.SqlCopyOnlyBackup = true;
				allArgs.ProcessAll(CliOption.BackupType, (CommandLineArgument arg) => {
					if (arg.Value.AnyMatch(CliOption.BackupType_Log))
					{
						config.BackupLogNoTruncate = true;
					}
				});
			});
			// Exactly three values are needed; otherwise the option is ignored. If any of them is
			// not an integer, the settings reset to IoErrorRetrySettings.Default. The third value
			// is multiplied by 60, so '3' '10' '5' builds IoErrorRetrySettings(3, 10, 300).
			allArgs.ProcessFirst(CliOption.RetryWrites, delegate(CommandLineArgument arg)
			{
				int num;
				int num1;
				int num2;
				if (arg.Values.Count != 3)
				{
					return;
				}
				if (int.TryParse(arg.Values[0], out num) && int.TryParse(arg.Values[1], out num1) && int.TryParse(arg.Values[2], out num2))
				{
					config.IoRetrySettings = new IoErrorRetrySettings(num, num1, num2 * 60);
					return;
				}
				config.IoRetrySettings = IoErrorRetrySettings.Default;
			});
			// The pre- and post-command flags, destinations and quit-on-failure flag are set the
			// same way in the restore overload.
			allArgs.ProcessFirst(CliOption.PreCommandRun, (CommandLineArgument param0) => config.BeforebackupCmdRun = true);
			allArgs.ProcessFirst(CliOption.PreBackupDestination, (CommandLineArgument arg) => config.PreBackupDestination = arg.Value);
			allArgs.ProcessFirst(CliOption.PostCommandRun, (CommandLineArgument param0) => config.AfterbackupCmdRun = true);
			allArgs.ProcessFirst(CliOption.PostBackupDestination, (CommandLineArgument arg) => config.PostBackupDestination = arg.Value);
			allArgs.ProcessFirst(CliOption.QuitJobPreJobFail, (CommandLineArgument param0) => config.QuitJobIfFail = true);
			allArgs.ProcessFirst(CliOption.ManagementServer, (CommandLineArgument arg) => config.ManagementServer = arg.Value);
		}

		/// <summary>
		/// For instant restores the arguments are split into one collection per backup set, and the
		/// shared step runs on each in turn against the same config. Fields it sets on every pass,
		/// such as StorageType and BackupFilename, end up with the values from the last pass. Other
		/// restore configs get a single pass over all arguments.
		/// </summary>
		private static void PopulateConfig(CommonRestoreOperationConfig config, CommandLineArgument actionArg, CommandLineArgumentCollection allArgs)
		{
			if (config is InstantRestoreOperationConfig)
			{
				List<CommandLineArgumentCollection> list = allArgs.SplitIntoBackupSets();
				foreach (CommandLineArgumentCollection commandLineArgumentCollection in list)
				{
					OperationConfigHelper.PopulateConfig((OperationConfig)config, actionArg, commandLineArgumentCollection);
				}
				return;
			}
			OperationConfigHelper.PopulateConfig((OperationConfig)config, actionArg, allArgs);
		}

		/// <summary>
		/// Runs the shared restore step, then applies restore-only options to the full, unsplit
		/// argument list. These options therefore act once on the config rather than once per media
		/// set.
		/// </summary>
		public static void PopulateConfig(RestoreOperationConfig config, CommandLineArgument actionArg, CommandLineArgumentCollection allArgs)
		{
			OperationConfigHelper.PopulateConfig((CommonRestoreOperationConfig)config, actionArg, allArgs);
			// Age is parsed with TryGetTimeSpan. An unparsable age leaves ExpireTimePeriod
			// unchanged.
			allArgs.ProcessFirst(CliOption.Age, delegate(CommandLineArgument arg)
			{
				TimeSpan timeSpan;
				if (OperationConfigHelper.TryGetTimeSpan(arg.Values, out timeSpan))
				{
					config.ExpireTimePeriod = timeSpan;
				}
			});
			allArgs.ProcessFirst(CliOption.BackupFileType, (CommandLineArgument arg) => config.BackupFileType = (BackupFileType)int.Parse(arg.Value));
			// Each object-list option replaces its list with a new one holding the argument's
			// values. When the option is absent, the list stays as it was.
			allArgs.ProcessFirst(CliOption.SchemaObjects, delegate(CommandLineArgument arg)
			{
				config.Schemas = new List<string>();
				foreach (string str in arg.Values)
				{
					config.Schemas.Add(str);
				}
			});
			allArgs.ProcessFirst(CliOption.StoredProcedureObjects, delegate(CommandLineArgument arg)
			{
				config.Sps = new List<string>();
				foreach (string str in arg.Values)
				{
					config.Sps.Add(str);
				}
			});
			allArgs.ProcessFirst(CliOption.UserDefinedTypeObjects, delegate(CommandLineArgument arg)
			{
				config.Udfs = new List<string>();
				foreach (string str in arg.Values)
				{
					config.Udfs.Add(str);
				}
			});
			allArgs.ProcessFirst(CliOption.FunctionObjects, delegate(CommandLineArgument arg)
			{
				config.Funcs = new List<string>();
				foreach (string str in arg.Values)
				{
					config.Funcs.Add(str);
				}
			});
			allArgs.ProcessFirst(CliOption.ViewObjects, delegate(CommandLineArgument arg)
			{
				config.Views = new List<string>();
				foreach (string str in arg.Values)
				{
					config.Views.Add(str);
				}
			});
			allArgs.ProcessFirst(CliOption.ConstraintObjects, delegate(CommandLineArgument arg)
			{
				config.Constraints = new List<string>();
				foreach (string str in arg.Values)
				{
					config.Constraints.Add(str);
				}
			});
			allArgs.ProcessFirst(CliOption.XmlCollectionObjects, delegate(CommandLineArgument arg)
			{
				config.Xmls = new List<string>();
				foreach (string str in arg.Values)
				{
					config.Xmls.Add(str);
				}
			});
			allArgs.ProcessFirst(CliOption.TableObjects, delegate(CommandLineArgument arg)
			{
				config.Tables = new List<string>();
				foreach (string str in arg.Values)
				{
					config.Tables.Add(str);
				}
			});
			// Only the exact text '1' enables IncludeAllObject; any other value disables it.
			allArgs.ProcessFirst(CliOption.IncludeReferencedObject, delegate(CommandLineArgument arg)
			{
				config.IncludeAllObject = arg.Value == "1";
			});
			allArgs.ProcessFirst(CliOption.RestoreAsName, (CommandLineArgument arg) => config.OlrDbName = arg.Value);
			allArgs.ProcessFirst(CliOption.DatabaseFilesLocation, (CommandLineArgument arg) => config.OlrDbPath = arg.Value);
			allArgs.ProcessFirst(CliOption.TemporaryVdbLocation, (CommandLineArgument arg) => config.TempOlrDbPath = arg.Value);
			allArgs.ProcessFirst(CliOption.DisconnectUsers, (CommandLineArgument param0) => config.DisconnectBeforeRestore = true);
			allArgs.ProcessFirst(CliOption.DownloadFileFromCloud, (CommandLineArgument arg) => config.DownloadFileFromCloud = true);
			allArgs.ProcessFirst(CliOption.TempDownloadLocation, (CommandLineArgument arg) => config.TempDownloadLocation = arg.Value);
			allArgs.ProcessFirst(CliOption.LoadDelay, delegate(CommandLineArgument arg)
			{
				int num;
				if (int.TryParse(arg.Value, out num))
				{
					config.LoadDelay = num;
				}
			});
			allArgs.ProcessFirst(CliOption.Replace, (CommandLineArgument param0) => config.RestoreReplace = true);
			// StopAt and After accept the date and time as one value or as two values, which
			// TryGetDateTime joins. Unparsable input leaves the field unchanged.
			allArgs.ProcessFirst(CliOption.StopAt, delegate(CommandLineArgument arg)
			{
				DateTime dateTime;
				if (OperationConfigHelper.TryGetDateTime(arg, out dateTime))
				{
					config.RestoreStopAt = dateTime;
				}
			});
			allArgs.ProcessFirst(CliOption.StopAtMark, (CommandLineArgument arg) => config.RestoreStopAtMark = arg.Value);
			allArgs.ProcessFirst(CliOption.StopBeforeMark, (CommandLineArgument arg) => config.RestoreStopBeforeMark = arg.Value);
			allArgs.ProcessFirst(CliOption.After, delegate(CommandLineArgument arg)
			{
				DateTime dateTime;
				if (OperationConfigHelper.TryGetDateTime(arg, out dateTime))
				{
					config.RestoreStopMarkAfterDate = dateTime;
				}
			});
			allArgs.ProcessFirst(CliOption.KeepReplication, (CommandLineArgument param0) => config.KeepReplication = true);
			allArgs.ProcessFirst(CliOption.KeepCDC, (CommandLineArgument param0) => config.KeepCdc = true);
			allArgs.ProcessFirst(CliOption.Isvirtualdatabase, (CommandLineArgument param0) => config.IsVirtualDatabaseOperation = true);
			// int.Parse throws on a non-numeric operation type.
			allArgs.ProcessFirst(CliOption.Vdboperationtype, (CommandLineArgument arg) => config.VDBOperationType = int.Parse(arg.Value));
			allArgs.ProcessFirst(CliOption.IncludeSubdirs, (CommandLineArgument param0) => config.IncludeSubdirs = true);
			// Uses the same three-value format and minutes-to-seconds scaling as RetryWrites in
			// the backup overload.
			allArgs.ProcessFirst(CliOption.RetryReads, delegate(CommandLineArgument arg)
			{
				int num;
				int num1;
				int num2;
				if (arg.Values.Count != 3)
				{
					return;
				}
				if (int.TryParse(arg.Values[0], out num) && int.TryParse(arg.Values[1], out num1) && int.TryParse(arg.Values[2], out num2))
				{
					config.IoRetrySettings = new IoErrorRetrySettings(num, num1, num2 * 60);
					return;
				}
				config.IoRetrySettings = IoErrorRetrySettings.Default;
			});
			// WaitForHydration is only set on instant-restore configs.
			if (config is InstantRestoreOperationConfig)
			{
				allArgs.ProcessFirst(CliOption.Wait, (CommandLineArgument param0) => ((InstantRestoreOperationConfig)config).WaitForHydration = true);
			}
			allArgs.ProcessFirst(CliOption.PreCommandRun, (CommandLineArgument param0) => config.BeforebackupCmdRun = true);
			allArgs.ProcessFirst(CliOption.PreBackupDestination, (CommandLineArgument arg) => config.PreBackupDestination = arg.Value);
			allArgs.ProcessFirst(CliOption.PostCommandRun, (CommandLineArgument param0) => config.AfterbackupCmdRun = true);
			allArgs.ProcessFirst(CliOption.PostBackupDestination, (CommandLineArgument arg) => config.PostBackupDestination = arg.Value);
			allArgs.ProcessFirst(CliOption.QuitJobPreJobFail, (CommandLineArgument param0) => config.QuitJobIfFail = true);
		}

		/// <summary>
		/// Writes TSM settings into a plain dictionary keyed by TSMOption values, only for options
		/// that are present. Keys already in the dictionary stay unless overwritten. The encrypted
		/// client password is handled after the plain one, so it wins when both are given; a
		/// decryption failure leaves the plain one in place.
		/// </summary>
		public static void SetTsmOptions(IDictionary options, CommandLineArgumentCollection args)
		{
			args.ProcessFirst(CliOption.TsmClientOwnerName, (CommandLineArgument arg) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.ClientNode] = arg.Value);
			args.ProcessFirst(CliOption.TsmFileSpace, (CommandLineArgument arg) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.Filespace] = arg.Value);
			args.ProcessFirst(CliOption.TsmClientOwnerPassword, (CommandLineArgument arg) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.ClientOwnerPassword] = arg.Value);
			args.ProcessFirst(CliOption.EncryptedTsmClientOwnerPassword, delegate(CommandLineArgument arg)
			{
				try
				{
					options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.ClientOwnerPassword] = EncryptionHelper.DecryptTsmClientOwnerPassword(arg.Value);
				}
				catch
				{
				}
			});
			args.ProcessFirst(CliOption.TsmConfigFile, (CommandLineArgument arg) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.ConfigFile] = arg.Value);
			args.ProcessFirst(CliOption.TsmHighLevel, (CommandLineArgument arg) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.HighLevel] = arg.Value);
			// Each TsmLowLevel argument writes to the same key, so only one value remains in the
			// dictionary. The full list is collected into TsmStripedLowLevels by PopulateConfig.
			args.ProcessAll(CliOption.TsmLowLevel, (CommandLineArgument arg) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.LowLevel] = arg.Value);
			// IncludeInactive is stored as the boolean true, not as text.
			args.ProcessFirst(CliOption.TsmIncludeInactive, (CommandLineArgument param0) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.IncludeInactive] = true);
			// Id is stored as a ulong, and only when it parses.
			args.ProcessFirst(CliOption.TsmId, delegate(CommandLineArgument arg)
			{
				ulong num;
				if (ulong.TryParse(arg.Value, out num))
				{
					options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.Id] = num;
				}
			});
			args.ProcessFirst(CliOption.TsmManagementClass, (CommandLineArgument arg) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.ManagementClass] = arg.Value);
			// When the command line has no TsmConfigFile option, a server address drops an
			// existing ConfigFile entry whose path does not exist on disk. A ConfigFile given on
			// this command line is not removed here.
			args.ProcessFirst(CliOption.TsmTcpServerAddress, delegate(CommandLineArgument arg)
			{
				options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.TcpServerAddress] = arg.Value;
				string str = options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.ConfigFile] as string;
				if (!args.Contains(CliOption.TsmConfigFile) && !string.IsNullOrEmpty(str) && !System.IO.File.Exists(str))
				{
					options.Remove(Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.ConfigFile);
				}
			});
			args.ProcessFirst(CliOption.TsmTcpPort, (CommandLineArgument arg) => options[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.TcpPort] = arg.Value);
		}

		/// <summary>
		/// The encrypted password is handled after the plain one and overrides it; decryption
		/// failures are ignored. If WindowsUsername is still null afterwards, the password is
		/// cleared, so no password is left without a username.
		/// </summary>
		public static void SetWindowsAuthOptions(OperationConfig config, CommandLineArgumentCollection args)
		{
			args.ProcessFirst(CliOption.WindowsUsername, (CommandLineArgument arg) => config.WindowsUsername = arg.Value);
			args.ProcessFirst(CliOption.WindowsPassword, (CommandLineArgument arg) => config.WindowsPassword = arg.Value);
			args.ProcessFirst(CliOption.EncryptedWindowsPassword, delegate(CommandLineArgument arg)
			{
				try
				{
					config.WindowsPassword = EncryptionHelper.DecryptWindowsPassword(arg.Value);
				}
				catch
				{
				}
			});
			if (config.WindowsUsername == null)
			{
				config.WindowsPassword = null;
			}
		}

		/// <summary>
		/// SecurityModel values other than Integrated and User leave the model unchanged. SQL
		/// credentials are read only for the User model or when an InstallerConfigAction argument
		/// is present. Otherwise both the username and password are cleared, even if they were set
		/// before.
		/// </summary>
		internal static void SetSqlAuthOptions(OperationConfig config, CommandLineArgumentCollection args)
		{
			args.ProcessFirst(CliOption.SecurityModel, delegate(CommandLineArgument arg)
			{
				if (arg.Value.AnyMatch(CliOption.SecurityModel_Integrated))
				{
					config.SecurityModel = SecurityModel.Integrated;
					return;
				}
				if (arg.Value.AnyMatch(CliOption.SecurityModel_User))
				{
					config.SecurityModel = SecurityModel.User;
				}
			});
			if (config.SecurityModel == SecurityModel.User || args.Contains(CliOption.InstallerConfigAction))
			{
				args.ProcessFirst(CliOption.SqlUsername, (CommandLineArgument arg) => config.SqlServerUsername = arg.Value);
				args.ProcessFirst(CliOption.SqlPassword, (CommandLineArgument arg) => config.SqlServerPassword = arg.Value);
				args.ProcessFirst(CliOption.EncryptedSqlPassword, delegate(CommandLineArgument arg)
				{
					try
					{
						config.SqlServerPassword = EncryptionHelper.DecryptSqlPassword(arg.Value);
					}
					catch
					{
					}
				});
				return;
			}
			config.SqlServerUsername = null;
			config.SqlServerPassword = null;
		}

		/// <summary>
		/// Two values are joined with a space, so a date and a time given as separate values parse
		/// as one. One value is parsed alone. Any other count fails with DateTime.MinValue.
		/// DateTime.TryParse here uses the current culture.
		/// </summary>
		private static bool TryGetDateTime(CommandLineArgument arg, out DateTime dt)
		{
			if (arg.Values.Count == 2)
			{
				return DateTime.TryParse(string.Concat(arg.Values[0], " ", arg.Values[1]), out dt);
			}
			if (arg.Values.Count != 1)
			{
				dt = DateTime.MinValue;
				return false;
			}
			return DateTime.TryParse(arg.Value, out dt);
		}

		/// <summary>
		/// Uses the same count-and-unit format as the Delete options: two values ('90' 'minutes')
		/// or one value with leading digits ('90minutes'). For '90minutes', num is 90 and the unit
		/// is 'minutes', so ts is 1 hour 30 minutes. Months are measured back from the current
		/// date. An unknown unit or unparsable count returns false with TimeSpan.Zero.
		/// </summary>
		private static bool TryGetTimeSpan(IList<string> values, out TimeSpan ts)
		{
			int num;
			string lower = null;
			if (values.Count == 2)
			{
				if (int.TryParse(values[0], out num))
				{
					lower = values[1].ToLower();
				}
			}
			else
			{
				int num1 = 0;
				while (num1 < values[0].Length && char.IsNumber(values[0][num1]))
				{
					num1++;
				}
				if (int.TryParse(values[0].Substring(0, num1), out num) && num1 < values[0].Length)
				{
					lower = values[0].Substring(num1).ToLower();
				}
			}
			if (!string.IsNullOrEmpty(lower))
			{
				string str = lower;
				if (str != null)
				{
					switch (str)
					{
						case "minutes":
						{
							ts = new TimeSpan(0, num, 0);
							return true;
						}
						case "hours":
						{
							ts = new TimeSpan(num, 0, 0);
							return true;
						}
						case "days":
						{
							ts = new TimeSpan(num, 0, 0, 0);
							return true;
						}
						case "weeks":
						{
							ts = new TimeSpan(num * 7, 0, 0, 0);
							return true;
						}
						case "months":
						{
							ts = DateTime.Now - DateTime.Now.AddMonths(-num);
							return true;
						}
					}
				}
			}
			ts = TimeSpan.Zero;
			return false;
		}
	}
}
