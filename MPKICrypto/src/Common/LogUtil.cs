using System;
using log4net;

namespace Common
{
    /// <summary>
    /// Writes failures to the log4net log configured by the host.
    /// </summary>
    public static class LogUtil
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LogUtil));

        public static void Error(Exception ex)
        {
            log.Error(ex.Message, ex);
        }
    }
}
