/*
 * DEBUG and information share values with Debug and Info, so they compare as equal levels.
 */
namespace SafeGuard.Core.Utilities.Logging
{
    public enum Loglevel
    {
        Verbose = 0,
        Trace = 1,
        Debug = 2,
        DEBUG = Debug,
        Info = 3,
        information = Info,
    }
}
