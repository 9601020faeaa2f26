using System;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Interfaces.Customers;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Settings;
using MvvmCross.Logging;

namespace dorvefen.services.Customers
{
    /// <summary>
    /// HTTP object needing authorization on each rest call
    /// </summary>
    public class IdentityService : IIdentityService
    {
        /// <summary>
        /// The rest service
        /// </summary>
        private readonly IHttpRestService restService;

        /// <summary>
        /// The settings service
        /// </summary>
        private readonly ISettingsService settingsService;

        /// <summary>
        /// The logger
        /// </summary>
        private readonly IMvxLog logger;
        /// <summary>
        /// API_NAME
        /// </summary>
        private const string ApiName = "api/Identity";

        /// <summary>
        /// Initializes a new instance of the <see cref="IdentityService" /> class.
        /// </summary>
        /// <param name="restService">The rest service.</param>
        public IdentityService(IHttpRestService restService, ISettingsService settingsService, IMvxLog logger)
        {
            this.restService = restService;
            this.settingsService = settingsService;
            this.logger = logger;
        }
        /// <inheritdoc cref="IIdentityService.RetryAutoLogin"/>
        public async Task<bool> RetryAutoLogin()
        {
            LoguedUserSettings currentLoguedUser = settingsService.GetCurrentLoguedUser();

            // Logs in again with the stored user's IDMS id; success means the server returned a
            // profile.
            ProfileModel profileModel = await Login(currentLoguedUser.IDMSId);
            
            return profileModel != null;
        }

        /// <summary>
        /// log with the backoffice API
        /// </summary>
        /// <returns>True if succcess</returns>
        public Task<ProfileModel> Login(string userName)
        {
            return restService.Post<object, ProfileModel>(ApiName, new
            {
                UserName = userName
            }, false, true);
        }

        public bool? OfflinePinLogin(string userName, string pinCode)
        {
            LoguedUserSettings user = settingsService.GetUser(userName);
            if (!string.IsNullOrEmpty(user?.Login))
            {
                // Returns true or false only for a user known locally; null means there is no
                // stored account to check against.
                return user.PinCode == pinCode;
            }
            return null;
        }

        /// <summary>
        /// To check connection to dorvefen backoffice api
        /// </summary>
        /// <returns></returns>
        public bool? CheckApi()
        {
            WebAppSettingsModel webAppSettings = settingsService.GetWebAppSettings();
            // The request starts before the wait, so it keeps running in the background if the
            // wait times out.
            Task<string> result = restService.Get<string>(ApiName);
            try
            {
                // Blocks up to StartOfflineModeTimer; Wait returns false on timeout without
                // throwing, which leaves the task incomplete.
                result.Wait(webAppSettings.StartOfflineModeTimer);
            }
            catch (AggregateException e)
            {
                logger.Error("Check API error");
                Error.Track(Error.Create(e));
                // null means the call failed with an error, as distinct from false for a timeout.
                return null;
            }
            if (result.IsCompleted)
            {
                // A completed call whose response is not the expected greeting also yields null.
                return IsAccessSuccessful(result.Result) ? (bool?)true : null;
            }
            else
            {
                // false means the server did not answer in time.
                return false;
            }
        }

        /// <summary>
        /// To check connection to dorvefen backoffice api
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckWebAccess()
        {
            string accessResult = await restService.Get<string>(ApiName);
            return IsAccessSuccessful(accessResult);
        }

        /// <inheritdoc cref="IIdentityService.BindIDMSIdToCustomer"/>
        public Task<string> BindIDMSIdToCustomer(string idmsToken)
        {
            return restService.Put<string, string>(ApiName, idmsToken);
        }

        #region Private methods

        /// <summary>
        /// is access successful.
        /// </summary>
        /// <param name="accessResult">The access result.</param>
        private static bool IsAccessSuccessful(string accessResult)
        {
            // The body may arrive as a JSON string, so quotes are stripped before comparing with
            // the exact, case-sensitive text Hello.
            return !string.IsNullOrWhiteSpace(accessResult) && accessResult.Replace("\"", string.Empty).Equals("Hello");
        }
        #endregion
    }
}
