/*
 * Nameplate year property. MinYear and MaxYear bound the editor, and blank text is stored as null.
 * Each change through NotifyPropertyChanged also requests an obsolescence refresh.
 * SetValueWithoutObsoCompute sets the value without that refresh or the mandatory event.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Localization;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate;
using MvvmCross.ViewModels;
using System;

namespace dorvefen.viewmodels.Devices.Nameplate
{
    public class YearPropertyValueViewModel : DevicePropertyValueViewModel
    {
        private readonly ISettingsService settingsService;

        public LoguedUserSettings LoguedUser => settingsService.GetCurrentLoguedUser();

        public int MinYear
        {
            get
            {
                // For a manufacture date the range covers the last 60 years, so for a current year
                // Y it runs from Y-60 to Y. Other year properties use the web app settings, or
                // 1950 when none are loaded.
                if (this.GetPropertyType() == dorvefen.crossplatform.core.Expertise.ExpPropertyDefType.DateOfManufacture)
                {
                    return DateTime.Now.Year - 60;
                }

                var webAppSettings = settingsService.GetWebAppSettings();

                if (webAppSettings != null)
                {
                    return webAppSettings.DeviceNameplateMinYear;
                }

                return 1950;
            }
        }

        public int MaxYear
        {
            get
            {
                if (this.GetPropertyType() == dorvefen.crossplatform.core.Expertise.ExpPropertyDefType.DateOfManufacture)
                {
                    return DateTime.Now.Year;
                }

                // Same rule as MinYear, with 2050 as the fallback.
                var webAppSettings = settingsService.GetWebAppSettings();

                if (webAppSettings != null)
                {
                    return webAppSettings.DeviceNameplateMaxYear;
                }

                return 2050;
            }
        }

        public override string Value
        {
            get { return base.Value; }
            set
            {
                // Blank text becomes null, so whitespace is never stored as a year.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    base.Value = value;
                }
                else
                {
                    base.Value = null;
                }
            }
        }

        public YearPropertyValueViewModel(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
        }

        internal void SetValueWithoutObsoCompute(string rawPropertyValue)
        {
            // Only text that parses as an integer is kept; "abc" stores null.
            if (int.TryParse(rawPropertyValue, out int _))
            {
                this.propertyValue = rawPropertyValue;
            }
            else
            {
                this.propertyValue = null;
            }

            // HasChanged is set here because NotifyPropertyChanged is bypassed, and with it
            // RefreshObsolescence and the mandatory event.
            HasChanged = true;
            RaisePropertyChanged(nameof(Value));
        }

        protected override void NotifyPropertyChanged(string propertyName)
        {
            base.NotifyPropertyChanged(propertyName);
            RefreshObsolescence();
        }
    }
}
