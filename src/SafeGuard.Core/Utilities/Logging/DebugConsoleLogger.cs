/*
 * Each Write overload passes its location parts to _Write, which joins them with dots. It prefixes
 * a millisecond timestamp and the level, then hands the finished line to WriteLineCallback.
 */
namespace SafeGuard.Core.Utilities.Logging
{
    /// <summary>
    /// Formats each log entry as one line and hands it to WriteLineCallback, the console by default.
    /// </summary>
    public class DebugConsoleLogger : ILogger
    {
        public void Write(Loglevel level, string source, string message)
        {
            _Write(level, message, source);
        }

        public void Write(Loglevel level, string source, string method, string message)
        {
            _Write(level, message, source, method);
        }

        public void Write(Loglevel level, string source, string owner, string method, string message)
        {
            _Write(level, message, source, owner, method);
        }

        /// <summary>
        /// Subclasses override this to send each formatted line somewhere other than the console.
        /// </summary>
        protected virtual void WriteLineCallback(string line_output)
        {
            Console.WriteLine(line_output);
        }

        private void _Write(Loglevel level, string message, params string[] location)
        {
            // For source "Db", method "Open", message "ok" at Info, the line is "<timestamp>
            // [Info] Db.Open: ok".
            WriteLineCallback($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {string.Join(".", location)}: {message}");
        }
    }
}
