using log4net;

[assembly: log4net.Config.XmlConfigurator(Watch = false)]

namespace GartaLor
{
    /// <summary>
    /// The service's log; log4net is configured in App.config.
    /// </summary>
    public static class Logger
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(Logger));
    }
}
