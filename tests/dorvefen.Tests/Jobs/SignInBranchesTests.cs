using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.viewmodels.Identification;
using dorvefen.resources.labels;
using dorvefen.viewmodels;
using dorvefen.viewmodels.Identification;
using dorvefen.viewmodels.sites;
using MvvmCross;
using MvvmCross.Commands;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class SignInBranchesTests
    {
        private readonly ServerFixture server;

        public SignInBranchesTests(ServerFixture server)
        {
            this.server = server;
        }

        private static async Task<AppRun> SignedInBefore(string login)
        {
            var run = await SignInTests.SignInFirstTime(login);
            await run.WaitFor<SitesListViewModel>();
            return run;
        }

        private static async Task WaitForMessage(AppRun run, string text)
        {
            for (var waited = 0; waited < 150 && !run.Dialogs.Messages.ToList().Any(m => m.Contains(text)); waited++)
            {
                await Task.Delay(100);
            }
            Assert.Contains(run.Dialogs.Messages.ToList(), m => m.Contains(text));
        }

        /// <summary>
        /// Starts again over the same data folder with the web API unreachable (a closed port):
        /// the saved sign-in tries the API, the user agrees to work offline and gets the PIN screen.
        /// The server address is given back once the run's own server calls have given up.
        /// </summary>
        private async Task Offline(string dataFolder, string login, Func<AppRun, PinCodeViewModel, Task> offline)
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Environment.SetEnvironmentVariable("DORVEFEN_SERVER_URL", "http://127.0.0.1:" + port);
            try
            {
                var run = await new AppRun(dataFolder).Start(login);
                var pinCode = await run.WaitFor<PinCodeViewModel>();
                Assert.Contains(run.Dialogs.Messages, m => m.Contains(ViewModel.loginViewModel_OffLineModeMsg));
                await offline(run, pinCode);
            }
            finally
            {
                // The site list's first server check retries for 6 s; were the API back before it
                // gives up, this run would store its user in the settings cache the next run shares.
                await Task.Delay(7000);
                Environment.SetEnvironmentVariable("DORVEFEN_SERVER_URL", server.Url);
            }
        }

        private static async Task ChooseCountry(AppRun run, string country)
        {
            var selection = await run.WaitFor<UserSelectionViewModel>();
            selection.SelectedCountry = selection.CountryList.Single(c => c.Code == country);
            Assert.NotNull(selection.SelectedRole);
            await ((IMvxAsyncCommand)selection.ValidSelectionCommand).ExecuteAsync();
            await run.WaitFor<SitesListViewModel>();
            Assert.Equal(selection.SelectedRole.IdUser, Mvx.IoCProvider.Resolve<ISettingsService>().GetCurrentLoguedUser().Id);
        }

        [Fact]
        public async Task TheNextStartSignsInSilentlyAndSwitchUserSignsInAnew()
        {
            var first = await SignedInBefore("tech.fr@example.com");

            // The sign-in stand-in knows no "nobody": only the saved refresh token can sign in.
            var next = await new AppRun(first.DataFolder).Start("nobody@example.com");
            var sites = await next.WaitFor<SitesListViewModel>();
            var settings = Mvx.IoCProvider.Resolve<ISettingsService>();
            Assert.Equal("tech.fr@example.com", settings.GetCurrentLoguedUser().Login);

            // Back on the login screen, switch to another account: the saved token is dropped.
            sites.BackCommand.Execute(null);
            var login = await next.WaitFor<LoginViewModel>();
            Environment.SetEnvironmentVariable("DORVEFEN_LOGIN", "tech.en@example.com");
            await login.SwitchUserCommand.ExecuteAsync();
            await next.WaitFor<SetPinViewModel>();
            Assert.Null(settings.GetUser("tech.fr@example.com").IdmsRefreshToken);
            Assert.Equal("tech.en@example.com", settings.GetCurrentLoguedUser().Login);

            // A saved token that the server refuses is dropped for good, though the sign-in after it fails.
            var user = settings.GetCurrentLoguedUser();
            user.IdmsRefreshToken = "refused";
            settings.SetLoguedUser(user);
            var refused = await new AppRun(first.DataFolder).Start("nobody@example.com");
            await WaitForMessage(refused, ViewModel.loginViewModel_IncorrectAuthMsg);
            Assert.Null(Mvx.IoCProvider.Resolve<ISettingsService>().GetUser("tech.en@example.com").IdmsRefreshToken);
        }

        [Fact]
        public async Task AnUnknownOrDisabledAccountGetsTheCodesMessage()
        {
            var unknown = await new AppRun().Start("nobody@example.com");
            await ((LoginViewModel)unknown.Navigation.CurrentViewModel).LoginCommand.ExecuteAsync();
            await WaitForMessage(unknown, ViewModel.loginViewModel_IncorrectAuthMsg);
            Assert.IsType<LoginViewModel>(unknown.Navigation.CurrentViewModel);

            var disabled = await new AppRun().Start("disabled@example.com");
            await ((LoginViewModel)disabled.Navigation.CurrentViewModel).LoginCommand.ExecuteAsync();
            await WaitForMessage(disabled, ViewModel.loginViewModel_AccountInactivateMsg);
            Assert.IsType<LoginViewModel>(disabled.Navigation.CurrentViewModel);
        }

        [Fact]
        public async Task SeveralProfilesChooseCountryAndRoleOnlineThenOffline()
        {
            var run = await SignInTests.SignInFirstTime("multi@example.com");
            var selection = await run.WaitFor<UserSelectionViewModel>();
            Assert.Equal(new[] { "FR", "GB" }, selection.CountryList.Select(c => c.Code));

            // No role chosen: the command cannot run, and the screen stays.
            selection.SelectedRole = null;
            await ((IMvxAsyncCommand)selection.ValidSelectionCommand).ExecuteAsync();
            Assert.Same(selection, run.Navigation.CurrentViewModel);
            await ChooseCountry(run, "FR");

            // The next start renews the sign-in silently and asks again; this time GB.
            await ChooseCountry(await new AppRun(run.DataFolder).Start("multi@example.com"), "GB");

            // Offline, two roles used online before: the PIN leads to the choice again.
            await Offline(run.DataFolder, "multi@example.com", async (offline, pinCode) =>
            {
                pinCode.UserPinCode = "1234";
                await pinCode.ConnectUserCommand.ExecuteAsync();
                await ChooseCountry(offline, "FR");
                (await offline.WaitFor<SitesListViewModel>()).ShowAboutScreenCommand.Execute(null);
                var about = await offline.WaitFor<AboutScreenViewModel>();
                Assert.Equal(about.GetLabel("mobile.role.User_SeFSR"), about.UserRole);
            });
        }

        [Fact]
        public async Task OfflineTheUserSignsInWithLoginAndPin()
        {
            var first = await SignedInBefore("tech.fr@example.com");

            await Offline(first.DataFolder, "tech.fr@example.com", async (run, pinCode) =>
            {
                Assert.Equal("tech.fr@example.com", pinCode.UserLogin);
                Assert.Equal(pinCode.PageSubTitle, pinCode.PageTitle);

                pinCode.UserPinCode = "9999";
                await pinCode.ConnectUserCommand.ExecuteAsync();
                pinCode.UserLogin = "nobody@example.com";
                pinCode.UserPinCode = "1234";
                await pinCode.ConnectUserCommand.ExecuteAsync();
                Assert.Same(pinCode, run.Navigation.CurrentViewModel);
                await WaitForMessage(run, ViewModel.loginViewModel_IncorrectAuthMsg);
                await WaitForMessage(run, ViewModel.loginViewModel_FirstConnNeededMsg);

                pinCode.UserLogin = "tech.fr@example.com ";
                pinCode.UserPinCode = "1234";
                await pinCode.ConnectUserCommand.ExecuteAsync();
                await run.WaitFor<SitesListViewModel>();
            });
        }

        [Fact]
        public async Task ASlowServerAsksWhetherToWorkOffline()
        {
            var first = await SignedInBefore("tech.fr@example.com");
            using var client = new HttpClient { BaseAddress = new Uri(server.Url) };

            // The stored StartOfflineModeTimer is 3 s; the next identity check answers after 4 s.
            // Asked whether to work offline, the user says no and the sign-in goes on online.
            // The first run's site list stops first, so that its timer's check does not take the delay.
            await first.StopSiteLists();
            await client.PutAsync("admin/delay/4000", null);
            var run = new AppRun(first.DataFolder);
            run.Dialogs.ConfirmAnswers.Enqueue(false);
            await run.Start("tech.fr@example.com");
            await run.WaitFor<SitesListViewModel>();
            Assert.Contains(run.Dialogs.Messages, m => m.Contains(ViewModel.loginViewModel_TooSlowTitleMsg) && m.Contains(ViewModel.loginViewModel_OffLineModeMsg));
        }
    }
}
