/*
 * Declares access to stored settings: web app, local and global settings, the logged user and
 * users by login, and app users. It also stores the copied device id and the device filter
 * display, and ClearAll takes no arguments.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Users;

namespace dorvefen.crossplatform.core.Interfaces.Settings
{
    public interface ISettingsService : IService
    {
        void ClearAll();
        void SetCopiedDeviceId(int id);
        int GetCopiedDeviceId();
        WebAppSettingsModel GetWebAppSettings();
        LoguedUserSettings GetCurrentLoguedUser();
        void SetLoguedUser(LoguedUserSettings user);
        void SetWebAppSettings(WebAppSettingsModel webAppSettings);
        LocalSettingsModel GetLocalSettings();
        void SetLocalSettings(LocalSettingsModel data);
        GlobalSettingsModel GetGlobalSettings();
        void SetGlobalSettings(GlobalSettingsModel data);
        /// <summary>
        /// Looks up logged-user settings by login, separately from GetCurrentLoguedUser.
        /// </summary>
        LoguedUserSettings GetUser(string login);
        void SetAppUser(AppUserModel user);
        AppUserModel GetAppUser(string login);

        DeviceFilterSetting GetDeviceFilterDisplay();
        void SetDeviceFilterDisplay(DeviceFilterSetting value);
    }
}
