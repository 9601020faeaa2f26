/*
 * Xamarin.Auth OAuth2 authenticator that passes a fixed false final flag to the base and ignores
 * errors after completion.
 */
using System;
using Xamarin.Auth;

namespace dorvefen.crossplatform.viewmodels.Helpers.Authenticators
{
    public class CustomOAuth2Authenticator : OAuth2Authenticator
    {
        public CustomOAuth2Authenticator(
            string clientId, string clientSecret, string scope,
            Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl, GetUsernameAsyncFunc getUsernameAsync = null)
            : base(clientId, clientSecret, scope, authorizeUrl, redirectUrl, accessTokenUrl, getUsernameAsync, false)
        {
            // Set after the base constructor has run, so it applies to every instance.
            IgnoreErrorsWhenCompleted = true;
        }
    }
}
