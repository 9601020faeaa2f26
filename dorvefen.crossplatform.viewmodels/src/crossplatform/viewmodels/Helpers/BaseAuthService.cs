/*
 * Builds an OAuth2 authenticator from fixed client credentials, an empty scope and three addresses
 * passed through ServerAddress.Resolve. It attaches the caller's completion and error handlers and
 * hands the result to the platform-specific Launch.
 */
using dorvefen.crossplatform.viewmodels.Helpers.Authenticators;
using dorvefen.crossplatform.viewmodels.Interfaces;
using System;
using Xamarin.Auth;

namespace dorvefen.crossplatform.viewmodels.Helpers
{
    public abstract class BaseAuthService : IAuthService
    { 
        public void Authenticate(EventHandler<AuthenticatorCompletedEventArgs> onCompleted, EventHandler<AuthenticatorErrorEventArgs> onError)
        {
            var auth = new CustomOAuth2Authenticator(
                "CLIENT_ID_PLACEHOLDER",
                "CLIENT_SECRET_PLACEHOLDER",
                string.Empty,
                new Uri(dorvefen.crossplatform.core.extensions.ServerAddress.Resolve("https://identity.example/identity/services/apexrest/App/Mobile/services/oauth2/authorize?response_type=code&client_id=CLIENT_ID_PLACEHOLDER&redirect_uri=https://app.example/Identity/Callback")),
                new Uri(dorvefen.crossplatform.core.extensions.ServerAddress.Resolve("https://app.example/Identity/Callback")),
                new Uri(dorvefen.crossplatform.core.extensions.ServerAddress.Resolve("https://identity.example/identity/services/oauth2/token")));

            // The handlers are attached before Launch, so the caller receives every completion or
            // error event raised once the flow starts.
            auth.Completed += onCompleted;
            auth.Error += onError;

            Launch(auth);
        }

        /// <summary>
        /// Each subclass decides how the already wired authenticator is shown to the user.
        /// </summary>
        protected abstract void Launch(CustomOAuth2Authenticator auth);
    }
}
