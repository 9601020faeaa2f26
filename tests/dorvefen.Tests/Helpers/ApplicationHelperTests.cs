using System.IO;
using dorvefen.crossplatform.core.Interfaces.Application;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using Xunit;

namespace dorvefen.Tests.Helpers
{
    [Collection("Global")]
    public class ApplicationHelperTests
    {
        [Fact]
        public void DeleteMobileData_EmptiesStoresFilesAndSettings()
        {
            using var env = new HelperEnvironment();
            int siteId = env.Get<ISitesHelper>().CreateTemporarySite();

            env.Get<IApplicationHelper>().DeleteMobileData();

            Assert.Null(env.Get<ISitesService>().GetById(siteId));
            Assert.False(Directory.Exists(env.Store.NativePath($"RessourcesExpertises-{HelperEnvironment.CountryId}")));
            Assert.Null(env.Get<ISettingsService>().GetCurrentLoguedUser()?.Login);
        }
    }
}
