using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Process-wide log.  Entries go to a log file in the Log folder of the shared path (and to the
    /// console when asked); Debug entries are written only while the debug mode enables them.  The
    /// Event forms also write an entry to the Windows event log.
    /// </summary>
    public static class Logger
    {
        #region Enums

        /// <summary>
        /// The application writing the log.
        /// </summary>
        public enum EventApplication
        {
            Vcmd,
            FilterService,
            SQLvdbFilterService,
        }

        /// <summary>
        /// Event-log entry identifiers.
        /// </summary>
        public enum EventID
        {
            UnhandledExceptionOccurred = 1000,
            LicenseExpired = 1100,
            ConsolidatedTTL = 1101,
            FilterServiceSubSystemStartupSuccess = 1200,
            FilterServiceSubSystemStartupFailure = 1201,
            Filter_ServiceStart = 1300,
            Filter_ServiceStop = 1301,
            Filter_ServiceStartupFailure = 1302,
            Filter_ConfigChange = 1303,
        }

        #endregion Enums

        #region Fields

        private static readonly object syncRoot = new object();
        private static string applicationName = "SQLsafe";
        private static bool logToFile;
        private static bool logToConsole;
        private static bool logToEventLog;
        private static volatile DebugFlag debugMode = DebugFlag.Disabled;
        private static int recycleLimit = 6;
        private static long sizeLimit = 32L * 1024 * 1024;
        private static StreamWriter writer;

        /// <summary>
        /// Called when SetDebugMode turns debug logging on.
        /// </summary>
        public static Action EnabledCallback;

        #endregion Fields

        #region Setup

        /// <summary>
        /// Sets where the log goes.  The log file is named after <paramref name="name"/> and kept
        /// in the Log folder of <see cref="RegistrySettings.SharedPath"/>; it is opened on the
        /// first entry written.
        /// </summary>
        public static void Initialize(EventApplication app, string name, bool toFile, bool toConsole, bool toEventLog)
        {
            lock (syncRoot)
            {
                CloseWriter();
                applicationName = name;
                logToFile = toFile;
                logToConsole = toConsole;
                logToEventLog = toEventLog;
            }
        }

        /// <summary>
        /// Sets which debug entries are written, and the number of old log files kept and the size
        /// at which the log file is recycled.
        /// </summary>
        public static void SetDebugMode(DebugFlag mode, int logfileRecycleLimit, ByteSize logfileSizeLimit)
        {
            bool wasEnabled;
            lock (syncRoot)
            {
                wasEnabled = IsDebug;
                debugMode = mode;
                recycleLimit = logfileRecycleLimit;
                sizeLimit = (long)logfileSizeLimit;
            }

            Action callback = EnabledCallback;
            if (!wasEnabled && IsDebug && callback != null)
                callback();
        }

        /// <summary>
        /// Closes the log file.
        /// </summary>
        public static void Close()
        {
            lock (syncRoot)
            {
                CloseWriter();
            }
        }

        #endregion Setup

        #region Debug state

        /// <summary>
        /// True when any service debug flag is set.
        /// </summary>
        public static bool IsDebug
        {
            get { return (debugMode & DebugFlag.MASK_SERVICE) != 0; }
        }

        /// <summary>
        /// True when every one of the given flags is set in the debug mode.
        /// </summary>
        public static bool IsEnabled(params DebugFlag[] flags)
        {
            DebugFlag mode = debugMode;
            foreach (DebugFlag flag in flags)
            {
                if (flag == DebugFlag.Disabled || (mode & flag) != flag)
                    return false;
            }
            return true;
        }

        #endregion Debug state

        #region Log entries

        public static void Debug(object message)
        {
            if (IsDebug)
                Write("DEBUG", message, null);
        }

        public static void Debug(object message, Exception exception)
        {
            if (IsDebug)
                Write("DEBUG", message, exception);
        }

        public static void Debug(DebugFlag flag, object message)
        {
            if (IsEnabled(flag))
                Write("DEBUG", message, null);
        }

        public static void Debug(DebugFlag flag, object message, Exception exception)
        {
            if (IsEnabled(flag))
                Write("DEBUG", message, exception);
        }

        public static void DebugFormat(string format, params object[] args)
        {
            if (IsDebug)
                Write("DEBUG", string.Format(CultureInfo.InvariantCulture, format, args), null);
        }

        public static void DebugFormat(DebugFlag flag, string format, params object[] args)
        {
            if (IsEnabled(flag))
                Write("DEBUG", string.Format(CultureInfo.InvariantCulture, format, args), null);
        }

        public static void Info(object message)
        {
            Write("INFO", message, null);
        }

        public static void InfoFormat(string format, params object[] args)
        {
            Write("INFO", string.Format(CultureInfo.InvariantCulture, format, args), null);
        }

        public static void Warn(object message)
        {
            Write("WARN", message, null);
        }

        public static void Error(object message)
        {
            Write("ERROR", message, null);
        }

        public static void Error(object message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        public static void ErrorFormat(string format, params object[] args)
        {
            Write("ERROR", string.Format(CultureInfo.InvariantCulture, format, args), null);
        }

        #endregion Log entries

        #region Event-log entries

        public static void InfoEvent(EventID id, string message)
        {
            Write("INFO", message, null);
            WriteEvent(applicationName, message, EventLogEntryType.Information, id);
        }

        public static void InfoEventFormat(EventID id, string format, params object[] args)
        {
            InfoEvent(id, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public static void ErrorEvent(EventID id, string message)
        {
            Write("ERROR", message, null);
            WriteEvent(applicationName, message, EventLogEntryType.Error, id);
        }

        public static void ErrorEventFormat(EventID id, string format, params object[] args)
        {
            ErrorEvent(id, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public static void FatalEvent(EventID id, string message, Exception exception)
        {
            Write("FATAL", message, exception);
            WriteEvent(applicationName, message + Environment.NewLine + exception, EventLogEntryType.Error, id);
        }

        /// <summary>
        /// Writes what is known of a crash to a crash file in the log folder and to the event log.
        /// </summary>
        public static void FatalCrashDump(EventApplication app, string name, object exceptionObject)
        {
            string message = string.Format(CultureInfo.InvariantCulture, "{0} ({1}) is terminating on an unhandled exception.{2}{3}",
                name, app, Environment.NewLine, exceptionObject);
            Write("FATAL", message, null);
            try
            {
                string crashFile = Path.Combine(LogFolder,
                    string.Format(CultureInfo.InvariantCulture, "{0}_crash_{1:yyyyMMdd_HHmmss}.txt", name, DateTime.Now));
                Directory.CreateDirectory(LogFolder);
                File.WriteAllText(crashFile, message);
            }
            catch (Exception)
            {
                // A crash that cannot be written is still in the log and the event log.
            }
            WriteEvent(name, message, EventLogEntryType.Error, EventID.UnhandledExceptionOccurred);
        }

        #endregion Event-log entries

        #region Private

        private static string LogFolder
        {
            get { return Path.Combine(RegistrySettings.SharedPath, "Log"); }
        }

        private static void Write(string level, object message, Exception exception)
        {
            if (!logToFile && !logToConsole)
                return;

            Thread thread = Thread.CurrentThread;
            StringBuilder line = new StringBuilder();
            line.AppendFormat(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2,-5} {3}",
                DateTime.Now, thread.Name ?? thread.ManagedThreadId.ToString(CultureInfo.InvariantCulture), level, message);
            if (exception != null)
                line.Append(Environment.NewLine).Append(exception);
            string text = line.ToString();

            lock (syncRoot)
            {
                if (logToConsole)
                    System.Console.WriteLine(text);
                if (!logToFile)
                    return;
                try
                {
                    if (writer == null)
                        OpenWriter();
                    writer.WriteLine(text);
                    writer.Flush();
                    if (writer.BaseStream.Length >= sizeLimit)
                        Recycle();
                }
                catch (Exception)
                {
                    // Logging must never fail the caller; the file is reopened on the next entry.
                    CloseWriter();
                }
            }
        }

        private static string LogFilename
        {
            get { return Path.Combine(LogFolder, applicationName + ".log"); }
        }

        private static void OpenWriter()
        {
            Directory.CreateDirectory(LogFolder);
            writer = new StreamWriter(new FileStream(LogFilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
        }

        /// <summary>
        /// Moves name.log to name.1.log (and each older file one number up), keeping at most
        /// recycleLimit old files, and starts a new log file.
        /// </summary>
        private static void Recycle()
        {
            CloseWriter();
            string baseName = Path.Combine(LogFolder, applicationName);
            string oldest = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.log", baseName, recycleLimit);
            if (File.Exists(oldest))
                File.Delete(oldest);
            for (int i = recycleLimit - 1; i >= 1; i--)
            {
                string from = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.log", baseName, i);
                if (File.Exists(from))
                    File.Move(from, string.Format(CultureInfo.InvariantCulture, "{0}.{1}.log", baseName, i + 1));
            }
            if (recycleLimit > 0)
                File.Move(LogFilename, baseName + ".1.log");
            else
                File.Delete(LogFilename);
            OpenWriter();
        }

        private static void CloseWriter()
        {
            if (writer != null)
            {
                try
                {
                    writer.Dispose();
                }
                catch (Exception)
                {
                }
                writer = null;
            }
        }

        private static void WriteEvent(string source, string message, EventLogEntryType type, EventID id)
        {
            if (!logToEventLog)
                return;
            try
            {
                EventLog.WriteEntry(source, message, type, (int)id);
            }
            catch (Exception e)
            {
                // No event log here (or no right to write it); the entry is already in the log.
                Debug("Could not write to the event log: " + e.Message);
            }
        }

        #endregion Private
    }
}
