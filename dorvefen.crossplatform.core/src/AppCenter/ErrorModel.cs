using System.Collections.Generic;

namespace dorvefen.crossplatform.core.AppCenter
{
    /// <summary>
    /// An exception with the parameters and text attachments sent along with it to crash reporting.
    /// </summary>
    public class ErrorModel
    {
        public ErrorModel(System.Exception exception)
        {
            Exception = exception;
        }

        public System.Exception Exception { get; }
        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>();
        public IDictionary<string, string> Attachments { get; } = new Dictionary<string, string>();
    }
}
