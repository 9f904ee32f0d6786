/*
 * Sends each line that the DebugConsoleLogger base produces to standard output through
 * Console.WriteLine.
 */
using System;
using SafeGuard.Core.Utilities.Logging;

namespace SafeGuardWebApp.Shared
{
    public class DebugLogger : DebugConsoleLogger, ILogger
    {
        protected override void WriteLineCallback(string line_output)
        {
            System.Console.WriteLine(line_output);
        }
    }
}
