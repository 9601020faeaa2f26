using System;
using System.Net.Http;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.viewmodels.Helpers;
using dorvefen.crossplatform.viewmodels.Helpers.Authenticators;

namespace dorvefen.host
{
    /// <summary>
    /// Plays the browser of the Android client's AuthService: it opens the sign-in address for the
    /// login named by the setting DORVEFEN_LOGIN (or typed on the console) and hands the redirect to
    /// the authenticator.
    /// </summary>
    public class AuthService : BaseAuthService
    {
        protected override async void Launch(CustomOAuth2Authenticator auth)
        {
            var login = Environment.GetEnvironmentVariable("DORVEFEN_LOGIN");
            if (string.IsNullOrEmpty(login))
            {
                Console.Write("Login: ");
                login = Console.ReadLine();
            }

            try
            {
                var url = await auth.GetInitialUrlAsync();
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                using (var response = await client.GetAsync(url + "&login_hint=" + Uri.EscapeDataString(login ?? string.Empty)))
                {
                    if (response.Headers.Location == null)
                    {
                        auth.OnCancelled();
                        return;
                    }
                    // The redirect goes to the app's callback, which the browser hands back to the app.
                    await auth.OnPageLoading(new Uri(ServerAddress.Resolve(response.Headers.Location.ToString())));
                }
            }
            catch (HttpRequestException)
            {
                auth.OnCancelled();
            }
        }
    }
}
