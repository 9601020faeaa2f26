/*
 * Extension methods that let any IService record a named event in App Center Analytics, with or
 * without string properties, by forwarding the call unchanged.
 */
using System.Collections.Generic;
using dorvefen.crossplatform.core.Interfaces;
using Microsoft.AppCenter.Analytics;

namespace dorvefen.crossplatform.services
{
    public static class ServiceExtension
    {
        public static void TrackEvent(this IService service, string eventName)
        {
            Analytics.TrackEvent(eventName);
        }

        public static void TrackEvent(this IService service, string eventName, IDictionary<string, string> properties)
        {
            Analytics.TrackEvent(eventName, properties);
        }
    }
}
