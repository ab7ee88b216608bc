using log4net;

namespace QualeRel.BToE.Service.Util
{
    /// <summary>
    /// Loggers are named by area (tcpLog, phoneLog, ...); log4net is configured from app.config.
    /// </summary>
    public static class LogUtil
    {
        public static ILog GetLogger(string name)
        {
            return LogManager.GetLogger(name);
        }
    }
}
