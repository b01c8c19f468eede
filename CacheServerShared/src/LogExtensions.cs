/*
 * Adds Verbose-level logging to log4net's ILog by passing Level.Verbose to the underlying logger.
 * The format variant checks the level first, so disabled logging skips string.Format.
 */
using log4net;
using log4net.Core;

namespace CacheServerShared
{
    /// <summary>
    /// Logging at log4net's Verbose level.
    /// </summary>
    public static class LogExtensions
    {
        public static void Verbose(this ILog log, object message)
        {
            log.Logger.Log(typeof(LogExtensions), Level.Verbose, message, null);
        }

        public static void VerboseFormat(this ILog log, string format, params object[] args)
        {
            if (log.Logger.IsEnabledFor(Level.Verbose))
            {
                log.Logger.Log(typeof(LogExtensions), Level.Verbose, string.Format(format, args), null);
            }
        }
    }
}
