/*
 * Exercises the sites helper inside a HelperEnvironment, using the expertise that environment
 * writes. Each test creates a temporary site, takes its diagnostic and the single root device
 * under it, and then creates, uploads, deletes or copies through ISitesHelper. Results are checked
 * by reading the rows back through the site, diagnostic, device, finding and photo queue services.
 * The Global collection keeps these tests from running in parallel with the others sharing the
 * process-wide IoC container and environment variables.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.Synchronization.Photo;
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
            // CreateTemporarySite returns the site id; Single requires the new diagnostic to hold
            // exactly one device, the root that later devices hang from.
            var root = env.Get<IDevicesService>().GetByDiagnostic(env.Get<IDiagnosticsService>().GetBySite(sites.CreateTemporarySite()).Id).Single();

            // POSTE maps to ExpDeviceType.Substation and CB to the Breakers type with TXR
            // properties in the environment's expertise.
            var poste = await sites.CreateDevice(root, "POSTE", "P1", 1);
            var breaker = await sites.CreateDevice(poste, "CB", "Q1", 1);

            // Checked right after creation: the substation directly under the root has no PosteId
            // and is left ToCompute, while the breaker takes the substation's id as PosteId and
            // LowFilled as its status.
            Assert.Equal(((int?)null, (int)DeviceTXRStatus.ToCompute), (poste.PosteId, poste.TXRStatus));
            Assert.Equal(((int?)poste.Id, (int)DeviceTXRStatus.LowFilled), (breaker.PosteId, breaker.TXRStatus));
            // Read back from storage, so the parent link is saved and not just set on the returned
            // object.
            Assert.Equal(poste.Id, env.Get<IDevicesService>().GetById(breaker.Id).DeviceParentId);
        }

        [Fact]
        public async Task UploadSite_WithADeviceWithoutTxrStatus_MarksTheSiteIncompleteAndSendsNothing()
        {
            using var env = new HelperEnvironment();
            var sitesService = env.Get<ISitesService>();
            var site = sitesService.GetById(env.Get<ISitesHelper>().CreateTemporarySite());
            // The status is only set on the object passed in; the stored row is checked
            // afterwards.
            site.SiteStatus = (int)SiteStatus.Completed;

            // The root device has no TXR status, so the upload reports warnings, stores the site
            // as Incomplete and leaves AlreadyUploaded false.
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

            // The second call returns false because the site no longer exists, so nothing is
            // deleted twice.
            Assert.True(await sites.DeleteSite(site));

            Assert.Null(env.Get<ISitesService>().GetById(site.Id));
            Assert.Null(env.Get<IDiagnosticsService>().GetBySite(site.Id));
            Assert.Empty(env.Get<IDevicesService>().GetByDiagnostic(diagnostic.Id));
            Assert.False(await sites.DeleteSite(site));
        }

        /// <summary>
        /// A device with a photo, and findings whose photo is readable or lost, is copied: the copy
        /// and its findings get their own images and upload jobs, and the source's rows stay as they were.
        /// </summary>
        [Fact]
        public async Task CopyDevice_GivesTheCopyItsOwnImagesAndLeavesTheSourceAsItWas()
        {
            using var env = new HelperEnvironment();
            var sites = env.Get<ISitesHelper>();
            var devices = env.Get<IDevicesService>();
            var findings = env.Get<IDeviceFindingService>();
            var site = env.Get<ISitesService>().GetById(sites.CreateTemporarySite());
            var diagnosticId = env.Get<IDiagnosticsService>().GetBySite(site.Id).Id;
            var source = await sites.CreateDevice(devices.GetByDiagnostic(diagnosticId).Single(), "CB", "Q1", 1);
            // Only photo.jpg exists in the store; lost.jpg is never written, so the second
            // finding's image cannot be read.
            env.Write("photo.jpg", "jpg");
            source.LocalImageName = "photo.jpg";
            source.PhotoId = 4;
            devices.Update(source);
            findings.InsertAll(new[]
            {
                new DeviceFinding { DeviceId = source.Id, ConstatCode = "VS_OK", LocalImageName = "photo.jpg", PhotoId = 5 },
                new DeviceFinding { DeviceId = source.Id, ConstatCode = "VS_OK", LocalImageName = "lost.jpg", PhotoId = 6 }
            });
            // The variable is process-wide, so it is cleared in finally whatever the assertions
            // do.
            Environment.SetEnvironmentVariable("DORVEFEN_NETWORK", "None");
            try
            {
                var copy = await sites.CopyDevice(site, devices.GetById(source.Id), diagnosticId);

                var stored = devices.GetById(copy.Id);
                // The copy's image is a new, existing file with LocalImageIsNew set, and it does
                // not carry the source's PhotoId 4.
                Assert.Equal((true, true, (int?)null), (stored.LocalImageName != "photo.jpg" && env.Store.Exists(stored.LocalImageName), stored.LocalImageIsNew, stored.PhotoId));
                // The source's findings keep their names and photo ids 5 and 6, in their original
                // order.
                Assert.Equal(new[] { ("photo.jpg", (int?)5), ("lost.jpg", 6) }, findings.GetByDevice(source.Id).Select(f => (f.LocalImageName, f.PhotoId)));
                var copied = findings.GetByDevice(copy.Id);
                // Only the finding whose image could be read gets a new image; the lost one ends
                // with LocalImageIsNew false, and both lose their photo ids.
                Assert.Equal(new[] { (true, (int?)null), (false, null) }, copied.Select(f => (f.LocalImageIsNew, f.PhotoId)));
                Assert.True(env.Store.Exists(copied[0].LocalImageName) && copied[0].LocalImageName != "photo.jpg");
                var uploads = env.Get<IQueueItemService<PhotoQueueItem>>().GetAll().Where(item => item.Action == SyncAction.Upload);
                // Two upload jobs, both for the copy: one for its own image (FindingId null) and
                // one for its first finding. OrderBy on int? puts null first, matching the
                // expected order.
                Assert.Equal(new[] { (copy.Id, (int?)null), (copy.Id, copied[0].Id) }, uploads.Select(item => (item.DeviceId.Value, item.FindingId)).OrderBy(u => u.FindingId));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVEFEN_NETWORK", null);
            }
        }
    }
}
