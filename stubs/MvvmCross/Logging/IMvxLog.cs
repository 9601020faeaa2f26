// Stand-in for MvvmCross's logging interface (MvvmCross.Logging.IMvxLog) and its levels.
using System;

namespace MvvmCross.Logging
{
    public enum MvxLogLevel
    {
        Info,
        Warn,
        Error
    }

    public interface IMvxLog
    {
        bool Log(MvxLogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters);
    }
}
