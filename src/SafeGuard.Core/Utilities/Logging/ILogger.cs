/*
 * Log sink whose three overloads differ only in how many location parts come before the message.
 */
namespace SafeGuard.Core.Utilities.Logging
{
    public interface ILogger
    {
        void Write(Loglevel level, string source, string message);
        void Write(Loglevel level, string source, string method, string message);
        void Write(Loglevel level, string source, string owner, string method, string message);
    }
}
