// Stand-in for Microsoft.AppCenter.Analytics.Analytics: TrackEvent writes the event and its properties to the log.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            var values = properties == null ? string.Empty : " " + string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            Trace.WriteLine($"[AppCenter] Event {name}{values}");
        }
    }
}
