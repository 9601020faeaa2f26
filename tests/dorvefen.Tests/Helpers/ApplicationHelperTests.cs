/*
 * Checks that wiping mobile data empties the stored sites, the country's expertise files and the
 * signed-in user, and that the emptied stores still work afterwards. Each test builds a
 * HelperEnvironment, gets its services with Get<T>() and disposes it at the end of the test.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Interfaces.Application;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Synchronization.Photo;
using Xunit;

namespace dorvefen.Tests.Helpers
{
    /// <summary>
    /// The "Global" collection runs these tests one at a time with the other classes in it, which
    /// matters because the environment variable below is process-wide.
    /// </summary>
    [Collection("Global")]
    public class ApplicationHelperTests
    {
        [Fact]
        public void DeleteMobileData_EmptiesStoresFilesAndSettings()
        {
            using var env = new HelperEnvironment();
            // A temporary site is created first so there is stored data for the wipe to remove.
            int siteId = env.Get<ISitesHelper>().CreateTemporarySite();

            env.Get<IApplicationHelper>().DeleteMobileData();

            Assert.Null(env.Get<ISitesService>().GetById(siteId));
            Assert.False(Directory.Exists(env.Store.NativePath($"RessourcesExpertises-{HelperEnvironment.CountryId}")));
            // The null-conditional lets the test pass whether the wipe leaves no user or a user
            // without a login.
            Assert.Null(env.Get<ISettingsService>().GetCurrentLoguedUser()?.Login);
        }

        /// <summary>
        /// After the wipe the user signs in again and a site comes down: its scope is stored and its
        /// photo queued in the emptied stores.
        /// </summary>
        [Fact]
        public async Task DeleteMobileData_LeavesTheScopeAndPhotoQueueStoresUsable()
        {
            using var env = new HelperEnvironment();
            env.Get<IApplicationHelper>().DeleteMobileData();
            env.Get<ISettingsService>().SetLoguedUser(new LoguedUserSettings { Login = "tech", CountryId = HelperEnvironment.CountryId, Culture = "en" });
            env.Get<IDevicesService>().Insert(new Device { DiagnosticId = 3, DeviceTypeCode = "SITE", Name = "Plant" });
            var roots = env.Get<IDiagnosticRootItemsService>();
            // Set only for the calls in the try block and cleared in finally, so it does not leak
            // into later tests even when an assertion fails.
            Environment.SetEnvironmentVariable("DORVEFEN_NETWORK", "None");
            try
            {
                roots.InsertAsSite(3);
                env.Get<IPhotoSyncService>().Upload("site.jpg", SyncPhotoType.Site, 4, null, null);

                // Assert.Single fails unless exactly one root exists for diagnostic 3, and returns
                // it so that ManageAll can be checked.
                Assert.True(Assert.Single(await roots.GetByDiagnosticId(3)).ManageAll);
                Assert.True(env.Get<IPhotoSyncService>().AnyQueueItemForSite(4, SyncAction.Upload));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVEFEN_NETWORK", null);
            }
        }
    }
}
