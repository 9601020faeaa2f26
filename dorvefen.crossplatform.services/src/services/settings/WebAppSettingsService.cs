/*
 * Fetches web app settings from api/Settings and stores them through the settings service, so
 * later reads of those settings come from local storage instead of the server.
 */
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;

namespace dorvefen.services.settings
{
    /// <summary>
    /// Service to handle WebApp settings
    /// </summary>
    public class WebAppSettingsService : IWebAppSettingsService, IService
    {
        private readonly IHttpRestService restService;
        private readonly ISettingsService settingsService;

        private const string ApiName = "api/Settings";

        public WebAppSettingsService(IHttpRestService restService, ISettingsService settingsService)
        {
            this.restService = restService;
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Download Global Settings parameters
        /// </summary>
        public async Task<bool> Download()
        {
            WebAppSettingsModel webappSettings = await restService.Get<WebAppSettingsModel>(ApiName, true, true);

            // A null reply or an ExpertiseVersion of -1 counts as failure: false is returned and
            // the stored settings stay as they were; otherwise the stored settings are replaced
            // and true is returned.
            if (webappSettings == null || webappSettings.ExpertiseVersion == -1)
            {
                return false;
            }

            settingsService.SetWebAppSettings(webappSettings);
            return true;
        }
    }
}
