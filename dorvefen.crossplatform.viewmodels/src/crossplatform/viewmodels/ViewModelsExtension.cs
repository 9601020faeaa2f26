/*
 * Forwards an event name, and optionally string properties, to App Center Analytics; the view
 * model argument only makes these callable as extension methods and is otherwise unused.
 */
using Microsoft.AppCenter.Analytics;
using MvvmCross.ViewModels;
using System.Collections.Generic;

namespace dorvefen.crossplatform.viewmodels
{
      public static class ViewModelsExtension
      {
            public static void TrackEvent(this MvxNotifyPropertyChanged viewmodel, string eventName)
            {
                  Analytics.TrackEvent(eventName);
            }

            public static void TrackEvent(this MvxNotifyPropertyChanged viewmodel, string eventName, IDictionary<string, string> properties)
            {
                  Analytics.TrackEvent(eventName, properties);
            }
      }
}
