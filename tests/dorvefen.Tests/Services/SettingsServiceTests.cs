/*
 * Checks what the settings service keeps in its settings file across restarts: each
 * temp.NewSettings() call builds a fresh service over the same file, so values written by one
 * instance are read back by the next.
 */
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Users;
using Xunit;

namespace dorvefen.Tests.Services
{
    /// <summary>
    /// Shares the Global collection with other test classes, so xUnit runs them one at a time
    /// instead of in parallel.
    /// </summary>
    [Collection("Global")]
    public class SettingsServiceTests : System.IDisposable
    {
        private readonly TempStore temp = new TempStore();

        public void Dispose()
        {
            temp.Dispose();
        }

        [Fact]
        public void TheLoguedUserSurvivesARestartAndIsFoundByLoginInAnyCase()
        {
            temp.NewSettings().SetLoguedUser(new LoguedUserSettings { Id = 5, Login = "Alice", CountryId = 12 });

            var settings = temp.NewSettings();
            Assert.Equal(("Alice", 12), (settings.GetCurrentLoguedUser().Login, settings.GetCurrentLoguedUser().CountryId));
            // GetUser matches the login in any case, and an unknown login yields a user with Id 0
            // instead of null.
            Assert.Equal(5, settings.GetUser("ALICE").Id);
            Assert.Equal(0, settings.GetUser("bob").Id);
        }

        [Fact]
        public void AppUsersAreKeyedByTheExactLogin()
        {
            temp.NewSettings().SetAppUser(new AppUserModel { Login = "Alice" });

            var settings = temp.NewSettings();
            Assert.Equal("Alice", settings.GetAppUser("Alice").Login);
            // App users are matched with exact case; a missing one comes back as an object whose
            // Login is null.
            Assert.Null(settings.GetAppUser("alice").Login);
        }

        [Fact]
        public void LocalSettingsAndDeviceFiltersBelongToTheCurrentUser()
        {
            var settings = temp.NewSettings();
            settings.SetLoguedUser(new LoguedUserSettings { Id = 1, Login = "a", CountryId = 12 });
            settings.SetLocalSettings(new LocalSettingsModel { ExpertiseVersion = 4 });
            settings.SetDeviceFilterDisplay(new DeviceFilterSetting { Displayed = false });
            settings.SetLoguedUser(new LoguedUserSettings { Id = 2, Login = "b", CountryId = 13 });
            // After switching to user 2, the defaults show (version 0, filter displayed).
            Assert.Equal(0, settings.GetLocalSettings().ExpertiseVersion);
            Assert.True(settings.GetDeviceFilterDisplay().Displayed);

            settings = temp.NewSettings();
            settings.SetLoguedUser(new LoguedUserSettings { Id = 1, Login = "a", CountryId = 12 });
            // A new instance logged in again as user 1 gets back version 4 and the hidden filter,
            // so both values are stored per user in the file.
            Assert.Equal(4, settings.GetLocalSettings().ExpertiseVersion);
            Assert.False(settings.GetDeviceFilterDisplay().Displayed);
        }
    }
}
