/*
 * Lets any IService record a named analytics event, with or without string properties, through App
 * Center Analytics; the service instance itself is not used.
 */
using dorvefen.crossplatform.core.Interfaces;
using Microsoft.AppCenter.Crashes;
using System.Collections.Generic;
using Microsoft.AppCenter.Analytics;

namespace dorvefen.crossplatform.core.extensions
{
  public static class ServiceExtension
  {
    #region Track Event
    public static void TrackEvent(this IService service, string eventName)
    {
      Analytics.TrackEvent(eventName);
    }

    public static void TrackEvent(this IService service,string eventName, IDictionary<string, string> properties)
    {
      Analytics.TrackEvent(eventName, properties);
    }
    #endregion
  }

}
