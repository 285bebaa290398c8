/*
 * Checks a parsed command line for value formats, option combinations and mode-specific
 * requirements, and gathers readable error messages instead of stopping at the first problem. The
 * static Validate wraps a fresh instance around the collection. The private Validate then runs the
 * general checks in a fixed order, each appending to one shared message list. It adds
 * policy-management and schedule checks when a create, edit or copy policy action is present, and
 * object-level recovery checks when that action is present. Per-option checks run through the
 * collection's ProcessAll or ProcessFirst callbacks, combination rules go through
 * TestDependencies, and success means the list ended empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// Validates a collection of command line arguments.
    /// </summary>
    public sealed class CliValidator
    {
        /// <summary>
        /// Read by every check. The validator only queries it, through Contains, GetFirst, GetAll,
        /// ProcessAll and ProcessFirst.
        /// </summary>
        private readonly CommandLineArgumentCollection args;

        /// <summary>
        /// Shared zero-length result that the Test helpers return when a value passes, so a passing
        /// check allocates nothing. Callers only copy from it with AddRange.
        /// </summary>
        private static readonly string[] EmptyStringArray = new string[0];

        
        /// <summary>
        /// Creates a new validator.
        /// </summary>
        /// <param name="args">The arguments to validate.</param>
        public CliValidator(CommandLineArgumentCollection args)
        {
            // Checked with ArgumentHelper.AssertNotNull before it is stored, because every check
            // dereferences this.args directly.
            ArgumentHelper.AssertNotNull(args, "args");
            this.args = args;
        }

        /// <summary>
        /// Validates a collection of arguments.
        /// </summary>
        /// <param name="args">The collection to validate.</param>
        /// <param name="messages">The output messages, if validations fail.</param>
        /// <returns>Returns true if no problems were discovered.</returns>
        public static bool Validate(CommandLineArgumentCollection args, out string[] messages)
        {
            // A new validator per call keeps no state between validations. messages is assigned on
            // return and is an empty array when the result is true.
            return new CliValidator(args).Validate(out messages);
        }

        /// <summary>
        /// Runs every check in sequence against the same messageList. Later checks do not depend on
        /// earlier ones passing, so one bad command line can yield many messages, listed in the
        /// order the checks appear here. Returns true only when the list is empty.
        /// </summary>
        private bool Validate(out string[] messages)
        {
            // Captured by the anonymous delegates below, which append to it as ProcessAll or
            // ProcessFirst invokes them. Its order becomes the order the caller sees.
            List<string> messageList = new List<string>();

            // Policy-management mode means any of the create, edit or copy policy actions is
            // present. In this mode several plain backup and restore rules below are skipped: the
            // delete-mirror dependency, include-logins, the mirror-file conflict, recovery mode,
            // the standby undo-file dependency and the Windows credentials. The policy and
            // schedule checks are added at the end.
            bool isPolicyManagement = args.Contains(CliOption.CreatePolicyAction) ||
                                      args.Contains(CliOption.EditPolicyAction) ||
                                      args.Contains(CliOption.CopyPolicyAction);

            // date format
            args.ProcessAll(CliOption.After, delegate(CommandLineArgument arg)
                                                           {
                                                               // After needs StopAtMark or StopBeforeMark. GetFirst
                                                               // returns null when an option is absent, so two
                                                               // nulls mean neither was given. The date format is
                                                               // still checked below, so an After with a bad date
                                                               // and no mark yields two messages.
                                                               if (args.GetFirst(CliOption.StopAtMark) == null &&
                                                                   args.GetFirst(CliOption.StopBeforeMark) == null)
                                                               {
                                                                   messageList.Add(
                                                                       string.Format(
                                                                           "{0} requires {1} or {2} parameter.",
                                                                           CliOption.After.Name,
                                                                           CliOption.StopAtMark.Name,
                                                                           CliOption.StopBeforeMark.Name));
                                                               }
                                                               messageList.AddRange(TestIsDateTime(arg));
                                                           });

            // time options
            args.ProcessAll(CliOption.Age, delegate(CommandLineArgument arg)
                                           {
                                               // 2 args form
                                               int time = 0;
                                               // Stays null unless a numeric count was parsed and
                                               // unit text followed it. A null unit always ends in
                                               // the format error below.
                                               string unit = null;
                                               // Set only when the unit is one of the five accepted
                                               // words in the switch.
                                               bool IsUnitValid = false;
                                               // Two-value form, with the count and unit given
                                               // separately. For example, Values ["3", "Days"]
                                               // gives time 3 and unit "days". If the first value
                                               // is not an integer, the unit stays null.
                                               if (arg.Values.Count == 2)
                                               {
                                                   if (int.TryParse(arg.Values[0], out time))
                                                   {
                                                       // Lower-cased so unit matching ignores case: "Weeks"
                                                       // becomes "weeks".
                                                       unit = arg.Values[1].ToLower();
                                                   }
                                               }
                                               else
                                               {
                                                   int i;
                                                   // Counts the leading digit characters of the
                                                   // single-value form. i stops at the first non-digit,
                                                   // so "12hours" ends with i = 2.
                                                   for (i = 0;
                                                        arg.Values.Count > 0 &&
                                                        i < arg.Values[0].Length && char.IsNumber(arg.Values[0][i]);
                                                        i++)
                                                   {
                                                   }
                                                   // If there are no leading digits, Substring(0, 0) is
                                                   // empty and TryParse fails, so the unit stays null
                                                   // and an error is raised. An Age with no values also
                                                   // leaves the unit null and raises the error.
                                                   if (arg.Values.Count > 0 && int.TryParse(arg.Values[0].Substring(0, i), out time))
                                                   {
                                                       // A unit is taken only when text remains after the
                                                       // digits. "12hours" gives time 12 and unit "hours",
                                                       // while "12" alone leaves unit null and fails.
                                                       if (i < arg.Values[0].Length)
                                                           unit = arg.Values[0].Substring(i).ToLower();
                                                   }
                                               }
                                               // Empty or null units skip the switch and stay
                                               // invalid.
                                               if (string.IsNullOrEmpty(unit) == false)
                                               {
                                                   // Accepted units are exactly these five plural
                                                   // lower-case words. Anything else, including
                                                   // singular forms such as "day", leaves IsUnitValid
                                                   // false.
                                                   switch (unit)
                                                   {
                                                       case "minutes":
                                                       case "hours":
                                                       case "days":
                                                       case "weeks":
                                                       case "months":
                                                           IsUnitValid = true;
                                                           break;
                                                   }
                                               }
                                               // The parsed count itself is not range-checked here.
                                               // Only an integer prefix and a listed unit matter,
                                               // so "0 days" passes.
                                               if (IsUnitValid == false)
                                               {
                                                   messageList.Add(
                                                       string.Format(
                                                           "{0} requires the format for specifying a timespan as \"n minutes|hours|days|weeks|months\"",
                                                           CliOption.Age.Name));
                                               }
                                           });

            // choos value
            args.ProcessAll(CliOption.BackupType, delegate(CommandLineArgument arg)
                                          {
                                              // Each allowed entry is an alias array whose first
                                              // element names it in the error text.
                                              // TestIsValidValue looks only at arg.Value, so any
                                              // extra values are handled by the policy-mode check
                                              // below.
                                              messageList.AddRange(
                                                  TestIsValidValue(arg, CliOption.BackupType_Full, CliOption.BackupType_Diff, CliOption.BackupType_Log, CliOption.BackupType_File));
                                              // When a policy action is present and BackupType
                                              // carries more than one value, all its values go to
                                              // CheckIsValidEnablePolicyParameter. That method
                                              // accepts the argument when the enabled or disabled
                                              // aliases are found among them.
                                              if (isPolicyManagement && arg.Values.Count > 1)
                                              {
                                                  messageList.AddRange(CheckIsValidEnablePolicyParameter(arg));
                                              }
                                          });
            args.ProcessAll(CliOption.BackupDestinationType, delegate(CommandLineArgument arg)
                                                   {
                                                       // The destination type must match one of the eight
                                                       // listed alias sets. The message lists each set's
                                                       // first alias.
                                                       messageList.AddRange(
                                                           TestIsValidValue(arg, CliOption.BackupDestinationType_Single, CliOption.BackupDestinationType_Striped, CliOption.BackupDestinationType_Mirrored,
                                                               CliOption.BackupDestinationType_Tsm, CliOption.BackupDestinationType_DataDomain, CliOption.BackupDestinationType_Cloud, CliOption.BackupDestinationType_Azure, CliOption.BackupDestinationType_TsmStriped));
                                                   });

            // File-backup rules run at this point, so their messages appear between the
            // destination-type and backup-set messages.
            messageList.AddRange(TestFileBackup());

            args.ProcessAll(CliOption.BackupSet, delegate(CommandLineArgument arg)
                                                   {
													   // BackupSet must parse as an int greater than zero.
													   messageList.AddRange(TestIsPositiveInt(arg));
                                                   });
            args.ProcessAll(CliOption.CompressionLevel, delegate(CommandLineArgument arg)
                                         {
                                             // Stays 0 unless the argument has exactly two values
                                             // that each parse as a byte (0–255). In that case the
                                             // first is packed into the high byte and the second
                                             // into the low byte.
                                             int compressLevel = 0;
                                             byte compressLevelVersion;
                                             byte compressLevelValue;
                                             if (arg.Values.Count == 2 && byte.TryParse(arg.Values[0], out compressLevelVersion) &&
                                                 byte.TryParse(arg.Values[1], out compressLevelValue))
                                             {
                                                 // Shift binds tighter than |, so this computes
                                                 // (version << 8) | value. Values "1" and "4" give
                                                 // 256 + 4 = 260.
                                                 compressLevel = compressLevelVersion << 8 | compressLevelValue;
                                             }

                                             // A packed number above 255 that is a defined
                                             // CompressionLevel member is accepted with no further
                                             // test. Every other case falls back to matching
                                             // arg.Value against the named levels, whose first
                                             // aliases appear in the error. That includes the
                                             // single-value form, where compressLevel stays 0.
                                             if (compressLevel <= byte.MaxValue || Enum.IsDefined(typeof(CompressionLevel), compressLevel) == false)
                                                 messageList.AddRange(
                                                           TestIsValidValue(arg, CliOption.CompressionLevel_ISpeed, CliOption.CompressionLevel_ISize, 
                                                                                CliOption.CompressionLevel_0, CliOption.CompressionLevel_1, 
                                                                                CliOption.CompressionLevel_2, CliOption.CompressionLevel_3,
                                                                                CliOption.CompressionLevel_4));

                                         });
            // Shared by Delete and DeleteMirror, so the message uses arg.Name. Like the Age
            // check, it guards Values.Count, so an option with no values raises the format error
            // instead of throwing.
            Action<CommandLineArgument> processDeleteAction = delegate(CommandLineArgument arg)
                                                   {
                                                       // 2 args form
                                                       int time = 0;
                                                       string unit = null;
                                                       bool IsUnitValid = false;
                                                       // Same parsing as the Age check: two values read as
                                                       // a count and a unit, or one value such as "30days"
                                                       // split at the first non-digit.
                                                       if (arg.Values.Count == 2)
                                                       {
                                                           if (int.TryParse(arg.Values[0], out time))
                                                           {
                                                               unit = arg.Values[1].ToLower();
                                                           }
                                                       }
                                                       else
                                                       {
                                                           int i;
                                                           for (i = 0;
                                                                arg.Values.Count > 0 &&
                                                                (i < arg.Values[0].Length && char.IsNumber(arg.Values[0][i]));
                                                                i++)
                                                           {
                                                           }
                                                           if (arg.Values.Count > 0 && int.TryParse(arg.Values[0].Substring(0, i), out time))
                                                           {
                                                               if (i < arg.Values[0].Length)
                                                                   unit = arg.Values[0].Substring(i).ToLower();
                                                           }
                                                       }
                                                       // As with Age, only the five plural units are
                                                       // accepted. The count is parsed but not bounded.
                                                       if (string.IsNullOrEmpty(unit) == false)
                                                       {
                                                           switch (unit)
                                                           {
                                                               case "minutes":
                                                               case "hours":
                                                               case "days":
                                                               case "weeks":
                                                               case "months":
                                                                   IsUnitValid = true;
                                                                   break;
                                                           }
                                                       }
                                                       if (IsUnitValid == false)
                                                       {
                                                           messageList.Add(
                                                               string.Format(
                                                                   "{0} requires the format for specifying a timespan as \"n minutes|hours|days|weeks|months\"",
                                                                   arg.Name));
                                                       }
                                                   };

            // The same delegate validates Delete and DeleteMirror, so both accept identical
            // timespan forms.
            args.ProcessAll(CliOption.Delete, processDeleteAction);
            args.ProcessAll(CliOption.DeleteMirror, processDeleteAction);
            if (!isPolicyManagement)
            {
                // Outside policy mode, DeleteMirror needs MirrorFile. Nowhere with null tests
                // makes every DeleteMirror occurrence count, whatever its values. Because
                // bidirectional is false, MirrorFile given alone is not reported.
                messageList.AddRange(TestDependencies(CliOption.DeleteMirror,
                                                      ArgumentValuePosition.Nowhere,
                                                      null, false, false,
                                                      CliOption.MirrorFile));
            }

            args.ProcessAll(CliOption.EnableIrAction, delegate(CommandLineArgument arg)
                                                  {
                                                      // EnableIrAction's value must convert with
                                                      // Convert.ToBoolean, which accepts "true" or "false"
                                                      // in any letter case.
                                                      messageList.AddRange(TestIsBoolean(arg));
                                                  });
            // encryption
            args.ProcessAll(CliOption.EncryptionType, delegate(CommandLineArgument arg)
                                                  {
                                                      // First tries the listed legacy algorithm aliases
                                                      // and the AES FIPS alias. The value is tried against
                                                      // the two AES key sizes only when that first test
                                                      // fails.
                                                      IList<string> typeResult =
                                                          TestIsValidValue(arg, CliOption.EncryptionType_DES,
                                                                           CliOption.EncryptionType_RC2,
                                                                           CliOption.EncryptionType_Rijndael,
                                                             CliOption.EncryptionType_TripleDES,
                                                                                CliOption.EncryptionType_AES_FIPS);
                                                      // Only the second test's messages are kept. A value
                                                      // matching neither list yields one message naming
                                                      // just the AES 128 and AES 256 aliases, while a
                                                      // value accepted by the first list adds nothing.
                                                      if (typeResult.Count > 0)
                                                          messageList.AddRange(TestIsValidValue(arg, CliOption.EncryptionType_AES_128, CliOption.EncryptionType_AES_256));
                                                  });
            args.ProcessAll(CliOption.EncryptedBackupPassword, delegate(CommandLineArgument arg)
                                                               {
                                                                   try
                                                                   {
                                                                       // The encrypted value is checked by decrypting it
                                                                       // and discarding the result. Any exception thrown by
                                                                       // the decryption becomes the message below, and the
                                                                       // validator keeps no decrypted text.
                                                                       EncryptionHelper.DecryptBackupPassword(arg.Value);
                                                                   }
                                                                   catch (Exception)
                                                                   {
                                                                       messageList.Add(
                                                                           string.Format(
                                                                               "Invalid encrypted password provided with {0}",
                                                                               CliOption.EncryptedBackupPassword.Name));
                                                                   }
                                                               });

            args.ProcessAll(CliOption.EncryptedRestorePassword, delegate(CommandLineArgument arg)
                                                              {
                                                                  try
                                                                  {
                                                                      // Same decrypt-and-discard test, applied to the
                                                                      // encrypted restore password.
                                                                      EncryptionHelper.DecryptRestorePassword(arg.Value);
                                                                  }
                                                                  catch (Exception)
                                                                  {
                                                                      messageList.Add(
                                                                          string.Format(
                                                                              "Invalid encrypted password provided with {0}",
                                                                              CliOption.EncryptedRestorePassword.Name));
                                                                  }
                                                              });

            args.ProcessAll(CliOption.EncryptedSqlPassword, delegate(CommandLineArgument arg)
                                                           {
                                                               try
                                                               {
                                                                   // Same decrypt-and-discard test, applied to the
                                                                   // encrypted SQL password.
                                                                   EncryptionHelper.DecryptSqlPassword(arg.Value);
                                                               }
                                                               catch (Exception)
                                                               {
                                                                   messageList.Add(
                                                                       string.Format(
                                                                           "Invalid encrypted password provided with {0}",
                                                                           CliOption.EncryptedSqlPassword.Name));
                                                               }
                                                           });

            args.ProcessAll(CliOption.EncryptedWindowsPassword, delegate(CommandLineArgument arg)
                                                               {
                                                                   try
                                                                   {
                                                                       // Same decrypt-and-discard test, applied to the
                                                                       // encrypted Windows password.
                                                                       EncryptionHelper.DecryptWindowsPassword(arg.Value);
                                                                   }
                                                                   catch (Exception)
                                                                   {
                                                                       messageList.Add(
                                                                           string.Format(
                                                                               "Invalid encrypted password provided with {0}",
                                                                               CliOption.EncryptedWindowsPassword.
                                                                                   Name));
                                                                   }
                                                               });

            args.ProcessAll(CliOption.EncryptedTsmClientOwnerPassword, delegate(CommandLineArgument arg)
                                                               {
                                                                   try
                                                                   {
                                                                       // Same decrypt-and-discard test, applied to the
                                                                       // encrypted TSM client owner password.
                                                                       EncryptionHelper.DecryptTsmClientOwnerPassword(arg.Value);
                                                                   }
                                                                   catch (Exception)
                                                                   {
                                                                       messageList.Add(
                                                                           string.Format(
                                                                               "Invalid encrypted password provided with {0}",
                                                                               CliOption.EncryptedTsmClientOwnerPassword.
                                                                                   Name));
                                                                   }
                                                               });

            // hide window
            messageList.AddRange(TestDependencies(CliOption.HideWindow, ArgumentValuePosition.Nowhere, null, false, false, CliOption.NoPrompt));

            // incl logins
            if (!isPolicyManagement)
                args.ProcessFirst(CliOption.IncludeLogins, delegate(CommandLineArgument arg)
                                                           {
                                                               // Runs for the first IncludeLogins occurrence only.
                                                               // Each BackupType whose value is not a full-backup
                                                               // alias adds a message, so when no BackupType is
                                                               // given nothing is reported.
                                                               args.ProcessAll(CliOption.BackupType,
                                                                               delegate(CommandLineArgument arg2)
                                                                               {
                                                                                   if (
                                                                                       ArgumentHelper.AnyMatch(arg2.Value,
                                                                                                               CliOption.
                                                                                                                   BackupType_Full) ==
                                                                                       false)
                                                                                   {
                                                                                       messageList.Add(
                                                                                           string.Format(
                                                                                               "{0} is only valid for full backups.",
                                                                                               CliOption.IncludeLogins.
                                                                                                   Name));
                                                                                   }
                                                                               });
                                                           });

            args.ProcessAll(CliOption.LoadDelay, delegate(CommandLineArgument arg)
                                           {
                                               messageList.AddRange(TestIsPositiveInt(arg));
                                           });


            // noTrunc log only
            args.ProcessFirst(CliOption.NoTruncate, delegate(CommandLineArgument arg)
                                                    {
                                                        // NoTruncate needs at least one BackupType with a
                                                        // log alias. Unlike the IncludeLogins check, giving
                                                        // no BackupType at all is reported as an error,
                                                        // because log stays false.
                                                        bool log = false;
                                                        args.ProcessAll(CliOption.BackupType,
                                                                        delegate(CommandLineArgument arg2)
                                                                        {
                                                                            if (
                                                                                ArgumentHelper.AnyMatch(arg2.Value,
                                                                                                        CliOption.
                                                                                                            BackupType_Log))
                                                                            {
                                                                                log = true;
                                                                            }
                                                                        });
                                                        if (log == false)
                                                        {
                                                            // BackupType_Log[0] is the first log alias, shown in
                                                            // the message as the value to use.
                                                            messageList.Add(string.Format(
                                                                                "{0} is only valid for log backups. (\"{1} {2}\")",
                                                                                CliOption.NoTruncate.Name,
                                                                                CliOption.BackupType.Name,
                                                                                CliOption.BackupType_Log[0]));
                                                        }
                                                    });

            // mirror backup
            if (!isPolicyManagement)
                args.ProcessFirst(CliOption.MirrorFile, delegate(CommandLineArgument arg)
                                                        {
                                                            // MirrorFile conflicts with BackupFile and with
                                                            // AdditionalBackupFile. The else-if allows at most
                                                            // one conflict message, and BackupFile is named when
                                                            // both are present.
                                                            string baseMessage =
                                                                "Cannot simultaniously mirror and stripe backup files: {0} and {1} arguments conflict.";
                                                            if (args.Contains(CliOption.BackupFile))
                                                            {
                                                                messageList.Add(
                                                                    string.Format(baseMessage, CliOption.MirrorFile.Name,
                                                                                  CliOption.BackupFile.Name));
                                                            }
                                                            else if (
                                                                args.Contains(CliOption.AdditionalBackupFile))
                                                            {
                                                                messageList.Add(
                                                                    string.Format(baseMessage, CliOption.MirrorFile.Name,
                                                                                  CliOption.AdditionalBackupFile.Name));
                                                            }
                                                        });

            // policy
            args.ProcessAll(CliOption.Policy, delegate(CommandLineArgument arg)
                                                {
                                                    try
                                                    {
                                                        // Building a Guid serves only as a format test; the
                                                        // parsed value is discarded. A FormatException
                                                        // becomes the message below.
                                                        Guid test = new Guid(arg.Value);
                                                    }
                                                    catch (FormatException)
                                                    {
                                                        messageList.Add("Policy identifier must be formatted as a GUID, containing 32 digits with 4 dashes (xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).");
                                                    }
                                                });

            // recovery mode
            if (!isPolicyManagement)
                args.ProcessAll(CliOption.RecoveryMode, delegate(CommandLineArgument arg)
                                                        {
                                                            // RecoveryMode must match the NoRecovery, Recovery
                                                            // or Standby alias sets.
                                                            messageList.AddRange(TestIsValidValue(arg, CliOption.RecoveryMode_NoRecovery,
                                                                                                       CliOption.
                                                                                                           RecoveryMode_Recovery,
                                                                                                       CliOption.
                                                                                                           RecoveryMode_Standby));

                                                            // recoveryMode log only
                                                            args.ProcessFirst(CliOption.BackupAction, delegate(CommandLineArgument arg2)
                                                                                             {
                                                                                                 // Applies only when a Backup action is present: a
                                                                                                 // RecoveryMode then needs a log BackupType. Restores
                                                                                                 // have no Backup action and are not restricted. This
                                                                                                 // runs once per RecoveryMode occurrence, so two
                                                                                                 // occurrences can report twice.
                                                                                                 bool log =
                                                                                                     false;
                                                                                                 args.
                                                                                                     ProcessAll
                                                                                                     (CliOption.
                                                                                                          BackupType,
                                                                                                      delegate(
                                                                                                          CommandLineArgument
                                                                                                              arg3)
                                                                                                      {
                                                                                                          if (
                                                                                                              ArgumentHelper
                                                                                                                  .
                                                                                                                  AnyMatch(
                                                                                                                      arg3.
                                                                                                                          Value,
                                                                                                                      CliOption
                                                                                                                          .
                                                                                                                          BackupType_Log))
                                                                                                          {
                                                                                                              log =
                                                                                                                  true;
                                                                                                          }
                                                                                                      });
                                                                                                 if (
                                                                                                     log ==
                                                                                                     false)
                                                                                                 {
                                                                                                     messageList
                                                                                                         .Add(string
                                                                                                                  .
                                                                                                                  Format(
                                                                                                                      "{0} is only valid for log backups. (\"{1} {2}\")",
                                                                                                                      CliOption
                                                                                                                          .
                                                                                                                          RecoveryMode
                                                                                                                          .
                                                                                                                          Name,
                                                                                                                      CliOption
                                                                                                                          .
                                                                                                                          BackupType
                                                                                                                          .
                                                                                                                          Name,
                                                                                                                      CliOption
                                                                                                                          .
                                                                                                                          BackupType_Log
                                                                                                                          [
                                                                                                                          0]));
                                                                                                 }
                                                                                             });
                                                        });

            // Outside policy mode, "RecoveryMode standby" needs UndoFile. Because the rule is
            // bidirectional, an UndoFile also needs a RecoveryMode whose first value is a standby
            // alias. For example, UndoFile with a NoRecovery value reports that UndoFile depends
            // on the standby form.
            if (!isPolicyManagement)
                messageList.AddRange(TestDependencies(CliOption.RecoveryMode, ArgumentValuePosition.First,
                                                         CliOption.RecoveryMode_Standby, true, false, CliOption.UndoFile));


            args.ProcessAll(CliOption.RetryWrites, delegate(CommandLineArgument arg)
                                                    {
                                                        // A value equal to the RetryWrites token's string
                                                        // form skips the numeric checks. Otherwise the
                                                        // values are read by position as interval,
                                                        // retry_time and total_time.
                                                        if (ArgumentHelper.AnyMatch(arg.Value, (string)CliOption.RetryWrites) == false)
                                                        {
                                                            for (int i = 0; i < arg.Values.Count; i++)
                                                            {
                                                                int value = 0;
                                                                // An unparseable value stays 0 and is then judged by
                                                                // the range like any other number.
                                                                int.TryParse(arg.Values[i], out value);
                                                                // Each position has its own range, so the second
                                                                // value is checked against Retry_Range[1].
                                                                if (CliOption.Retry_Range[i].IsValid(value) == false)
                                                                {
                                                                    messageList.AddRange(new[] {
                                                        string.Format(
                                                                "Invalid value given for {0}. Allowed values are: interval: {1} seconds, retry_time: {2} seconds, total_time: {3} minutes.",
                                                                arg.Name,
                                                               CliOption.Retry_Range[0],
                                                               CliOption.Retry_Range[1],
                                                               CliOption.Retry_Range[2]
                                                                )});
                                                                // One message per argument: the first out-of-range
                                                                // value ends the loop, and the message lists all
                                                                // three ranges.
                                                                break;
                                                                }
                                                            }
                                                        }
                                                    });
            // security
            args.ProcessAll(CliOption.SecurityModel, delegate(CommandLineArgument arg)
                                          {
                                              // SecurityModel accepts only the Integrated or User
                                              // alias sets.
                                              messageList.AddRange(TestIsValidValue(arg, CliOption.SecurityModel_Integrated, CliOption.SecurityModel_User));
                                          });
            // These credential rules are skipped when the installer-config action is present.
            if (!args.Contains(CliOption.InstallerConfigAction))
            {
                // "SecurityModel user" requires SqlUsername. Because the rule is bidirectional, a
                // SqlUsername is also reported when SecurityModel is absent or its first value is
                // not a User alias.
                messageList.AddRange(TestDependencies(CliOption.SecurityModel, ArgumentValuePosition.First,
                                                      CliOption.SecurityModel_User, true, false, CliOption.SqlUsername));
                // SqlUsername needs either SqlPassword or EncryptedSqlPassword. mutuallyExclusive
                // means one is enough, and the message appears only when both are missing, phrased
                // as "X or Y". Because the rule is bidirectional, either password given without
                // SqlUsername is also reported.
                messageList.AddRange(TestDependencies(CliOption.SqlUsername, ArgumentValuePosition.Nowhere, null, true,
                                                      true,
                                                      CliOption.SqlPassword, CliOption.EncryptedSqlPassword));
            }
            args.ProcessAll(CliOption.Server, delegate(CommandLineArgument arg)
                                              {
                                                  // Uri.CheckHostName returns Unknown for text that is
                                                  // not a valid DNS name or IPv4 or IPv6 address, such
                                                  // as a value containing a space. The rejected value
                                                  // is echoed in the message.
                                                  if (Uri.CheckHostName(arg.Value) == UriHostNameType.Unknown)
                                                  {
                                                      messageList.Add(string.Format("Invalid hostname specified with {0} argument: {1}", arg.Name, arg.Value));
                                                  }
                                              });
            args.ProcessAll(CliOption.StopAt, delegate(CommandLineArgument arg)
                                                {
                                                    // StopAt uses the same date test as After, with no
                                                    // requirement on other options.
                                                    messageList.AddRange(TestIsDateTime(arg));
                                                });

            args.ProcessAll(CliOption.Threads, delegate(CommandLineArgument arg)
                                               {
                                                   // A Threads_Auto alias skips the range test.
                                                   // Otherwise the value is parsed, becoming 0 if
                                                   // unparseable, and must lie in Threads_Range.
                                                   if(ArgumentHelper.AnyMatch(arg.Value,CliOption.Threads_Auto) == false)
                                                   {
                                                       int value = 0;
                                                       int.TryParse(arg.Value, out value);
                                                       if(CliOption.Threads_Range.IsValid(value) == false)
                                                       {
                                                           // The message offers the first auto alias and the
                                                           // range's text form as the two choices.
                                                           messageList.AddRange(new[] {
                                                        string.Format(
                                                                "Invalid value given for {0}. Allowed values are {1} and {2}.",
                                                                arg.Name,
                                                               CliOption.Threads_Auto[0],
                                                               CliOption.Threads_Range)});
                                                       }
                                                   }
                                               });
            // tsm
            messageList.AddRange(TestTsm());
            
            // VDB
            args.ProcessAll(CliOption.VDB, delegate(CommandLineArgument arg)
                                            {
                                                // VDB must match the single alias set VDB_Args.
                                                messageList.AddRange(TestIsValidValue(arg, CliOption.VDB_Args));
                                            });
            
            // windows
            if (!isPolicyManagement)
                messageList.AddRange(TestDependencies(CliOption.WindowsUsername, ArgumentValuePosition.Nowhere, null, true, true, CliOption.WindowsPassword, CliOption.EncryptedWindowsPassword));

            args.ProcessAll(CliOption.Password, delegate(CommandLineArgument arg)
                                                 {
                                                     // Only length is checked: "abc12345" (8 characters)
                                                     // passes, while "abc1234" (7) is reported.
                                                     if (arg.Value.Length < 8)
                                                     {
                                                         messageList.Add(string.Format("{0} must be at least 8 characters in length.", arg.Name));
                                                     }
                                                 });

            // Only validate arguments below if we are in policy management mode
            if (isPolicyManagement)
            {
                // Policy checks run before schedule checks, and both append to messageList in
                // place.
                this.ValidatePolicyManagement(ref messageList);
                this.ValidateScheduleOptions(ref messageList);
            }
            // Only validate arguments below if we are in object level recovery mode
            if (args.Contains(CliOption.ObjectLevelRecoveryAction))
            {
                // Object-level recovery needs at least one object-type option.
                this.ValidateObjectLevelRecoveryAction(ref messageList);
            }

            // A snapshot of every message in the order added, possibly empty.
            messages = messageList.ToArray();
            return messageList.Count == 0;
        }

        /// <summary>
        /// One message when all eight object-type options are absent. Any single one present
        /// satisfies the rule, and their values are not inspected.
        /// </summary>
        private void ValidateObjectLevelRecoveryAction(ref List<string> messages)
        {
            if (!args.Contains(CliOption.ConstraintObjects) &&
                !args.Contains(CliOption.FunctionObjects) &&
                !args.Contains(CliOption.SchemaObjects) &&
                !args.Contains(CliOption.StoredProcedureObjects) &&
                !args.Contains(CliOption.TableObjects) &&
                !args.Contains(CliOption.UserDefinedTypeObjects) &&
                !args.Contains(CliOption.ViewObjects) &&
                !args.Contains(CliOption.XmlCollectionObjects))
            {
                messages.Add("Missing required objects to restore.");
            }
        }

        private void ValidateScheduleOptions(ref List<string> messageList)
        {
            // {0} receives the option name and {1} the comma-joined list of accepted aliases.
            const string templateInvalidValues = "{0} has invalid values. Valid values are: {1}";
            // Schedule messages collect locally and are appended to messageList in one block at
            // the end.
            var msgs = new List<string>();
            this.args.ProcessAll(CliOption.Schedule, delegate(CommandLineArgument a)
                                                 {
                                                     // Schedule must match one of Schedule_Args. The
                                                     // message lists every alias, not only the first of a
                                                     // set.
                                                     if (!ArgumentHelper.AnyMatch(a.Value, CliOption.Schedule_Args))
                                                     {
                                                         msgs.Add(string.Format(templateInvalidValues,
                                                                                a.Name,
                                                                                string.Join(", ", CliOption.Schedule_Args)));
                                                     }
                                                 });
            this.args.ProcessAll(CliOption.MonthDay, delegate(CommandLineArgument a)
                                                 {
                                                     // MonthDay is checked the same way against
                                                     // MonthDay_Args.
                                                     if (!ArgumentHelper.AnyMatch(a.Value, CliOption.MonthDay_Args))
                                                     {
                                                         msgs.Add(string.Format(templateInvalidValues,
                                                                             a.Name,
                                                                             string.Join(", ", CliOption.MonthDay_Args)));
                                                     }
                                                 });
            this.args.ProcessAll(CliOption.Day, delegate(CommandLineArgument a)
                                                 {
                                                     // With several values, Day is read as a list of
                                                     // weekdays. With one value, it may be a weekday
                                                     // keyword or a day-of-month number.
                                                     if (a.Values.Count > 1)
                                                     {
                                                         // Day of week validation
                                                         foreach (string argValue in a.Values)
                                                         {
                                                             // Each unrecognised weekday adds its own message, so
                                                             // two bad values give two identical messages.
                                                             if (!ArgumentHelper.AnyMatch(argValue, false, CliOption.Day_Args))
                                                             {
                                                                 msgs.Add(string.Format(templateInvalidValues,
                                                                                        a.Name,
                                                                                        string.Join(", ", CliOption.Day_Args)));
                                                             }
                                                         }
                                                     }
                                                     else
                                                     {
                                                         // Day of Month validation
                                                         int dayValue;
                                                         // A single value passes if it is a Day_Args keyword,
                                                         // or if it parses as an int inside Day_Range.
                                                         // Because of short-circuiting, TryParse runs only
                                                         // when the keyword test fails.
                                                         if (!ArgumentHelper.AnyMatch(a.Value, false, CliOption.Day_Args) && (!int.TryParse(a.Value, out dayValue) || !(CliOption.Day_Range.IsValid(dayValue))))
                                                         {
                                                             // Lists the numeric range and the weekday keywords
                                                             // together as the valid choices.
                                                             msgs.Add(string.Format(templateInvalidValues,
                                                                                a.Name,
                                                                                "number from " + CliOption.Day_Range.ToString() +
                                                                                " or " +
                                                                                string.Join(", ", CliOption.Day_Args)));
                                                         }
                                                     }
                                                 });
            // StartTime, EndTime, StartDate and EndDate all use the same DateTime.TryParse test,
            // so times and dates share one idea of a valid format.
            this.args.ProcessAll(CliOption.StartTime, delegate(CommandLineArgument a)
                                                    {
                                                        msgs.AddRange(TestIsDateTime(a));
                                                    });
            this.args.ProcessAll(CliOption.EndTime, delegate(CommandLineArgument a)
                                                  {
                                                      msgs.AddRange(TestIsDateTime(a));
                                                  });
            this.args.ProcessAll(CliOption.StartDate, delegate(CommandLineArgument a)
                                                    {
                                                        msgs.AddRange(TestIsDateTime(a));
                                                    });
            this.args.ProcessAll(CliOption.EndDate, delegate(CommandLineArgument a)
                                                  {
                                                      msgs.AddRange(TestIsDateTime(a));
                                                  });
            this.args.ProcessAll(CliOption.Every, delegate(CommandLineArgument a)
                                                {
                                                    // Every must be an int greater than zero.
                                                    msgs.AddRange(TestIsPositiveInt(a));
                                                });
            // A Frequency with a Once alias among any of its values requires StartTime. The rule
            // is one-way, so StartTime alone is fine, and other frequencies do not need it.
            msgs.AddRange(TestDependencies(CliOption.Frequency,
                                               ArgumentValuePosition.Anywhere,
                                               CliOption.Frequency_Once,
                                               false,
                                               false,
                                               CliOption.StartTime));
            // Messages are added only after all schedule checks finish, keeping them grouped in
            // the output.
            messageList.AddRange(msgs);
        }

        /// <summary>
        /// Checks name lengths first, then per-type create rules, then edit and copy rules, then
        /// the enable/disable flags, each appending to the same list. A command carrying both a
        /// create and an edit action gets both sets of checks.
        /// </summary>
        private void ValidatePolicyManagement(ref List<string> messages)
        {
            //policy name length
           this.ValidatePolicyName(ref messages);

            // create policy
            CommandLineArgument cliPolicyManagementAction = args.GetFirst(CliOption.CreatePolicyAction);
            CommandLineArgument cliEditPolicyManagementAction = args.GetFirst(CliOption.EditPolicyAction);
            CommandLineArgument cliCopyPolicyManagementAction = args.GetFirst(CliOption.CopyPolicyAction);
            // Each type check scans all of the create action's values. If those values include
            // aliases of several policy types, each matching set of rules runs.
            if (cliPolicyManagementAction != null)
            {
                // backup policy creation
                if (ArgumentHelper.AnyMatch(cliPolicyManagementAction.Values, CliOption.Backup_Policy_Type))
                {
                    this.ValidateBackupCreatePolicyManagement(ref messages);
                }
                // restore policy creation
                if (ArgumentHelper.AnyMatch(cliPolicyManagementAction.Values, CliOption.Restore_Policy_Type))
                {
                    this.ValidateRestoreCreatePolicyManagement(ref messages);
                }
                // log shipping type creation
                if (ArgumentHelper.AnyMatch(cliPolicyManagementAction.Values, CliOption.LogShip_Policy_Type))
                {
                    this.ValidateLogShippingCreatePolicyManagement(ref messages);
                }

                // disk mirroring dependencies to validate for create
                messages.AddRange(TestDependencies(CliOption.EnableMirroring,
                                                 ArgumentValuePosition.First,
                                                 null,
                                                 false,
                                                 false,
                                                 CliOption.MirrorFile));
                // On create, EnableMirroring (the unnumbered call above), PolicyDeleteMirror and
                // FailOnMirrorError each require MirrorFile. The rule is one-way, so MirrorFile
                // alone is fine. Null tests with First make any occurrence count.
                messages.AddRange(TestDependencies(CliOption.PolicyDeleteMirror,
                                                 ArgumentValuePosition.First,
                                                 null,
                                                 false,
                                                 false,
                                                 CliOption.MirrorFile));
                messages.AddRange(TestDependencies(CliOption.FailOnMirrorError,
                                                   ArgumentValuePosition.First,
                                                   null,
                                                   false,
                                                   false,
                                                   CliOption.MirrorFile));

                // On create, EncryptionType and PolicyBackupEncryptionPassword must appear
                // together. The rule is bidirectional, so each one given without the other is
                // reported.
                messages.AddRange(TestDependencies(CliOption.EncryptionType, ArgumentValuePosition.Anywhere, null, true, false, CliOption.PolicyBackupEncryptionPassword));
            }

            // edit policy
            if (cliEditPolicyManagementAction != null)
            {
                // validate Backup dependencies to update for editing policy
                this.ValidateBackupEditPolicyManagement(ref messages);
                // validate Restore dependencies to update for edit policy
                if (!args.Contains(CliOption.SecondaryDatabase))
                {
                    // Edit checks restore rules only when SecondaryDatabase is absent, and
                    // log-shipping rules only when PolicyTargetDatabase is absent.
                    this.ValidateRestoreEditPolicyManagement(ref messages);
                }
                // validate Log Shipping dependencies to update for edit policy
                if (!args.Contains(CliOption.PolicyTargetDatabase))
                {
                    this.ValidateLogShippingEditPolicyManagement(ref messages);
                }
            }

            //copy policy
            if (cliCopyPolicyManagementAction != null)
            {
                // validate Backup dependencies for copying policy
                this.ValidateBackupEditPolicyManagement(ref messages);
                // validate Restore dependencies for copying policy
                if (!args.Contains(CliOption.SecondaryDatabase))
                {
                    // Copy applies exactly the same rules as edit.
                    this.ValidateRestoreEditPolicyManagement(ref messages);
                }
                // validate Log Shipping dependencies for copying policy
                if (!args.Contains(CliOption.PolicyTargetDatabase))
                {
                    this.ValidateLogShippingEditPolicyManagement(ref messages);
                }
            }

            // validateEnablePolicy
            this.ValidateEnablePolicyParameter(ref messages);
        }

        /// <summary>
        /// A create whose first value is a backup-type alias requires IncludeInstance and
        /// IncludeDatabases, each missing one reported separately. The edit rules then apply on
        /// top.
        /// </summary>
        private void ValidateBackupCreatePolicyManagement(ref List<string> messages)
        {
            // First, not Anywhere, here: the type must be the action's first value for these
            // requirements to trigger.
            messages.AddRange(TestDependencies(CliOption.CreatePolicyAction,
                                               ArgumentValuePosition.First,
                                               CliOption.Backup_Policy_Type,
                                               false,
                                               false,
                                               CliOption.IncludeInstance,
                                               CliOption.IncludeDatabases));
            this.ValidateBackupEditPolicyManagement(ref messages);
        }

        private void ValidateBackupEditPolicyManagement(ref List<string> messages)
        {
            // Backup-policy messages collect behind a heading line so they read as one group in
            // the output.
            var msgs = new List<string>();
            // The heading sits at index 0. The next rule makes IncludeInstance and
            // IncludeDatabases appear together, since it is bidirectional.
            msgs.Add("For Backup Policy Management: ");
            // server options requried for backup policies
            msgs.AddRange(TestDependencies(CliOption.IncludeInstance,
                                               ArgumentValuePosition.First,
                                               null,
                                               true,
                                               false,
                                               CliOption.IncludeDatabases));
            // Exclude needs both IncludeDatabases and IncludeInstance. The rule is not
            // mutuallyExclusive, so each missing one gets its own message.
            msgs.AddRange(TestDependencies(CliOption.Exclude,
                                               ArgumentValuePosition.Anywhere,
                                               null,
                                               false,
                                               false,
                                               CliOption.IncludeDatabases,
                                               CliOption.IncludeInstance));

            var backupType = this.args.GetAll(CliOption.BackupType);
            // Duplicate counting matters only when BackupType appears more than once. A policy may
            // carry full, diff and log types, but each at most once.
            if (backupType.Count > 1)
            {
                // Counts occurrences whose value matches each type's aliases. For example,
                // BackupType full, full, log gives counts 2, 0 and 1, and one message for full.
                int fullBackupTypeCount = backupType.Count(t => ArgumentHelper.AnyMatch(t.Value, CliOption.BackupType_Full));
                int diffBackupTypeCount = backupType.Count(t => ArgumentHelper.AnyMatch(t.Value, CliOption.BackupType_Diff));
                int logBackupTypeCount = backupType.Count(t => ArgumentHelper.AnyMatch(t.Value, CliOption.BackupType_Log));
                if (fullBackupTypeCount > 1)
                {
                    // Names the option with the first alias of the repeated type and the actual
                    // count.
                    msgs.Add(string.Format("{0} {1} occurs too many times({2}).Maximum allowed is 1.",
                                      CliOption.BackupType.Name,
                                      CliOption.BackupType_Full.First(),
                                      fullBackupTypeCount));
                }
                if (diffBackupTypeCount > 1)
                {
                    msgs.Add(string.Format("{0} {1} occurs too many times({2}).Maximum allowed is 1.",
                                      CliOption.BackupType.Name,
                                      CliOption.BackupType_Diff.First(),
                                      diffBackupTypeCount));
                }
                if (logBackupTypeCount > 1)
                {
                    msgs.Add(string.Format("{0} {1} occurs too many times({2}).Maximum allowed is 1.",
                                      CliOption.BackupType.Name,
                                      CliOption.BackupType_Log.First(),
                                      logBackupTypeCount));
                }
            }
            // A count of 1 means only the heading, so no problem was found and nothing is added.
            if (msgs.Count > 1)
                messages.AddRange(msgs);
        }

        private void ValidateRestoreCreatePolicyManagement(ref List<string> messages)
        {
            // A restore-policy create needs both target and source instance and database options
            // and SourceBackupPolicy. Each missing one gets its own message, and the edit rules
            // follow.
            messages.AddRange(TestDependencies(CliOption.CreatePolicyAction,
                                               ArgumentValuePosition.First,
                                               CliOption.Restore_Policy_Type,
                                               false,
                                               false,
                                               CliOption.PolicyTargetInstance,
                                               CliOption.PolicyTargetDatabase,
                                               CliOption.PolicySourceInstance,
                                               CliOption.PolicySourceDatabase,
                                               CliOption.SourceBackupPolicy));
            this.ValidateRestoreEditPolicyManagement(ref messages);
        }

        private void ValidateRestoreEditPolicyManagement(ref List<string> messages)
        {
            var msgs = new List<string>();
            // Heading for the restore group. Source instance pairs with source database and
            // SourceBackupPolicy, and target instance with target database, both ways. Anywhere
            // with null tests makes any occurrence count.
            msgs.Add("For Restore Policy Management: ");
            // policy dependencies
            msgs.AddRange(TestDependencies(CliOption.PolicySourceInstance,
                                               ArgumentValuePosition.Anywhere,
                                               null,
                                               true,
                                               false,
                                               CliOption.PolicySourceDatabase, CliOption.SourceBackupPolicy));
            msgs.AddRange(TestDependencies(CliOption.PolicyTargetInstance,
                                               ArgumentValuePosition.Anywhere,
                                               null,
                                               true,
                                               false,
                                               CliOption.PolicyTargetDatabase));
            // A server option needs its matching instance and database. The rule is one-way, so
            // those can be given without a server.
            msgs.AddRange(TestDependencies(CliOption.PolicySourceServer,
                                               ArgumentValuePosition.Anywhere,
                                               null,
                                               false,
                                               false,
                                               CliOption.PolicySourceInstance, CliOption.PolicySourceDatabase));
            msgs.AddRange(TestDependencies(CliOption.PolicyTargetServer,
                                               ArgumentValuePosition.Anywhere,
                                               null,
                                               false,
                                               false,
                                               CliOption.PolicyTargetInstance, CliOption.PolicyTargetDatabase));
            // The heading alone is dropped, as in the backup group.
            if (msgs.Count > 1)
                messages.AddRange(msgs);
        }

        private void ValidateLogShippingCreatePolicyManagement(ref List<string> messages)
        {
            // A log-shipping create requires source instance, source database, NetworkPath and
            // SecondaryDatabase. Then come the edit rules and the pre- and post-command file
            // checks, which run only on create.
            messages.AddRange(TestDependencies(CliOption.CreatePolicyAction, ArgumentValuePosition.First,
                                               CliOption.LogShip_Policy_Type,
                                               false, false, CliOption.PolicySourceInstance,
                                               CliOption.PolicySourceDatabase, CliOption.NetworkPath,
                                               CliOption.SecondaryDatabase));
            this.ValidateLogShippingEditPolicyManagement(ref messages);
            this.CheckValidFilePath(ref messages);
        }

        private void ValidateLogShippingEditPolicyManagement(ref List<string> messages)
        {
            var msgs = new List<string>();
            // Heading for the log-shipping group, dropped again if nothing follows it.
            msgs.Add("For Log Shipping Policy Management: ");
            this.args.ProcessAll(CliOption.PolicyRecoveryMode, delegate(CommandLineArgument a)
                                                 {
                                                     // PolicyRecoveryMode for a secondary database
                                                     // accepts only NoRecovery or Standby aliases, so a
                                                     // Recovery value is rejected here.
                                                     if (!ArgumentHelper.AnyMatch(a.Value, CliOption.RecoveryMode_NoRecovery) && !ArgumentHelper.AnyMatch(a.Value, CliOption.RecoveryMode_Standby))
                                                     {
                                                         msgs.Add(string.Format("Invalid value given for {0}. Restriction for \"secondary\" databases. Allowed values are {1} and {2}.", a.Name,
                                                                             string.Join(", ", CliOption.RecoveryMode_NoRecovery), string.Join(", ", CliOption.RecoveryMode_Standby)));
                                                     }
                                                 });
            this.args.ProcessAll(CliOption.PolicySecondaryDbInitializationType, delegate(CommandLineArgument a)
                                                 {
                                                     // The initialization type must be one of
                                                     // PolicySecondaryDbInitializationType_Args, all of
                                                     // which are listed in the message.
                                                     if (!ArgumentHelper.AnyMatch(a.Value, CliOption.PolicySecondaryDbInitializationType_Args))
                                                     {
                                                         msgs.Add(string.Format("Invalid value given for {0}. Allowed values are [{1}].", a.Name,
                                                                                string.Join(", ", CliOption.PolicySecondaryDbInitializationType_Args)));
                                                     }
                                                 });
            // When any initialization-type value matches the Selection alias set,
            // PolicySecondaryDbInitializationBackupFile is required. Other types do not need it.
            msgs.AddRange(TestDependencies(CliOption.PolicySecondaryDbInitializationType,
                                               ArgumentValuePosition.Anywhere, CliOption.PolicySecondaryDbInitializationType_Selection, false, false,
                                               CliOption.PolicySecondaryDbInitializationBackupFile));

            // SecondaryDatabase and PolicyTargetInstance must appear together.
            msgs.AddRange(TestDependencies(CliOption.SecondaryDatabase,
                                   ArgumentValuePosition.Anywhere, null, true, false,
                                   CliOption.PolicyTargetInstance));
            if (msgs.Count > 1)
                messages.AddRange(msgs);
        }

        private void CheckValidFilePath(ref List<string> messages)
        {
            // Each pre-backup and post-backup destination is checked separately. The number passed
            // selects the wording.
            var msgs = new List<string>();
            this.args.ProcessAll(CliOption.PreBackupDestination,
                                     delegate(CommandLineArgument a)
                                     {
                                         msgs.AddRange(CheckFilePathExists(a.Value, 1));
                                     });
            this.args.ProcessAll(CliOption.PostBackupDestination,
                                     delegate(CommandLineArgument a)
                                     {
                                         msgs.AddRange(CheckFilePathExists(a.Value, 2));
                                     });
            messages.AddRange(msgs);
        }

        /// <summary>
        /// prePost 1 means pre-backup and 2 means post-backup. An empty path gets a "please
        /// specify" message, and a non-empty one is checked with FileHelper.CheckFilePathExists. At
        /// most one message is returned, and any other prePost value returns none.
        /// </summary>
        private string[] CheckFilePathExists(string path, int prePost)
        {
            if (string.IsNullOrEmpty(path) && prePost == 1)
            {
                return new[] { string.Format("Please specify a valid command file to execute before the backup runs") };
            }
            if (string.IsNullOrEmpty(path) && prePost == 2)
            {
                return new[] { string.Format("Please specify a valid command file to execute after the backup completes") };
            }
            if (!string.IsNullOrEmpty(path) && prePost == 1)
            {
                // A false result from FileHelper.CheckFilePathExists is reported. The message
                // names the backup service account as the one that must reach the file.
                if (!FileHelper.CheckFilePathExists(path))
                {
                    return new[] { string.Format("The file specified for the pre-backup command does not exist or is not accessible by the SQL Safe Backup Service account") };
                }
            }
            if (!string.IsNullOrEmpty(path) && prePost == 2)
            {
                if (!FileHelper.CheckFilePathExists(path))
                {
                    return new[] { string.Format("The file specified for the post-backup command does not exist or is not accessible by the SQL Safe Backup Service account") };
                }
            }
            // Empty result when the path was given and the helper found it.
            return new string[0];
        }

        /// <summary>
        /// Checks every policy name given: the new name, the source backup policy, the name after
        /// the type on create, and the first value on edit and copy.
        /// </summary>
        private void ValidatePolicyName(ref List<string> messages)
        {
            var msgs = new List<string>();
            this.args.ProcessAll(CliOption.PolicyNewName,
                                 delegate(CommandLineArgument a)
                                 {
                                     msgs.AddRange(CheckPolicyNameLength(a.Value));
                                 });
            this.args.ProcessAll(CliOption.SourceBackupPolicy,
                                 delegate(CommandLineArgument a)
                                 {
                                     msgs.AddRange(CheckPolicyNameLength(a.Value));
                                 });
            this.args.ProcessAll(CliOption.CreatePolicyAction,
                                  delegate(CommandLineArgument a)
                                  {
                                      // For create, the policy name is the second value after the
                                      // type. A create action with a single value is reported as
                                      // an empty name.
                                      msgs.AddRange(CheckPolicyNameLength(a.Values.Count > 1 ? a.Values[1] : null));
                                  });
            this.args.ProcessAll(CliOption.EditPolicyAction,
                                  delegate(CommandLineArgument a)
                                  {
                                      // Edit and copy take the policy name as their first value.
                                      msgs.AddRange(CheckPolicyNameLength(a.Values[0]));
                                  });
            this.args.ProcessAll(CliOption.CopyPolicyAction,
                                  delegate(CommandLineArgument a)
                                  {
                                      msgs.AddRange(CheckPolicyNameLength(a.Values[0]));
                                  });
            messages.AddRange(msgs);
        }
        /// <summary>
        /// Returns one message for a null or empty name, or for a name whose length falls outside
        /// PolicyName_Range. Otherwise it returns an empty array.
        /// </summary>
        private string[] CheckPolicyNameLength(string policyName)
        {
            if (string.IsNullOrEmpty(policyName) || !CliOption.PolicyName_Range.IsValid(policyName.Length))
            {
                // A null or empty name shows as empty brackets, "Invalid policy name []". The
                // range is rendered through its own ToString.
                return
                    new[]
                        {
                            string.Format("Invalid policy name [{0}]. Valid name range is from {1}.",
                                          (string.IsNullOrEmpty(policyName) ? string.Empty : policyName),
                                          CliOption.PolicyName_Range)
                        };
            }
            return new string[0];
        }

        /// <summary>
        /// Each listed option's occurrences are tested with CheckIsValidEnablePolicyParameter, and
        /// the messages are appended in list order.
        /// </summary>
        private void ValidateEnablePolicyParameter(ref List<string> messages)
        {
            var msgs = new List<string>();
            this.args.ProcessAll(CliOption.PolicyContinueAfterError, (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyDisconnectUsers, (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyKeepReplication, (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyIncludeLogins,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyCrossBlade,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyReadWriteFileGroups,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyVerify,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyIncludeLogins,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.ReportTLog,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyContinueAfterError,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyChecksum,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));
            this.args.ProcessAll(CliOption.PolicyCopyOnly,
                                 (arg) => msgs.AddRange(this.CheckIsValidEnablePolicyParameter(arg)));

            messages.AddRange(msgs);
        }

        /// <summary>
        /// An argument whose Value is null or empty is accepted, meaning enabled by default.
        /// Otherwise ArgumentHelper.AnyMatch must find the enabled or disabled aliases among its
        /// values.
        /// </summary>
        private List<string> CheckIsValidEnablePolicyParameter(CommandLineArgument a)
        {
            var msgs = new List<string>();
            if (!string.IsNullOrEmpty(a.Value))
            {
                if (!ArgumentHelper.AnyMatch(a.Values, CliOption.ArgumentOption_Enabled)
                    && !ArgumentHelper.AnyMatch(a.Values, CliOption.ArgumentOption_Disabled))
                {
                    // {3} is the offending text: all values comma-joined when there are several,
                    // otherwise the single value. {1} and {2} list the enabled and disabled
                    // aliases.
                    msgs.Add(string.Format("{0} has invalid value [{3}]. Valid values are: for enabling [{1}], for disabling [{2}] or without values (option is enabled by default)",
                                           a.Name,
                                           string.Join(",", CliOption.ArgumentOption_Enabled),
                                           string.Join(",", CliOption.ArgumentOption_Disabled),
                                           (a.Values.Count > 1 ? string.Join(",", a.Values.ToArray()) : a.Value)));
                }
            }
            // Empty list when the argument passes. Callers append it with AddRange.
            return msgs;
        }

        private IList<string> TestTsm()
        {
            var messages = new List<string>();

            // TSM rules apply when the first occurrence of any of these eight actions has
            // CliOption.Tsm as its last value, compared without regard to case.
            if (IsLastValueMatch(CliOption.BackupAction, CliOption.Tsm, args) ||
                IsLastValueMatch(CliOption.RestoreAction, CliOption.Tsm, args) ||
                IsLastValueMatch(CliOption.VerifyAction, CliOption.Tsm, args) ||
                IsLastValueMatch(CliOption.ListBackupSetsAction, CliOption.Tsm, args) ||
                IsLastValueMatch(CliOption.ListDatabaseFilesAction, CliOption.Tsm, args) ||
                IsLastValueMatch(CliOption.BrowseAction, CliOption.Tsm, args) ||
                IsLastValueMatch(CliOption.ExpireAction, CliOption.Tsm, args) ||
                IsLastValueMatch(CliOption.ExtractAction, CliOption.Tsm, args))
            {
                // Browse, or an explicit TsmId, removes the need for the high-level and low-level
                // names. The low-level name is also not required when Delete is present.
                if (args.Contains(CliOption.BrowseAction) == false && !args.Contains(CliOption.TsmId))
                {
                    if (args.Contains(CliOption.TsmHighLevel) == false)
                    {
                        messages.Add(GetMissingArgumentMessage(CliOption.TsmHighLevel));                        
                    }

                    if (!args.Contains(CliOption.TsmLowLevel) && !args.Contains(CliOption.Delete))
                    {
                        messages.Add(GetMissingArgumentMessage(CliOption.TsmLowLevel));
                    }
                }

                // These OLR and file options are rejected for TSM operations. BackupFile is the
                // exception for Extract, where it is required instead.
                string invalidArg = "{0} cannot be used for TSM operations.";
                if (args.Contains(CliOption.Olr))
                {
                    messages.Add(string.Format(invalidArg, CliOption.Olr.Name));
                }
                if (args.Contains(CliOption.AdditionalBackupFile))
                {
                    messages.Add(string.Format(invalidArg, CliOption.AdditionalBackupFile));
                }
                if (args.Contains(CliOption.BackupFile) && !args.Contains(CliOption.ExtractAction))
                {
                    messages.Add(string.Format(invalidArg, CliOption.BackupFile));
                }

                // An Extract routed to TSM must name a BackupFile.
                if (!args.Contains(CliOption.BackupFile) && args.Contains(CliOption.ExtractAction))
                {
                    messages.Add(CliValidator.GetMissingArgumentMessage(CliOption.BackupFile));
                }
            }

            // TsmId must parse as an unsigned 64-bit number. This runs whether or not a TSM action
            // is present.
            args.ProcessAll(CliOption.TsmId, delegate(CommandLineArgument arg)
                                             {
                                                 messages.AddRange(TestIsUnsignedLong(arg));
                                             });
            args.ProcessAll(CliOption.TsmTcpPort, delegate(CommandLineArgument arg)
                                                   {
                                                       // An unparseable port stays 0 and falls below 1000,
                                                       // so it fails the range. For example, 1500 passes
                                                       // and 40000 fails.
                                                       int tcpPort = 0;
                                                       int.TryParse(arg.Value, out tcpPort);
                                                       if(tcpPort < 1000 || tcpPort > 32767)
                                                       {
                                                           messages.Add(string.Format("Value for {0} must be a number between 1000 and 32767.", CliOption.TsmTcpPort.Name));
                                                       }
                                                   });
            // Reports combined high-level and low-level lengths above 259: 200 + 59 = 259 passes,
            // 200 + 60 = 260 fails. Only the first occurrence of each option is measured.
            if (args.Contains(CliOption.TsmHighLevel) && args.Contains(CliOption.TsmLowLevel) && args.GetFirst(CliOption.TsmHighLevel).Value.Length + args.GetFirst(CliOption.TsmLowLevel).Value.Length > 259)
            {
                messages.Add(string.Format("The TSM path length specified by {0} and {1}, cannot exceed 260.", CliOption.TsmHighLevel.Name, CliOption.TsmLowLevel.Name));
            }
            return messages;
        }

        private IList<string> TestFileBackup()
        {
            var messages = new List<string>();

            // Applies only when the first Backup action has more than one value and the first
            // BackupType is a file alias.
            args.ProcessFirst(CliOption.BackupAction, delegate(CommandLineArgument arg)
                                                       {
                                                           if (arg.Values.Count > 1)
                                                           {
                                                               args.ProcessFirst(CliOption.BackupType,
                                                                                 delegate(CommandLineArgument arg2)
                                                                                     {
                                                                                         if (ArgumentHelper.AnyMatch(
                                                                                             arg2.Value,
                                                                                             CliOption.BackupType_File))
                                                                                         {
                                                                                             // Every Backup action value except the last is
                                                                                             // treated as a database. For example, values ["A",
                                                                                             // "B", "C"] give ["A", "B"], which is more than one
                                                                                             // and fails.
                                                                                             var values =
                                                                                                 arg.Values.GetRange(0,
                                                                                                                     arg.
                                                                                                                         Values
                                                                                                                         .
                                                                                                                         Count -
                                                                                                                     1);
                                                                                             // A file backup is refused for more than one
                                                                                             // database, or for any of the all, all-system or
                                                                                             // all-user keywords, as the message states.
                                                                                             if (values.Count > 1 ||
                                                                                                 ArgumentHelper.
                                                                                                     AnyMatch(values,
                                                                                                              CliOption.
                                                                                                                  DatabaseKeyword_All) ||
                                                                                                 ArgumentHelper.
                                                                                                     AnyMatch(values,
                                                                                                              CliOption.
                                                                                                                  DatabaseKeyword_AllSystem) ||
                                                                                                 ArgumentHelper.
                                                                                                     AnyMatch(values,
                                                                                                              CliOption.
                                                                                                                  DatabaseKeyword_AllUser))
                                                                                             {
                                                                                                 messages.Add(
                                                                                                     "FILE backups cannot be performed on more than one database at a time.");
                                                                                             }

                                                                                             // A file backup must also name a database file or
                                                                                             // file group, as either option.
                                                                                             if (args.GetFirst(
                                                                                                 CliOption.
                                                                                                     DatabaseFilename) ==
                                                                                                 null &&
                                                                                                 args.GetFirst(
                                                                                                     CliOption.
                                                                                                         DatabaseFileGroup)
                                                                                                 == null)
                                                                                             {
                                                                                                 messages.Add(
                                                                                                     string.Format(
                                                                                                         "FILE backups require {0} or {1} parameter.",
                                                                                                         CliOption.
                                                                                                             DatabaseFilename.
                                                                                                             Name,
                                                                                                         CliOption.
                                                                                                             DatabaseFileGroup.
                                                                                                             Name));
                                                                                             }
                                                                                         }
                                                                                     });
                                                           }
                                                       });

            return messages;
        }

        private static string GetMissingArgumentMessage(CommandLineArgumentToken token)
        {
            // Shared wording for a required option that is absent, using the token's Name.
            return string.Format("Missing required argument: {0}", token.Name);
        }

        /// <summary>
        /// Static, and given the collection explicitly. Returns true only when the first occurrence
        /// of actionToken has at least one value and its last value equals match, ignoring case
        /// under the invariant culture.
        /// </summary>
        private static bool IsLastValueMatch(CommandLineArgumentToken actionToken, string match, CommandLineArgumentCollection args)
        {
            bool isSpecified = false;
            args.ProcessFirst(actionToken, delegate(CommandLineArgument arg)
                                            {
                                                // The Count guard keeps an action with no values
                                                // from being indexed. Such an action leaves
                                                // isSpecified false.
                                                if (arg.Values.Count > 0 && arg.Values[arg.Values.Count - 1].Equals(match, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    isSpecified = true;
                                                }
                                            });
            return isSpecified;
        }

        /// <summary>
        /// Tells TestDependencies which parent values to compare with the tests. Nowhere inspects
        /// none, so every occurrence counts. Anywhere uses all values, and First uses the
        /// argument's Value.
        /// </summary>
        private enum ArgumentValuePosition { Nowhere, Anywhere, First, Last };

        /// <summary>
        /// Checks that dependant options accompany a parent option. parentTests holds alias
        /// strings: a parent occurrence qualifies only if one alias matches its selected values,
        /// and null means every occurrence qualifies. bidirectional also reports dependants given
        /// without a qualifying parent, and mutuallyExclusive means one dependant is enough.
        /// </summary>
        private IList<string> TestDependencies(CommandLineArgumentToken parent, CliValidator.ArgumentValuePosition parentValuePosition, string[] parentTests, bool bidirectional, bool mutuallyExclusive, params CommandLineArgumentToken[] dependants)
        {
            List<string> messages = new List<string>();
            if(parentTests == null)
            {
                // A single empty test makes every occurrence qualify, because empty entries are
                // treated as matched below.
                parentTests = new string[] { string.Empty };
            }
            // are any of the dependant arguments specified without the parent?
            if(bidirectional)
            {
                // Reverse direction: each dependant that is present needs a parent occurrence
                // whose selected values match a test.
                foreach(CommandLineArgumentToken interdependant in dependants)
                {
                    if(args.Contains(interdependant))
                    {
                        CommandLineArgumentCollection matches = args.GetAll(parent);
                        // With no parent at all, the message uses the first test alias, or just
                        // the parent name when there is none.
                        if(matches.Count == 0)
                        {
                            string patternValue = (parentTests.Length > 0) ? parentTests[0] : null;
                            if(string.IsNullOrEmpty(patternValue))
                            {
                                messages.Add(string.Format("{0} depends on {1}, which was not specified.", interdependant.Name, parent.Name));
                            }
                            else
                            {
                                messages.Add(string.Format("{0} depends on \"{1} {2}\", which was not specified.", interdependant.Name, parent.Name, patternValue));
                            }
                        }
                        else
                        {
                            // When parent occurrences exist, each one that matches no test
                            // produces its own message. Two non-matching occurrences therefore
                            // report the same dependant twice.
                            foreach(CommandLineArgument match in matches)
                            {
                                // Stays null for Nowhere, which the test loop below treats as
                                // matched.
                                string[] parentMatches = null;
                                switch(parentValuePosition)
                                {
                                    case ArgumentValuePosition.Anywhere:
                                        parentMatches = match.Values.ToArray();
                                        break;
                                    case ArgumentValuePosition.First:
                                        parentMatches = new string[] { match.Value };
                                        break;
                                    case ArgumentValuePosition.Last:
                                        if(parentMatches.Length > 0)
                                        {
                                            parentMatches = new string[] { match.Values[match.Values.Count - 1] };
                                        }
                                        break;
                                }
                                bool isChildSatisfied = false;
                                for(int i = 0; i < parentTests.Length; i++)
                                {
                                    // Empty or null tests, or nothing to compare, count as
                                    // satisfied. Otherwise ArgumentHelper.AnyMatch compares the
                                    // alias with the selected values, and the first success stops
                                    // the loop.
                                    if(parentMatches != null && parentMatches.Length > 0 && parentTests[i] != null && !parentTests[i].Equals(string.Empty))
                                    {
                                        isChildSatisfied = ArgumentHelper.AnyMatch(parentTests[i], parentMatches);
                                    }
                                    else isChildSatisfied = true;

                                    if(isChildSatisfied) break;
                                }
                                if(!isChildSatisfied)
                                {
                                    // The first alias, trimmed, is quoted with the parent name as
                                    // the form that was expected.
                                    string patternValue = (parentTests.Length > 0) ? parentTests[0].Trim() : null;
                                    if(string.IsNullOrEmpty(patternValue))
                                    {
                                        messages.Add(string.Format("{0} depends on {1}, which was not specified.", interdependant.Name, parent.Name));
                                    }
                                    else
                                    {
                                        messages.Add(string.Format("{0} depends on \"{1} {2}\", which was not specified.", interdependant.Name, parent.Name, patternValue));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Forward direction: each parent occurrence that matches a test must be accompanied by
            // its dependants.
            CommandLineArgumentCollection parentArgs = args.GetAll(parent);
            foreach(CommandLineArgument parentArg in parentArgs)
            {
                string[] parentMatches = null;
                switch(parentValuePosition)
                {
                    case ArgumentValuePosition.Anywhere:
                        parentMatches = parentArg.Values.ToArray();
                        break;
                    case ArgumentValuePosition.First:
                        parentMatches = new string[] { parentArg.Value };
                        break;
                    case ArgumentValuePosition.Last:
                        if(parentMatches.Length > 0)
                        {
                            parentMatches = new string[] { parentArg.Values[parentArg.Values.Count - 1] };
                        }
                        break;
                }

                // One pass per test alias. A null parentTests gives one pass with the empty test,
                // which always qualifies.
                for(int parentIdx = 0; parentIdx < parentTests.Length; parentIdx++)
                {
                    bool isParent = false;
                    if(parentMatches != null && parentMatches.Length > 0 && parentTests[parentIdx] != null && !parentTests[parentIdx].Equals(string.Empty))
                    {
                        isParent = ArgumentHelper.AnyMatch(parentTests[parentIdx], parentMatches);
                    }
                    else isParent = true;

                    if(isParent)
                    {
                        // Lists dependants absent from the whole collection. A dependant present
                        // anywhere on the command line counts; it need not sit next to the parent.
                        List<CommandLineArgumentToken> missingDependants = new List<CommandLineArgumentToken>();
                        foreach(CommandLineArgumentToken dependant in dependants)
                        {
                            if(!args.Contains(dependant))
                            {
                                missingDependants.Add(dependant);
                            }
                        }

                        if(mutuallyExclusive)
                        {
                            // For mutually exclusive dependants, only the case where every one is
                            // missing is an error. That case produces a single message naming them
                            // all.
                            if(missingDependants.Count == dependants.Length)
                            {
                                StringBuilder missingDependantsConjoined = new StringBuilder();
                                // Joins names English-style: two give "A or B", three give "A, B,
                                // or C". Comma separators appear only when there are more than
                                // two, and "or " goes before the last.
                                for(int nextDependantIdx = 0; nextDependantIdx < dependants.Length; nextDependantIdx++)
                                {
                                    if(nextDependantIdx > 0)
                                    {
                                        if(dependants.Length > 2)
                                        {
                                            missingDependantsConjoined.Append(", ");
                                        }
                                        else
                                        {
                                            missingDependantsConjoined.Append(" ");
                                        }
                                    }
                                    if(dependants.Length > 1 && nextDependantIdx == dependants.Length - 1)
                                    {
                                        missingDependantsConjoined.Append("or ");
                                    }
                                    // Appends the token formatted by AppendFormat, that is, its
                                    // ToString text.
                                    missingDependantsConjoined.AppendFormat("{0}", dependants[nextDependantIdx]);
                                }
                                // Without a test value, the message names just the parent. With
                                // one, it quotes "parent value" as the trigger.
                                if(string.IsNullOrEmpty(parentTests[parentIdx]))
                                {
                                    messages.Add(string.Format("{0} requires {1} which were not specified.", parent.Name, missingDependantsConjoined.ToString().Trim(new[] { ' ', ',' })));
                                }
                                else
                                {
                                    messages.Add(string.Format("\"{0} {1}\" requires {2} which were not specified.", parent.Name, parentTests[parentIdx], missingDependantsConjoined.ToString().TrimEnd(new[] { ' ', ',' })));
                                }
                            }
                        }
                        else
                        {
                            // Non-exclusive dependants get one message for each missing dependant.
                            foreach(CommandLineArgumentToken unspecifiedDependant in missingDependants)
                            {
                                if(string.IsNullOrEmpty(parentTests[parentIdx]))
                                {
                                    messages.Add(string.Format("{0} requires {1}, which was not specified.", parent.Name, unspecifiedDependant.Name));
                                }
                                else
                                {
                                    messages.Add(string.Format("\"{0} {1}\" requires {2}, which was not specified.", parent.Name, parentTests[parentIdx], unspecifiedDependant.Name));
                                }
                            }
                        }
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Returns no messages when the Guid constructor accepts arg.Value, and one message when it
        /// throws FormatException.
        /// </summary>
        private static IList<string> TestIsGuid(CommandLineArgument arg)
        {
            try
            {
                new Guid(arg.Value);
                return EmptyStringArray;
            }
            catch(FormatException)
            {
                return new[] {string.Format("Value for {0} must be a GUID.", arg.Name)};
            }
        }

        /// <summary>
        /// DateTime.TryParse follows the current culture, so the accepted date layouts depend on
        /// the machine's settings. A time alone also parses, taking today's date.
        /// </summary>
        private static IList<string> TestIsDateTime(CommandLineArgument arg)
        {
            DateTime testDateTime;
            if(!DateTime.TryParse(arg.Value, out testDateTime))
            {
                return new[] { string.Format("Value for {0} must be a date.", arg.Name) };
            }
            return EmptyStringArray;
        }
        /// <summary>
        /// ulong.TryParse rejects negatives, fractions and values above ulong.MaxValue. Each
        /// rejection returns one message.
        /// </summary>
        private static IList<string> TestIsUnsignedLong(CommandLineArgument arg)
        {
            ulong test;
            if(!ulong.TryParse(arg.Value, out test))
            {
                return new[] {string.Format("Value for {0} must be a positive number.", arg.Name)};
            }
            return EmptyStringArray;
        }

        /// <summary>
        /// Any parse failure leaves test at 0, so non-numbers, values beyond int range, zero and
        /// negatives all get the same message. For example, "5" passes, while "0" and "abc" fail.
        /// </summary>
        private static IList<string> TestIsPositiveInt(CommandLineArgument arg)
        {
            int test = 0;
            int.TryParse(arg.Value, out test);
            if (test <= 0)
            {
                return new[] { string.Format("Value for {0} must be a positive number.", arg.Name) };
            }
            return EmptyStringArray;
        }

        /// <summary>
        /// values is a list of alias arrays, and arg.Value is accepted if ArgumentHelper.AnyMatch
        /// finds it in any one of them. The first match ends the search.
        /// </summary>
        private static IList<string> TestIsValidValue(CommandLineArgument arg, params string[][] values)
        {
            bool found = false;
            foreach(string[] value in values)
            {
                if(ArgumentHelper.AnyMatch(arg.Value, value))
                {
                    found = true; break;
                }
            }
            if(found == false)
            {
                List<string> valueNames = new List<string>();
                foreach(string[] value in values)
                {
                    // On failure, only each array's first alias is listed, joined with commas, so
                    // other aliases stay accepted but unadvertised.
                    valueNames.Add(value[0]);
                }
                return new[] {string.Format("Invalid value given for {0}.  Allowed values are {1}.", arg.Name, string.Join(", ", valueNames.ToArray()))};
            }
            return EmptyStringArray;
        }

        private static IList<string> TestIsBoolean(CommandLineArgument arg)
        {
            try
            {
                // Convert.ToBoolean parses "true" or "false", ignoring case and surrounding
                // whitespace. Other text throws FormatException and yields the message.
                Convert.ToBoolean(arg.Value);
                return EmptyStringArray;
            }
            catch(FormatException)
            {
                return new[] { string.Format("Value for {0} must be 'true' or 'false'.", arg.Name) };
            }
        }
    }
}
