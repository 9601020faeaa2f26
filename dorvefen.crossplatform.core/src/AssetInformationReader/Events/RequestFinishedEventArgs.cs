using System;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.AssetInformationReader.Events
{
    /// <summary>
    /// The texts a recognition request found.
    /// </summary>
    public class RequestFinishedEventArgs : EventArgs
    {
        public RequestFinishedEventArgs(List<string> values)
        {
            Values = values;
        }

        public List<string> Values { get; }
    }
}
