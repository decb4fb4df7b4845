using System.Reflection;

using log4net;

namespace Common
{
    /// <summary>
    /// The loggers of the library. No appender is configured here; a caller may configure one.
    /// </summary>
    public static class LocksmithLog
    {
        private static readonly Assembly LogAssembly = typeof(LocksmithLog).Assembly;

        public static readonly ILog DataLogger = LogManager.GetLogger(LogAssembly, "Data");

        public static readonly ILog CommonLogger = LogManager.GetLogger(LogAssembly, "Common");

        public static readonly ILog ServiceLogger = LogManager.GetLogger(LogAssembly, "Service");
    }
}
