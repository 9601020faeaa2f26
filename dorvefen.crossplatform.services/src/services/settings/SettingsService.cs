using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Users;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace dorvefen.services.settings
{
    /// <summary>
    /// Service to handle settings.
    /// </summary>
    public class SettingsService : ISettingsService, IService
    {
        readonly Cheesebaron.MvxPlugins.Settings.ISettings settings;
        /// <summary>
        /// Static, yet reset by every constructor call, so creating another instance clears the
        /// cache shared by all.
        /// </summary>
        private static Dictionary<string, object> cacheSettings;

        public SettingsService(Cheesebaron.MvxPlugins.Settings.ISettings settings)
        {
            cacheSettings = new Dictionary<string, object>();
            this.settings = settings;
        }

        public void ClearAll()
        {
            settings.ClearAllValues();
            cacheSettings.Clear();
        }

        public void SetCopiedDeviceId(int id)
        {
            Set("copyId", id.ToString());
        }

        public int GetCopiedDeviceId()
        {
            // A missing or unparsable value yields 0.
            int.TryParse(Get("copyId"), out var id);
            return id;
        }

        /// <summary>
        /// Get Web App settings
        /// </summary>
        public WebAppSettingsModel GetWebAppSettings()
        {
            return Get<WebAppSettingsModel>("webAppSettings");
        }

        /// <summary>
        /// Return Logued User settings
        /// </summary>
        public LoguedUserSettings GetCurrentLoguedUser()
        {
            return Get<LoguedUserSettings>("currentLoguedUser");
        }

        /// <summary>
        /// Set current Logued User
        /// </summary>
        public void SetLoguedUser(LoguedUserSettings user)
        {
            Set("currentLoguedUser", user);
            // Also stored under a per-login key, lowercased so GetUser can find it regardless of
            // case.
            Set($"loguedUser.{user.Login.ToLowerInvariant()}", user);
        }

        public void SetWebAppSettings(WebAppSettingsModel webAppSettings)
        {
            Set("webAppSettings", webAppSettings);
        }

        /// <summary>
        /// Get the Local Settings of the current Logued User
        /// </summary>
        public LocalSettingsModel GetLocalSettings()
        {
            // Local settings are keyed per country of the current user, e.g. country 12 gives
            // "localSettings12".
            var country = GetCurrentLoguedUser().CountryId;
            return Get<LocalSettingsModel>($"localSettings{country}");
        }

        /// <summary>
        /// Set the Local settings to the Logued User
        /// </summary>
        public void SetLocalSettings(LocalSettingsModel data)
        {
            var country = GetCurrentLoguedUser().CountryId;
            Set($"localSettings{country}", data);
        }

        /// <summary>
        /// Get Global Settings parameters
        /// </summary>
        public GlobalSettingsModel GetGlobalSettings()
        {
            return Get<GlobalSettingsModel>("globalSettings");
        }

        /// <summary>
        /// Set Global Settings parameters
        /// </summary>
        public void SetGlobalSettings(GlobalSettingsModel data)
        {
            Set("globalSettings", data);
        }

        /// <summary>
        /// Get User's settings from MvvmSettings
        /// </summary>
        public LoguedUserSettings GetUser(string login)
        {
            return Get<LoguedUserSettings>($"loguedUser.{login.ToLowerInvariant()}");
        }

        public void SetAppUser(AppUserModel user)
        {
            // Unlike the logued-user key, the login is not lowercased here, so lookups must use
            // the same case.
            Set($"AppUser.{user.Login}", user);
        }

        public AppUserModel GetAppUser(string login)
        {
            return Get<AppUserModel>($"AppUser.{login}");
        }

        public DeviceFilterSetting GetDeviceFilterDisplay()
        {
            var user = GetCurrentLoguedUser();
            if (string.IsNullOrEmpty(user?.Login))
            {
                // Without a current user a default filter is returned and nothing is read.
                return new DeviceFilterSetting();
            }

            return Get<DeviceFilterSetting>($"DeviceFilterDisplay.{user.Id}");
        }

        public void SetDeviceFilterDisplay(DeviceFilterSetting value)
        {
            var user = GetCurrentLoguedUser();
            if (string.IsNullOrEmpty(user?.Login))
            {
                return;
            }

            Set($"DeviceFilterDisplay.{user.Id}", value);
        }

        /// <summary>
        /// Returns a specified settings and parse into type
        /// </summary>
        /// <typeparam name="T">Type of value</typeparam>
        /// <param name="key">Key of property to return</param>
        private T Get<T>(string key) where T : ISettings, new()
        {
            if (cacheSettings.ContainsKey(key))
                return (T)cacheSettings[key];

            var value = Get(key);

            if (!string.IsNullOrWhiteSpace(value))
            {
                // Deserialized values are not added to the cache, so each call parses again until
                // a Set.
                return JsonConvert.DeserializeObject<T>(value);
            }

            // A missing key yields a new default instance, never null.
            return new T();
        }

        /// <summary>
        /// Returns a specified setting
        /// </summary>
        /// <param name="key">Key of property</param>
        /// <param name="defaultValue">Default value if key doesn't exist</param>
        private string Get(string key, string defaultValue = null)
        {
            if (cacheSettings.ContainsKey(key))
                return (string)cacheSettings[key];

            // Empty or whitespace stored values fall back to defaultValue.
            var value = settings.GetValue(key, defaultValue);

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Sets or updates the specifies key with the value
        /// </summary>
        /// <typeparam name="T">Type of the new value.</typeparam>
        /// <param name="key">Key of setting</param>
        /// <param name="data">Value of setting</param>
        private void Set<T>(string key, T data)
        {
            // Strings are stored as is; any other value is stored as JSON.
            var json = data is string ? data as string : JsonConvert.SerializeObject(data);
            if(cacheSettings.ContainsKey(key))
            {
                cacheSettings[key] = data;
            } else
            {
                cacheSettings.Add(key, data);
            }
            // The value is written to device settings after the cache is updated, so the cache
            // holds it even if this write throws.
            settings.AddOrUpdateValue(key, json);
            // The GetValue method will always refer the string value, often cached inside Device Settings. As a trick, if the TData is a string, It will save
            // the object as it is and it will be stored as a string. Otherwise it will be serialized and saved in the Device Settings
            cacheSettings[key] = data;
        }
    }
}
