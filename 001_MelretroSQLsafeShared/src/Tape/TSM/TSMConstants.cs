/*
 * Collects fixed values for the TSM tape code: error message texts, filespace registration values,
 * a numeric result code and buffer size limits. Messages containing {0} are format strings that
 * expect one argument, the offending offset or count.
 */
namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    public static class TSMConstants
    {
        internal const string UnknownProviderGeneric = "Unknown tape vendor.";
        internal const string TsmLibraryNotFound = "TSM library tsmapi.dll not found.";
        internal const string TsmLibraryVersionMismatch = "TSM library tsmapi.dll version is incompatible.";
        internal const string TsmNotReady = "The TSM environment and session have not been initialized.";
        internal const string StreamWriteInvalidOffset = "TapeStream Error: Cannot write buffer to tape provider, offset of {0} is invalid.";
        internal const string StreamWriteInvalidCount = "TapeStream Error: Cannot write buffer to tape provider, byte count of {0} is invalid.";
        internal const string StreamReadInvalidOffset = "TapeStream Error: Cannot read from tape provider buffer, offset of {0} is invalid.";
        internal const string StreamReadInvalidCount = "TapeStream Error: Cannot read from tape provider buffer, byte count of {0} is invalid.";
        internal const string InvalidOperationWrite = "TSM has not been opened for writing.";
        internal const string InvalidOperationRead = "TSM has not been opened for reading.";
        internal const string DataBufferEmpty = "Cannot perform read operation, data buffer is not initialized.";

        internal const string FilespaceType = "SQLsafeFilespace";
        internal const string FilespaceName = "SQLsafe";
        internal const string FilespaceInfo = "SQLsafeFilespace";
        /// <summary>
        /// Same type as DosFilespaceAttrib.driveLetter, which that struct marshals with the default
        /// ANSI charset as a single byte.
        /// </summary>
        internal const char FilespaceDriveLetter = 'C';

        internal const string ApplicationType = "SQLsafe";

        internal const int FileSpaceAlreadyRegistered = 2062;

        /// <summary>
        /// 1048576 bytes is 1 MiB and 4194304 is 4 MiB; the default equals the minimum.
        /// </summary>
        internal const int MinBufferSize = 1048576;
        internal const int MaxBufferSize = 4194304;
        internal const int DefaultBufferSize = 1048576;

        /// <summary>
        /// The only public member; the verbatim string holds a single backslash.
        /// </summary>
        public const string DirectoryDelimiter = @"\";
    }
}
