using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace WG.common.logger
{
    /// <summary>
    /// Console and log file output, filtered by level.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Severity, most important first. The files spell the levels in their own ways: the other spellings are aliases.
        /// The output that site ini debug switches ask for is INFO (Info0, high, _1, _3); DEBUG holds unguarded trace lines.
        /// </summary>
        public enum Lvl
        {
            FORCE = 0, HEADER = 0, CONSOLE = 0, ANNOUNCE = 0, Global = 0, Credit = 0, OK = 0,
            FATALERROR = 1, FATAL = 1, Fatal = 1, Critical = 1, FAULT = 1,
            ERROR = 2, Error = 2, error = 2, errors = 2, ERR = 2, Alert = 2, _4 = 2,
            WARNING = 3, WARN = 3, Warn = 3, Warning = 3, warning = 3, warnings = 3, WAR = 3,
            VERBOSE = 4, Verbose = 4, VERBOSEINFO = 4, Detail = 4,
            INFO = 5, Info = 5, info = 5, Basic = 5, NORMAL = 5, NOTICE = 5, MINIMAL = 5, minimalinfo = 5, TRACE = 5, Trace = 5, Info0 = 5, high = 5, _1 = 5, _3 = 5,
            DEBUG = 6, logall = 6, FatalQuiet = 6
        }

        /// <summary>
        /// Destination flags: screen, file or both.
        /// </summary>
        [Flags]
        public enum OutputType
        {
            SCREEN = 1, ScreenOnly = 1, console = 1, Console = 1, CON = 1, GUI = 1,
            FILE = 2, file = 2, File = 2, FileOnly = 2, LOG = 2, LOGFILE = 2, FILE_DATE_TIME = 2, FILE_ERRORONLY = 2,
            BOTH = 3, both = 3, Both = 3, FileAndConsole = 3
        }

        private static readonly object locker = new object();
        private static string logFile;
        private static Lvl logLevel = Lvl.INFO;
        private static readonly string programName = Assembly.GetEntryAssembly()?.GetName().Name ?? "LorveTro+Plus";

        /// <summary>
        /// Output switch (ConfigFile.Logging); callers test it before detailed output.
        /// </summary>
        public static bool Enable { get; set; } = true;

        public static void SetLogFile(string file) { logFile = file; }

        public static string GetLogFile() { return logFile; }

        /// <summary>
        /// Messages less important than level are dropped.
        /// </summary>
        public static void SetLogLevel(Lvl level) { logLevel = level; }

        public static void LogLine(Lvl level, string msg, OutputType output)
        {
            LogLine(level, msg, true, output);
        }

        /// <summary>
        /// Writes msg and a line end; include_program_name prefixes the log file line with the program name.
        /// </summary>
        public static void LogLine(Lvl level, string msg, bool include_program_name = true, OutputType output = OutputType.BOTH)
        {
            Write(level, msg + Environment.NewLine, (include_program_name ? "[" + programName + "] " : "") + msg + Environment.NewLine, output);
        }

        /// <summary>
        /// Writes msg without a line end (e.g. progress dots).
        /// </summary>
        public static void LogRaw(Lvl level, string msg, OutputType output = OutputType.BOTH)
        {
            Write(level, msg, msg, output);
        }

        public static void LogMessages(LogMessageList messages, OutputType output = OutputType.BOTH)
        {
            foreach (var message in messages)
                LogLine(message.Level, message.Message, true, output);
        }

        private static void Write(Lvl level, string screenText, string fileText, OutputType output)
        {
            if (level > logLevel) return;
            lock (locker)
            {
                if ((output & OutputType.SCREEN) != 0)
                    System.Console.Write(screenText);
                if ((output & OutputType.FILE) != 0 && !string.IsNullOrEmpty(logFile))
                {
                    try { System.IO.File.AppendAllText(logFile, fileText); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }

    /// <summary>
    /// A message kept for later output.
    /// </summary>
    public class LogMessage
    {
        public Log.Lvl Level { get; set; }
        public string Message { get; set; }

        public LogMessage(Log.Lvl level, string message)
        {
            Level = level;
            Message = message;
        }
    }

    /// <summary>
    /// Messages collected for Log.LogMessages or an exception.
    /// </summary>
    public class LogMessageList : List<LogMessage>
    {
        public LogMessageList() { }

        public LogMessageList(LogMessage message) { Add(message); }

        public void LogLine(Log.Lvl level, string message) { Add(new LogMessage(level, message)); }
    }
}
