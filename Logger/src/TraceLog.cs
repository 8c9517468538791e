using System.Diagnostics;

namespace Logger
{
    /// <summary>
    /// Static class for "trace" log
    /// </summary>
    public static class TraceLog
    {
        /// <summary>
        /// Adds a trace listener that writes to the given file and enables auto flush
        /// </summary>
        public static void Init(string logFileName)
        {
            // Each call adds another listener, so calling Init twice writes every trace line to
            // the file twice.
            Trace.Listeners.Add(new TextWriterTraceListener(logFileName));   // trace file log enable
            // AutoFlush makes every trace write reach the file at once, so entries survive an
            // abrupt exit.
            Trace.AutoFlush = true;
        }
    }
}
