using log4net;

internal static class QuabeTra
{
    internal static readonly ILog logFile = LogManager.GetLogger(typeof(QuabeTra));
}
