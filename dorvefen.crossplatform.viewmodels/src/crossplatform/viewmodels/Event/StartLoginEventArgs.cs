/*
 * Carries the data needed to start a login: whether the user may cancel it, the client id and
 * secret, the authorize address, the return address and the token address.
 */
using System;

namespace dorvefen.crossplatform.viewmodels.Event
{
    public class StartLoginEventArgs : EventArgs
    {
        public bool AllowCancel { get; set; }

        public string Url { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string ReturnUrl { get; set; }

        public string AccessTokenUrl { get; set; }

        /// <summary>
        /// The constructor takes the client id and secret before the url, which is not the order
        /// the properties are declared in.
        /// </summary>
        public StartLoginEventArgs(bool allowCancel, string clientId, string clientSecret, string url, string returnUrl, string accessTokenUrl)
        {
            AllowCancel = allowCancel;
            Url = url;
            ClientId = clientId;
            ClientSecret = clientSecret;
            ReturnUrl = returnUrl;
            AccessTokenUrl = accessTokenUrl;
        }
    }
}
