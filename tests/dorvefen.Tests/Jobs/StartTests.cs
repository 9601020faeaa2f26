/*
 * Starts a fresh app run without signing in, and checks that it opens on the login view model with
 * its English labels and no user connected.
 */
using System.Threading.Tasks;
using dorvefen.viewmodels.Identification;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class StartTests
    {
        [Fact]
        public async Task TheAppOpensOnItsLoginScreenWithItsLabels()
        {
            var run = await new AppRun().Start("tech.fr@example.com");

            var login = Assert.IsType<LoginViewModel>(run.Navigation.CurrentViewModel);
            Assert.Equal("Sign in", login.LblTitleLogin);
            Assert.Equal("Sign in", login.LoginButtonLabel);
            Assert.False(login.IsUserConnected);
        }
    }
}
