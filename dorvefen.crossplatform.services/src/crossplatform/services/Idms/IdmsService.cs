/*
 * Fetches user information from a remote REST API in two steps. GetUserInfo first obtains a
 * client-credentials access token through GetAccessToken. It then calls the user endpoint, sending
 * that token and the caller's token in request headers. RefreshIdmsToken reuses the same token
 * request with a refresh-token grant against the identity endpoint. Each request creates its own
 * HttpClient, and failures are logged, tracked and turned into null rather than thrown.
 */
using MvvmCross.Logging;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.Idms;
using Newtonsoft.Json;
using dorvefen.crossplatform.core.Interfaces.Idms;

namespace dorvefen.crossplatform.services.Idms
{
    public class IdmsService : IIdmsService
    {
        private readonly IMvxLog logger;
        /// <summary>
        /// Base addresses and endpoint paths are concatenated and then passed through
        /// ServerAddress.Resolve before each request.
        /// </summary>
        private const string apiBaseUrl = "https://api.vendor.example";
        private const string identityBaseUrl = "https://identity.vendor.example/identity/services/oauth2";
        private const string accessTokenApi = "/token";
        private const string userInfoApi = "/rest/idms/user/4.0/users";
        public IdmsService(IMvxLog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Requests an application-level token with the client-credentials grant; the id and secret
        /// travel in the form-encoded body.
        /// </summary>
        private async Task<AccessToken> GetAccessToken()
        {
            string publicApiKey = "<API_CLIENT_ID>";
            string publicApiSecret = "<API_CLIENT_SECRET>";
            
            string parameters = string.Format(
                "grant_type=client_credentials&client_id={0}&client_secret={1}"
                , publicApiKey
                , publicApiSecret);

            return await GetAccessToken(ServerAddress.Resolve(apiBaseUrl + accessTokenApi), parameters);
        }


        /// <summary>
        /// Posts the given form-encoded body to the endpoint and deserializes the reply into an
        /// AccessToken. Any exception while sending, reading or parsing is logged and tracked, and
        /// null is returned.
        /// </summary>
        private async Task<AccessToken> GetAccessToken(string endpoint, string parameters)
        {
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint);
            requestMessage.Content = new StringContent(parameters);
            requestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

            using (HttpClient httpClient = new HttpClient())
            {
                AccessToken token;
                try
                {
                    var webResult = await httpClient.SendAsync(requestMessage);
                    var result = await webResult.Content.ReadAsStringAsync();
                    token = JsonConvert.DeserializeObject<AccessToken>(result);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Error while getting and reading api Acess Token");
                    core.extensions.Tracking.Error.Track(core.extensions.Tracking.Error.Create(e));
                    token = null;
                }

                return token;
            }
        }

        /// <summary>
        /// Returns null without any request when the caller's token is blank. It also returns null
        /// when no application token could be obtained or when the user request fails.
        /// </summary>
        public async Task<UserInfoResponse> GetUserInfo(string xBFOToken)
        {

            if (string.IsNullOrWhiteSpace(xBFOToken))
                return null;

            string getUserApi = ServerAddress.Resolve(apiBaseUrl + userInfoApi);
            var apigeeAccessToken = await GetAccessToken();

            if (apigeeAccessToken == null || string.IsNullOrWhiteSpace(apigeeAccessToken.access_token))
                return null;

            using (HttpClient client = new HttpClient())
            {
                // The header value is the token type, a space, then the token; for example, type
                // Bearer and token abc give "Bearer abc".
                client.DefaultRequestHeaders.Add("Authorization", string.Format("{0} {1}", apigeeAccessToken.token_type, apigeeAccessToken.access_token));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("X-BFO-Authorization", xBFOToken);

                UserInfoResponse response;
                try
                {
                    var webResult = await client.GetAsync(getUserApi);
                    // A non-success status throws here, so an error body is never deserialized and
                    // the catch returns null.
                    webResult.EnsureSuccessStatusCode();
                    var result = await webResult.Content.ReadAsStringAsync();
                    response = JsonConvert.DeserializeObject<UserInfoResponse>(result);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Error while getting and reading api user info");
                    core.extensions.Tracking.Error.Track(core.extensions.Tracking.Error.Create(e));
                    response = null;
                }

                return response;
            }

        }

        /// <summary>
        /// Exchanges a refresh token for a new access token at the identity endpoint and returns
        /// only the token string, or null when the request failed.
        /// </summary>
        public async Task<string> RefreshIdmsToken(string refreshToken)
        {

            // The refresh token is escaped because it sits inside a form-encoded body, where
            // characters such as & or = would otherwise split it into extra fields.
            string parameters = string.Format(
                "grant_type=refresh_token&client_id={0}&client_secret={1}&refresh_token={2}"
                , "<IDENTITY_CONSUMER_KEY>"
                , "<IDENTITY_CONSUMER_SECRET>"
                , Uri.EscapeDataString(refreshToken));

            var accessToken = await GetAccessToken(ServerAddress.Resolve(identityBaseUrl + accessTokenApi) , parameters);
            return accessToken?.access_token;

        }

    }
}
