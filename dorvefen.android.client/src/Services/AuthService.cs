/*
 * Starts an OAuth sign-in. It resolves the activity currently on top from the MvvmCross IoC
 * container, asks the authenticator for its login intent built against that activity, and launches
 * the intent from it.
 */
using Android.App;
using dorvefen.crossplatform.viewmodels.Helpers;
using dorvefen.crossplatform.viewmodels.Helpers.Authenticators;
using MvvmCross;
using MvvmCross.Platforms.Android;
using Xamarin.Auth;

namespace dorvefen.android.client.Services
{
    public class AuthService : BaseAuthService
    {
        protected override void Launch(CustomOAuth2Authenticator auth)
        {
            Activity activity = Mvx.IoCProvider.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
            var intent = auth.GetUI(activity);
            activity.StartActivity(intent);
        }
    }
}
