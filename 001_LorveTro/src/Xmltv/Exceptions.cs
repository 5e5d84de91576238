using System;
using System.Linq;
using WG.common.logger;

namespace Xmltv
{
    /// <summary>
    /// Syntax error in a configuration or script file; Grabber.Main ends with exit code 2000.
    /// </summary>
    public class InvalidSyntaxException : Exception
    {
        public LogMessageList Messages { get; }
        public string File { get; set; }
        public int Line { get; set; }

        public InvalidSyntaxException(string message) : this(new LogMessageList(new LogMessage(Log.Lvl.ERROR, message))) { }

        public InvalidSyntaxException(LogMessage message) : this(new LogMessageList(message)) { }

        public InvalidSyntaxException(LogMessageList messages) : base(string.Join(Environment.NewLine, messages.Select(m => m.Message)))
        {
            Messages = messages;
        }

        /// <summary>
        /// Logs where the error is and the messages, at the given level.
        /// </summary>
        public void LogExceptionDetails(Log.Lvl level)
        {
            Log.LogLine(level, GetType().Name + (File != null ? " in " + File : "") + (Line > 0 ? " at line " + Line : ""), true, Log.OutputType.BOTH);
            foreach (var message in Messages)
                Log.LogLine(level, "   " + message.Message, true, Log.OutputType.BOTH);
        }
    }

    /// <summary>
    /// Error in the config file (exit code 3000).
    /// </summary>
    public class InvalidConfigException : InvalidSyntaxException
    {
        public InvalidConfigException(LogMessage message) : base(message) { }
    }

    /// <summary>
    /// Error in a site ini (exit code 4000).
    /// </summary>
    public class InvalidSiteIniSyntaxException : InvalidSyntaxException
    {
        public InvalidSiteIniSyntaxException(string message) : base(message) { }

        public InvalidSiteIniSyntaxException(LogMessageList messages) : base(messages) { }
    }

    /// <summary>
    /// A channel could not be grabbed.
    /// </summary>
    public class GrabbingException : Exception
    {
        public LogMessageList Messages { get; }

        public GrabbingException(LogMessageList messages) : base(string.Join(Environment.NewLine, messages.Select(m => m.Message)))
        {
            Messages = messages;
        }
    }
}
