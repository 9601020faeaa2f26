// Stand-in for Xamarin.Auth's OAuth2Authenticator: the authorization-code flow (authorize address, redirect with a code, token request).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Auth
{
    public delegate Task<string> GetUsernameAsyncFunc(IDictionary<string, string> accountProperties);

    /// <summary>
    /// The host plays the browser: it opens GetInitialUrlAsync() and hands each address the browser
    /// loads to OnPageLoading; the redirect address ends the flow.
    /// </summary>
    public class OAuth2Authenticator : Authenticator
    {
        private static readonly HttpClient Http = new HttpClient();

        private readonly string clientId;
        private readonly string clientSecret;
        private readonly string scope;
        private readonly Uri authorizeUrl;
        private readonly Uri redirectUrl;
        private readonly Uri accessTokenUrl;
        private readonly string requestState;

        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl, GetUsernameAsyncFunc getUsernameAsync = null, bool isUsingNativeUI = false)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.scope = scope;
            this.authorizeUrl = authorizeUrl;
            this.redirectUrl = redirectUrl;
            this.accessTokenUrl = accessTokenUrl;
            requestState = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        /// <summary>
        /// The authorize address with response_type=code, client_id, redirect_uri, scope (when given) and
        /// state added, unless the address already carries them.
        /// </summary>
        public Task<Uri> GetInitialUrlAsync()
        {
            var query = ParseQuery(authorizeUrl.Query);
            var added = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("response_type", "code"),
                new KeyValuePair<string, string>("client_id", clientId),
                new KeyValuePair<string, string>("redirect_uri", redirectUrl.AbsoluteUri),
                new KeyValuePair<string, string>("scope", scope),
                new KeyValuePair<string, string>("state", requestState)
            };
            var extra = added
                .Where(p => !string.IsNullOrEmpty(p.Value) && !query.ContainsKey(p.Key))
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value));
            var builder = new UriBuilder(authorizeUrl);
            builder.Query = string.Join("&", new[] { builder.Query.TrimStart('?') }.Concat(extra).Where(s => s.Length > 0));
            return Task.FromResult(builder.Uri);
        }

        /// <summary>
        /// Called with each address the browser loads. Only the redirect address is handled: an error
        /// parameter or a state that differs raises Error; a code is exchanged at the token address,
        /// and Completed is raised with an Account holding the token response's fields.
        /// </summary>
        public async Task OnPageLoading(Uri url)
        {
            if (HasCompleted || !string.Equals(url.GetLeftPart(UriPartial.Path), redirectUrl.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var query = ParseQuery(url.Query);
            if (query.ContainsKey("error") || (query.TryGetValue("state", out var state) && state != requestState) || !query.TryGetValue("code", out var code))
            {
                OnError();
                return;
            }

            try
            {
                var properties = await RequestAccessTokenAsync(code);
                if (properties.ContainsKey("error") || !properties.ContainsKey("access_token"))
                {
                    OnError();
                    return;
                }

                OnSucceeded(new Account(properties));
            }
            catch (Exception)
            {
                OnError();
            }
        }

        /// <summary>
        /// POSTs the code to the token address and reads the JSON answer's top-level fields as strings.
        /// </summary>
        private async Task<Dictionary<string, string>> RequestAccessTokenAsync(string code)
        {
            var form = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", redirectUrl.AbsoluteUri },
                { "client_id", clientId }
            };
            if (!string.IsNullOrEmpty(clientSecret))
            {
                form.Add("client_secret", clientSecret);
            }

            using (var response = await Http.PostAsync(accessTokenUrl, new FormUrlEncodedContent(form)))
            {
                var body = await response.Content.ReadAsStringAsync();
                var properties = new Dictionary<string, string>();
                try
                {
                    using (var document = JsonDocument.Parse(body))
                    {
                        foreach (var property in document.RootElement.EnumerateObject())
                        {
                            properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                        }
                    }
                }
                catch (JsonException) when (!response.IsSuccessStatusCode)
                {
                }

                if (!response.IsSuccessStatusCode && !properties.ContainsKey("error"))
                {
                    properties["error"] = $"Token request failed: {(int)response.StatusCode} {response.ReasonPhrase}";
                }

                return properties;
            }
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split('=', 2);
                result[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty;
            }

            return result;
        }
    }
}
