/*
 * Encrypts a password given on the command line and prints the encrypted form. Each instance
 * handles one of four password kinds. The kind given to the constructor picks the parser, the
 * option the password is read from, the encryption routine and the output message. The plain
 * password is accepted only if its length is between 8 and 24 characters.
 */
using System;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Application.CommandLine
{
    internal sealed class EncryptPasswordWorker : CliWorker
    {
        /// <summary>
        /// Fixed at construction. Both Parser and Execute switch on it, so they always agree on the
        /// option being handled.
        /// </summary>
        private readonly PasswordType passwordType;

        internal enum PasswordType
        {
            BackupPassword,
            RestorePassword,
            SqlPassword,
            WindowsPassword
        }

        internal EncryptPasswordWorker(PasswordType passwordType)
        {
            this.passwordType = passwordType;
        }

        internal override bool ShowBanner
        {
            get { return true; }
        }

        internal override CommandLineParser Parser
        {
            get
            {
                switch (passwordType)
                {
                    case PasswordType.BackupPassword:
                        return CliParsers.EncryptBackupPassword;
                    case PasswordType.RestorePassword:
                        return CliParsers.EncryptRestorePassword;
                    case PasswordType.SqlPassword:
                        return CliParsers.EncryptSqlPassword;
                    case PasswordType.WindowsPassword:
                        return CliParsers.EncryptWindowsPassword;
                    default:
                        // Reached only for a value outside the four named kinds, for example an
                        // integer cast to PasswordType.
                        throw new InvalidOperationException(@"Cannot determine appropriate Parser.");
                }
            }
        }

        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            string password;
            // Each case reads its own action option and prints the result with its own resource
            // message. An invalid password returns Error after IsPasswordValid has printed the
            // reason.
            switch (passwordType)
            {
                case PasswordType.BackupPassword:
                    if (IsPasswordValid(args, CliOption.EncryptBackupPasswordAction, out password))
                    {
                        Console.WriteLine(Resources.Info_EncryptedBackupPassword_1, EncryptionHelper.EncryptBackupPassword(password));
                        return CliResult.Success;
                    }
                    return CliResult.Error;
                case PasswordType.RestorePassword:
                    if (IsPasswordValid(args, CliOption.EncryptRestorePasswordAction, out password))
                    {
                        Console.WriteLine(Resources.Info_EncryptedRestorePassword_1, EncryptionHelper.EncryptRestorePassword(password));
                        return CliResult.Success;
                    }
                    return CliResult.Error;
                case PasswordType.SqlPassword:
                    if (IsPasswordValid(args, CliOption.EncryptSqlPasswordAction, out password))
                    {
                        Console.WriteLine(Resources.Info_EncryptedSqlPassword_1, EncryptionHelper.EncryptSqlPassword(password));
                        return CliResult.Success;
                    }
                    return CliResult.Error;
                case PasswordType.WindowsPassword:
                    if (IsPasswordValid(args, CliOption.EncryptWindowsPasswordAction, out password))
                    {
                        Console.WriteLine(Resources.Info_EncryptedWindowsPassword_1, EncryptionHelper.EncryptWindowsPassword(password));
                        return CliResult.Success;
                    }
                    return CliResult.Error;
                default:
                    throw new InvalidOperationException(string.Format(Resources.Exception_UnsupportedOperation_1, passwordType));
            }
        }

        /// <summary>
        /// Takes the first argument for the given option and returns its value through password
        /// when the length check passes. Otherwise it prints the option name with the 8 and 24
        /// limits, sets password to null and returns false. A missing argument gets the same
        /// message as a wrong length.
        /// </summary>
        private static bool IsPasswordValid(CommandLineArgumentCollection args, CommandLineArgumentToken passwordToken, out string password)
        {
            if (passwordToken != null)
            {
                CommandLineArgument passwordArg = args.GetFirst(passwordToken);
                if (passwordArg != null && IsPasswordSufficient(passwordArg.Value))
                {
                    password = passwordArg.Value;
                    return true;
                }
            }
            Console.WriteLine(Resources.Error_EncryptedPasswordForActionInvalidLength_3, passwordToken.Name, 8, 24);
            password = null;
            return false;
        }

        private static bool IsPasswordSufficient(string password)
        {
            // Both bounds are inclusive. An 8- or 24-character password passes, while 7 or 25
            // characters, or null, fail.
            return (password != null 
                && password.Length >= 8 
                && password.Length <= 24);
        }
    }
}
