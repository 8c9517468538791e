using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Logger
{
    /// <summary>
    /// Represents a severity of a log message 
    /// </summary>
    public enum LogSeverity
    {
        /// <summary>
        /// Represents a message or just an information
        /// </summary>
        Message,

        /// <summary>
        /// Represents a warning
        /// </summary>
        Warning,

        /// <summary>
        /// Represents an error
        /// </summary>
        Error
    };

    /// <summary>
    /// Represents a delegate for new log message catching
    /// </summary>
    /// <param name="entry"></param>
    public delegate void NewLogMessageEventDelegate(LogEntry entry);

    /// <summary>
    /// Class to work with the logging subsystem
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The writer that WriteLine hands each message to: a LogCatcherWriter, set when Log is first used.
        /// </summary>
        private static LogWriter? __LogWriter;

        static Log()
        {
            __LogWriter = new LogCatcherWriter();
        }

        /// <summary>
        /// Writes a log message
        /// </summary>
        /// <param name="subSystem">Name of a subsystem</param>
        /// <param name="severity">A severity of the message</param>
        /// <param name="format">A string that defines an output format</param>
        /// <param name="args">Arguments for a string that defines an output format</param>
        public static void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args)
        {
            // When no writer is set the message is dropped silently rather than raising an error.
            if (__LogWriter == null)
                return;

            __LogWriter.WriteLine(subSystem, severity, format, args);
        }

        /// <summary>
        /// Returns whether logging is available in current moment
        /// </summary>
        public static Boolean IsAvailable => (__LogWriter != null);
    }
    /// <summary>
    /// Collects recent log messages and passes new ones to an attached delegate
    /// </summary>
    public class LogCatcher
    {
        #region Members

        private const int MAX_LOGS_COUNT = 1000;
        /// <summary>
        /// The instance is created lazily without a lock, so two threads reaching the first access
        /// together could each create their own LogCatcher.
        /// </summary>
        private static LogCatcher? __Instance;
        private readonly List<LogEntry> __LogsCollection;
        private NewLogMessageEventDelegate? __OnNewMessage;

        #endregion // Members

        #region Fields

        /// <summary>
        /// Method is used to obtain a static instance of the LogCatcher class
        /// </summary>
        public static LogCatcher Instance
        {
            get
            {
                if (__Instance == null)
                    __Instance = new LogCatcher();
                return __Instance;
            }
        }

        #endregion // Fields


        #region Constructions

        /// <summary>
        /// Constuctor
        /// </summary>
        public LogCatcher() => __LogsCollection = new List<LogEntry>();
        #endregion // Constructions

        #region Methods & Functions

        /// <summary>
        /// Writes a log message
        /// </summary>
        /// <param name="entry">A data about new log message</param>
        public void AddLogMessage(LogEntry entry)
        {
            // The handler is read into a local before the entry is added, so a Detach that happens
            // during the add still leaves this one call made to the earlier handler.
            NewLogMessageEventDelegate? onNewMessage;
            onNewMessage = __OnNewMessage;
            __LogsCollection.Add(entry);
            // The list keeps at most MAX_LOGS_COUNT entries; adding the 1001st entry drops the
            // oldest one.
            if (__LogsCollection.Count > MAX_LOGS_COUNT)
                __LogsCollection.RemoveAt(0);
            // The handler runs on the caller's thread, after the entry is stored.
            onNewMessage?.Invoke(entry);
        }

        /// <summary>
        /// Attaches a elegate for new log message
        /// </summary>
        /// <param name="handler">A delegates</param>
        public void Attach(NewLogMessageEventDelegate handler)
        {
            // The new handler first receives every stored entry, oldest first, so it sees the
            // history before any live messages.
            for (int i = 0; i < __LogsCollection.Count; i++)
                handler.Invoke(__LogsCollection[i]);
            // Only one handler is kept; attaching replaces the earlier one instead of adding to
            // it.
            __OnNewMessage = handler;
        }

        /// <summary>
        /// Detaches a delegate for new log message
        /// </summary>
        public void Detach() => __OnNewMessage = null;

        #endregion // Methods & Functions
    }

    /// <summary>
    /// Implementation of the LogWriter for the LogCatcher
    /// </summary>
    class LogCatcherWriter : LogWriter
    {
        public override void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args)
        {
            // The message is formatted once, at the moment it is caught, and stored as plain text.
            LogCatcher.Instance.AddLogMessage(new LogEntry(subSystem, severity, string.Format(format, args)));
        }
        public override void WriteLine(string subSystem, LogSeverity severity, string message)
        {
            LogCatcher.Instance.AddLogMessage(new LogEntry(subSystem, severity, message));
        }
    }
    /// <summary>
    /// Implementation of the LogWriter for console
    /// </summary>
    public class LogConsoleWriter : LogWriter
    {
        /// <summary>
        /// Only the formatted text goes to the console; the subsystem and severity are not printed.
        /// </summary>
        public override void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public override void WriteLine(string subSystem, LogSeverity severity, string message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// Represents a data about one log message
    /// </summary>
    public class LogEntry
    {
        #region Members

        readonly DateTime __Date;
        readonly string __SubSystem;
        readonly LogSeverity __Severity;
        readonly string __Message;

        #endregion // Members

        #region Fields

        /// <summary>
        /// Gets a local timestamp
        /// Current Year, Month and Day and the time with precision in milliseconds
        /// </summary>
        public DateTime Date => __Date;

        /// <summary>
        /// Gets a name of a subsystem of the entry
        /// </summary>
        public string SubSystem => __SubSystem;

        /// <summary>
        /// Gets a severity of the entry
        /// </summary>
        public LogSeverity Severity => __Severity;

        /// <summary>
        /// Gets a message of the entry
        /// </summary>
        public string Message => __Message;

        #endregion // Fields


        #region Constructions

        /// <summary>
        /// Constuctor
        /// </summary>
        /// <param name="subSystem">Name of a subsystem</param>
        /// <param name="severity">A severity of the message</param>
        /// <param name="message">Text of the message</param>
        public LogEntry(string subSystem, LogSeverity severity, string message)
        {
            // The timestamp is local time taken when the entry is built, not when a handler later
            // sees it.
            __Date = DateTime.Now;
            __SubSystem = subSystem;
            __Severity = severity;
            __Message = message;
        }

        #endregion // Constructions
    }

    /// <summary>
    /// Base class for all logging subsystem writers
    /// </summary>
    public abstract class LogWriter
    {
        /// <summary>
        /// Writes a log message
        /// </summary>
        /// <param name="subSystem">Name of a subsystem</param>
        /// <param name="severity">A severity of the message</param>
        /// <param name="message">Text of the message</param>
        public abstract void WriteLine(string subSystem, LogSeverity severity, string message);

        /// <summary>
        /// Writes a log message
        /// </summary>
        /// <param name="subSystem">Name of a subsystem</param>
        /// <param name="severity">A severity of the message</param>
        /// <param name="format">A string that defines an output format</param>
        /// <param name="args">Arguments for a string that defines an output format</param>

        public abstract void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args);
    }
}
