/*
 * Keeps a per-process text log in a folder under the system temp path by default, split into
 * numbered parts per day. Setting LogFolder, which the static constructor does first, runs
 * Initilize to choose the part file, and CurrentLogFileName then points at it. Write appends
 * timestamped lines to that file and swallows IOException. Exceptions are logged once per distinct
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Logger
{
    /// <summary>
    /// Static class for log simple login
    /// </summary>
    public static class FileLogger
    {
        /// <summary>
        /// Logs folder, used as default value
        /// </summary>
        public const string LOGS_FOLDER = "TorvirixLogs";

        /// <summary>
        /// Maximum for one part
        /// </summary>
        private const int MAX_FILE_LENGTH = 200000;

        private static readonly string __DefaultLogsFolder;
        private static string __CurrentLogFileName;
        private static readonly List<string> __LoggedExceptions;
        private static string __LogFolder;


        static FileLogger()
        {
            __LoggedExceptions = new List<string>();
            __DefaultLogsFolder = Path.Combine(Path.GetTempPath(), LOGS_FOLDER);
            if (!Directory.Exists(__DefaultLogsFolder))
            {
                Directory.CreateDirectory(__DefaultLogsFolder);
            }

            // Routing through the property setter runs Initilize, so a file name is chosen before
            // any Write.
            LogFolder = __DefaultLogsFolder;
        }

        /// <summary>
        /// Create a log file for current instance of the applictions.
        /// </summary>
        private static void Initilize()
        {
            int i = 0;

            while (true)
            {
                // The loop stops at the first part that either does not exist yet or holds at most
                // MAX_FILE_LENGTH bytes. For example, if part 0 has 250000 bytes, i becomes 1 and
                // part 1 is tried.
                __CurrentLogFileName = CreateLogFileName(i);

                string logFilePath = CurrentLogFileName;

                if (!File.Exists(logFilePath))
                {
                    //if file is not exist, but log folder name has been changed - it has to recreate it in new folder.
                    StreamWriter writer = File.CreateText(logFilePath);
                    writer.Close();
                    writer.Dispose();
                    return;
                }
                else
                {
                    if (File.ReadAllBytes(logFilePath).Length > MAX_FILE_LENGTH)
                    {
                        i++;
                    }
                    else
                    {
                        //File is not large, Just use it
                        break;
                    }
                }
            }
        }

        private static string CreateLogFileName(int partIndex)
        {
            // The name is the two-digit year, month and day, the part index and the process name,
            // separated by spaces.
            return DateTime.Today.ToString("yy-MM-dd") + " " + partIndex.ToString() + " " + Process.GetCurrentProcess().ProcessName + ".log";
        }

        /// <summary>
        /// The folder and the file name are joined with a literal backslash.
        /// </summary>
        public static string CurrentLogFileName => LogFolder + "\\"+ __CurrentLogFileName;

        public static string LogFolder
        {
            get => __LogFolder;
            set
            {
                // A null folder falls back to the temp default, and the part is chosen again for
                // the new folder.
                __LogFolder = value ?? __DefaultLogsFolder;
                Initilize();
            }
        }

        public static void ResetFolder() => LogFolder = __DefaultLogsFolder;


        /// <summary>
        /// On a static method this takes a lock on the type, so concurrent appends do not
        /// interleave.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Write(string? message)
        {
            if (message == null)
                return;

            try
            {
                // This produces lines such as "[14:05:09] text".
                string fullMessage = string.Format("[{0}] {1}{2}", DateTime.Now.ToString("HH:mm:ss"), message, Environment.NewLine);
                File.AppendAllText(CurrentLogFileName, fullMessage);
            }
            catch (IOException) { }
        }

        public static void Write(object obj) => Write(obj.ToString());

        public static void WriteCritical(string message) => Write("CRITICAL! " + message);


        public static void WriteError(string message) => Write("ERROR! " + message);

        public static void WriteWarning(string message) => Write("WARNING! " + message);

        public static void WriteInfo(string message) => Write("INFO: " + message);

        public static void Write(Exception? e)
        {
            if (e == null)
                return;
            // Deduplication goes by message text only, so a second exception with the same message
            // and a different stack is skipped.
            if (__LoggedExceptions.Contains(e.Message))
                return;
            WriteError(e.Message);
            Write(e.StackTrace);
            __LoggedExceptions.Add(e.Message);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteWithThreadId(string message) => Write(message + " THREAD: " + Thread.CurrentThread.ManagedThreadId.ToString());
    }
}
