/*
 * Exposes one shared log4net logger, named after the Logger type.
 */
using log4net;

internal static class Logger
{
    internal static readonly ILog logFile = LogManager.GetLogger(typeof(Logger));
}
