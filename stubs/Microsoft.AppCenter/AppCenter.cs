// Stand-in for Microsoft.AppCenter.AppCenter: Start only records that the services were started and writes it to the log.
using System;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static bool Started { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            Started = true;
            Trace.WriteLine($"[AppCenter] Start: {string.Join(", ", services.Select(s => s.Name))}");
        }
    }
}
