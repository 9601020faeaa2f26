// Stand-in for MvvmCross's log provider output: an IMvxLog writing to the console (or any TextWriter).
using System;
using System.IO;

namespace MvvmCross.Logging
{
    public class MvxConsoleLog : IMvxLog
    {
        private readonly TextWriter writer;
        private readonly MvxLogLevel minLevel;

        public MvxConsoleLog(TextWriter writer = null, MvxLogLevel minLevel = MvxLogLevel.Info)
        {
            this.writer = writer;
            this.minLevel = minLevel;
        }

        public bool Log(MvxLogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters)
        {
            if (logLevel < minLevel)
            {
                return false;
            }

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
                (writer ?? Console.Error).WriteLine(line);
            }

            return true;
        }
    }
}
