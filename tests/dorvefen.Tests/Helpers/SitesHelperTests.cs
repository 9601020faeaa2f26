using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using Xunit;

namespace dorvefen.Tests.Helpers
{
    [Collection("Global")]
    public class SitesHelperTests
    {
        [Fact]
        public async Task CreateDevice_TakesTheNearestSubstationAndComputesItsTxrStatus()
        {
            using var env = new HelperEnvironment();
            var sites = env.Get<ISitesHelper>();
            var root = env.Get<IDevicesService>().GetByDiagnostic(env.Get<IDiagnosticsService>().GetBySite(sites.CreateTemporarySite()).Id).Single();

            var poste = await sites.CreateDevice(root, "POSTE", "P1", 1);
            var breaker = await sites.CreateDevice(poste, "CB", "Q1", 1);

            Assert.Equal(((int?)null, (int)DeviceTXRStatus.ToCompute), (poste.PosteId, poste.TXRStatus));
            Assert.Equal(((int?)poste.Id, (int)DeviceTXRStatus.LowFilled), (breaker.PosteId, breaker.TXRStatus));
            Assert.Equal(poste.Id, env.Get<IDevicesService>().GetById(breaker.Id).DeviceParentId);
        }

        [Fact]
        public async Task UploadSite_WithADeviceWithoutTxrStatus_MarksTheSiteIncompleteAndSendsNothing()
        {
            using var env = new HelperEnvironment();
            var sitesService = env.Get<ISitesService>();
            var site = sitesService.GetById(env.Get<ISitesHelper>().CreateTemporarySite());
            site.SiteStatus = (int)SiteStatus.Completed;

            Assert.Equal(UploadSiteStatus.SuccessWithWarnings, await env.Get<ISitesHelper>().UploadSite(site));
            Assert.Equal((int)SiteStatus.Incomplete, sitesService.GetById(site.Id).SiteStatus);
            Assert.False(site.AlreadyUploaded);
        }

        [Fact]
        public async Task DeleteSite_RemovesTheSiteDiagnosticAndDevicesOnlyOnce()
        {
            using var env = new HelperEnvironment();
            var sites = env.Get<ISitesHelper>();
            var site = env.Get<ISitesService>().GetById(sites.CreateTemporarySite());
            var diagnostic = env.Get<IDiagnosticsService>().GetBySite(site.Id);
            await sites.CreateDevice(env.Get<IDevicesService>().GetByDiagnostic(diagnostic.Id).Single(), "POSTE", "P1", 1);

            Assert.True(await sites.DeleteSite(site));

            Assert.Null(env.Get<ISitesService>().GetById(site.Id));
            Assert.Null(env.Get<IDiagnosticsService>().GetBySite(site.Id));
            Assert.Empty(env.Get<IDevicesService>().GetByDiagnostic(diagnostic.Id));
            Assert.False(await sites.DeleteSite(site));
        }
    }
}
