// Stand-in for MvvmCross's log provider output: an IMvxLog writing to the error output.
using System;

namespace MvvmCross.Logging
{
    public class MvxConsoleLog : IMvxLog
    {
        public bool Log(MvxLogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters)
        {
            // A null message asks whether the level is enabled; this stub enables every level.
            if (messageFunc == null)
            {
                return true;
            }

            var message = messageFunc();
            if (formatParameters != null && formatParameters.Length > 0)
            {
                message = string.Format(message, formatParameters);
            }

            var line = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss} - {logLevel} - {message}" + (exception == null ? string.Empty : " - " + exception);
            lock (this)
            {
                Console.Error.WriteLine(line);
            }

            return true;
        }
    }
}
