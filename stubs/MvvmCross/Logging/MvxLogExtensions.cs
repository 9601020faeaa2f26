// Stand-in for MvvmCross's logging extension calls (Error, ErrorException, Info, InfoFormat, Warn).
using System;

namespace MvvmCross.Logging
{
    public static class MvxLogExtensions
    {
        public static void Error(this IMvxLog logger, string message)
        {
            logger.Log(MvxLogLevel.Error, () => message);
        }

        public static void Error(this IMvxLog logger, Exception exception, string message)
        {
            logger.Log(MvxLogLevel.Error, () => message, exception);
        }

        public static void ErrorException(this IMvxLog logger, string message, Exception exception)
        {
            logger.Log(MvxLogLevel.Error, () => message, exception);
        }

        public static void Info(this IMvxLog logger, string message)
        {
            logger.Log(MvxLogLevel.Info, () => message);
        }

        public static void InfoFormat(this IMvxLog logger, string message, params object[] args)
        {
            logger.Log(MvxLogLevel.Info, () => message, null, args);
        }

        public static void Warn(this IMvxLog logger, string message)
        {
            logger.Log(MvxLogLevel.Warn, () => message);
        }

        public static void Warn(this IMvxLog logger, Exception exception, string message)
        {
            logger.Log(MvxLogLevel.Warn, () => message, exception);
        }
    }
}
