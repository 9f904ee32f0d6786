/*
 * Start stores the logger and location, restarts the stopwatch and returns the same instance for
 * chaining. Stop halts the stopwatch and logs the elapsed time at Verbose.
 */
using System.Diagnostics;

namespace SafeGuard.Core.Utilities.Logging
{
    /// <summary>
    /// Times an operation and logs the elapsed milliseconds when it stops.
    /// </summary>
    public class OperationTimer
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private ILogger _logger;
        private string _source;
        private string _method;
        private string _message;

        public OperationTimer Start(ILogger logger, string source, string method, string message)
        {
            _logger = logger;
            _source = source;
            _method = method;
            _message = message;
            // Restart zeroes the elapsed time, so a reused instance times each operation from its
            // own Start.
            _stopwatch.Restart();
            return this;
        }

        public void Stop()
        {
            Stop(string.Empty);
        }

        public void Stop(string message)
        {
            _stopwatch.Stop();
            // Trim removes the stray spaces left when either message is empty. Before any Start,
            // _logger is null and nothing is logged.
            _logger?.Write(Loglevel.Verbose, _source, _method, $"{_message} {message} took {_stopwatch.ElapsedMilliseconds} ms".Trim());
        }
    }
}
