/*
 * Drives the app through its first online sign-in and checks what that sign-in stores.
 * SignInFirstTime is shared with other test classes: it starts a run on the login screen, signs
 * in, then sets and confirms a PIN. It returns without waiting for the next screen, so each caller
 * waits for the screen it expects. The test then checks the PIN rules and the user record,
 * expertise and login label that remain after reaching the site list.
 */
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Idms;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.viewmodels.Identification;
using dorvefen.viewmodels.Identification;
using dorvefen.viewmodels.sites;
using MvvmCross;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class SignInTests
    {
        /// <summary>
        /// Signs in online, downloads the user's data and sets a PIN: the path of a first day.
        /// </summary>
        public static async Task<AppRun> SignInFirstTime(string login, string pin = "1234", AppRun run = null)
        {
            // A run passed in by the caller is started instead of a new one.
            run = await (run ?? new AppRun()).Start(login);
            var loginScreen = (LoginViewModel)run.Navigation.CurrentViewModel;
            await loginScreen.LoginCommand.ExecuteAsync();
            var setPin = await run.WaitFor<SetPinViewModel>();
            setPin.PinCode = pin;
            setPin.PinCodeConfirmation = pin;
            // The PIN command is run without awaiting, so the run returned may still be on the PIN
            // screen.
            setPin.ValidPinCommand.Execute(null);
            return run;
        }

        [Fact]
        public async Task AUserSignsInSetsAPinAndReachesTheSiteList()
        {
            var run = await new AppRun().Start("tech.fr@example.com");
            await ((LoginViewModel)run.Navigation.CurrentViewModel).LoginCommand.ExecuteAsync();
            var setPin = await run.WaitFor<SetPinViewModel>();

            // The PIN checks: empty, two that differ, too short; each shows its message and stays.
            setPin.ValidPinCommand.Execute(null);
            setPin.PinCode = "1234";
            setPin.PinCodeConfirmation = "1235";
            setPin.ValidPinCommand.Execute(null);
            setPin.PinCode = "123";
            setPin.PinCodeConfirmation = "123";
            setPin.ValidPinCommand.Execute(null);
            Assert.Same(setPin, run.Navigation.CurrentViewModel);
            Assert.Contains(run.Dialogs.Messages, m => m.Contains("Please enter a PIN code."));
            Assert.Contains(run.Dialogs.Messages, m => m.Contains("The two PIN codes differ."));
            Assert.Contains(run.Dialogs.Messages, m => m.Contains("The PIN code is too short."));

            setPin.PinCode = "1234";
            setPin.PinCodeConfirmation = "1234";
            setPin.ValidPinCommand.Execute(null);
            await run.WaitFor<SitesListViewModel>();

            var user = Mvx.IoCProvider.Resolve<ISettingsService>().GetCurrentLoguedUser();
            Assert.Equal("tech.fr@example.com", user.Login);
            Assert.Equal("1234", user.PinCode);
            Assert.False(string.IsNullOrEmpty(user.IdmsRefreshToken));
            // The account has exactly one country, and the signed-in user's CountryId must match
            // it; Single fails if there are zero or several.
            Assert.Equal(user.CountryId, Mvx.IoCProvider.Resolve<ISettingsService>().GetAppUser(user.Login).Countries.Single().Id);
            Assert.NotNull(Mvx.IoCProvider.Resolve<IExpertiseService>().Expertise);
            // The login screen is still in the shown stack after sign-in, and its button now reads
            // "Continue".
            Assert.Equal("Continue", run.Navigation.ShownViewModels.OfType<LoginViewModel>().Single().LoginButtonLabel);

            // A user token that the user info endpoint refuses (e.g. expired) gives no user.
            Assert.Null(await Mvx.IoCProvider.Resolve<IIdmsService>().GetUserInfo("expired"));
        }
    }
}
