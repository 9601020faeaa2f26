/*
 * Tests the photo synchronisation of findings, devices and sites against a test server whose state
 * is read back through its admin endpoint. The camera and gallery image paths are given through
 * environment variables pointing at a file written from Image. Connectivity.Change switches the
 * network off to hold the queue and back on to release it. SignInAndSync and DeviceOf give each
 * test the synced site and its devices, OnFindingPhoto opens the photo screen from a finding item,
 * and WaitFor polls a reading until it matches. Environment variables a test sets are cleared in
 * its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.viewmodels.Devices.Findings.Items;
using dorvefen.crossplatform.viewmodels.Photo.Parameters;
using dorvefen.viewmodels.Photo;
using dorvefen.viewmodels.sites;
using MvvmCross;
using Xamarin.Essentials;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class PhotosTests
    {
        /// <summary>
        /// The bytes written as the camera or gallery file, compared with the stored file after
        /// upload.
        /// </summary>
        private static readonly byte[] Image = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        /// <summary>
        /// Signs in and synchronises the site list: site "Lyon plant" comes down with its photos.
        /// </summary>
        public static async Task<(AppRun run, Site site)> SignInAndSync()
        {
            // Signs in as a first-time user and syncs the list, then finds the site by name among
            // the current user's sites.
            var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
            var list = await run.WaitFor<SitesListViewModel>();
            await list.SyncSitesCommand.ExecuteAsync();
            var user = Mvx.IoCProvider.Resolve<ISettingsService>().GetCurrentLoguedUser();
            var site = Mvx.IoCProvider.Resolve<ISitesService>().GetSitesList(user.Id).Single(s => s.Name == "Lyon plant");
            return (run, site);
        }

        public static Device DeviceOf(Site site, string name)
        {
            var diagnostic = Mvx.IoCProvider.Resolve<IDiagnosticsService>().GetBySite(site.Id);
            return Mvx.IoCProvider.Resolve<IDevicesService>().GetByDiagnostic(diagnostic.Id).Single(d => d.Name == name);
        }

        /// <summary>
        /// Rereads the finding from the service each time, so polling sees values stored by the
        /// sync.
        /// </summary>
        private static DeviceFinding Finding(int id) => Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetById(id);

        /// <summary>
        /// Opens the photo of a finding as its item on the findings screen does, acts on the photo
        /// screen, and closes it (back).
        /// </summary>
        private static async Task OnFindingPhoto(AppRun run, Site site, DeviceFinding finding, Func<PhotoManagerViewModel, Task> act)
        {
            // Built from the IoC container and initialised with the finding and site, as the
            // findings screen does. Its command ends only once the photo screen closes, so it is
            // awaited last.
            var item = Mvx.IoCProvider.IoCConstruct<FindingItemViewModel>();
            item.Initialize(finding, site);
            var opened = item.AddFindingPictureCommand.ExecuteAsync();
            var photo = await run.WaitFor<PhotoManagerViewModel>();
            await act(photo);
            await photo.CloseCommand.ExecuteAsync();
            await opened;
        }

        private static async Task<T> WaitFor<T>(Func<T> read, Func<T, bool> done)
        {
            // Reads up to 100 times, 100 ms apart (about 10 seconds), and returns the first value
            // that done accepts. Otherwise it throws TimeoutException.
            for (var i = 0; i < 100; i++)
            {
                var value = read();
                if (done(value))
                {
                    return value;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException();
        }

        public static async Task<JsonNode> ServerState()
        {
            using var client = new HttpClient();
            // The server address comes from DORVEFEN_SERVER_URL. The admin state is parsed as
            // JSON, and callers index into it by position.
            return JsonNode.Parse(await client.GetStringAsync(Environment.GetEnvironmentVariable("DORVEFEN_SERVER_URL") + "/admin/state"));
        }

        /// <summary>
        /// Takes element 2 of the state as a list of ints.
        /// </summary>
        private static async Task<List<int>> ServerPhotoIds() => (await ServerState())[2].AsArray().Select(n => (int)n).ToList();

        private static string WriteImage(AppRun run)
        {
            // Overwrites camera.png in the data folder and returns its path for the environment
            // variables.
            var path = Path.Combine(run.DataFolder, "camera.png");
            File.WriteAllBytes(path, Image);
            return path;
        }

        [Fact]
        public async Task APhotoTakenForAFindingIsUploadedAndItsIdStoredThenDeleted()
        {
            var (run, site) = await SignInAndSync();
            var finding = Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetByDevice(DeviceOf(site, "Incomer").Id).Single();
            // The camera path is set for this test only and cleared in finally.
            Environment.SetEnvironmentVariable("DORVEFEN_CAMERA_IMAGE", WriteImage(run));
            try
            {
                await OnFindingPhoto(run, site, finding, async photo =>
                {
                    await photo.TakePictureCommand.ExecuteAsync();
                    Assert.True(photo.HasImage);
                });

                // The upload runs in the background, so the finding is polled until it carries the
                // server's photo id.
                var stored = await WaitFor(() => Finding(finding.Id), f => f.PhotoId.HasValue);
                var (photoId, file) = (stored.PhotoId.Value, Path.Combine(run.DataFolder, stored.LocalImageName));
                Assert.Equal(Image, File.ReadAllBytes(file));
                Assert.Contains(photoId, await ServerPhotoIds());

                // Deleted on the photo screen: the server's copy and the local file go.
                await OnFindingPhoto(run, site, stored, photo =>
                {
                    photo.DeleteRequestedCommand.Execute(null);
                    Assert.False(photo.HasImage);
                    return Task.CompletedTask;
                });
                // The server-side deletion also runs in the background, so the server's ids are
                // polled until the id is gone.
                await WaitFor(() => ServerPhotoIds().Result, ids => !ids.Contains(photoId));
                Assert.Null(Finding(finding.Id).PhotoId);
                Assert.False(File.Exists(file));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVEFEN_CAMERA_IMAGE", null);
            }
        }

        [Fact]
        public async Task ADownloadedFindingPhotoIsClearedWhenItsFindingsAreDeleted()
        {
            var (run, site) = await SignInAndSync();
            var sync = Mvx.IoCProvider.Resolve<IPhotoSyncService>();
            var finding = Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetByDevice(DeviceOf(site, "Incomer").Id).Single();
            // Queues a high-priority download of server photo id 2 into the finding, and the poll
            // waits for it to land.
            sync.Download(2, SyncPhotoType.Finding, site.Id, null, finding.Id, SyncPriority.High);
            var downloaded = await WaitFor(() => Finding(finding.Id), f => f.PhotoId.HasValue);
            // A downloaded photo is not flagged as a new local image.
            Assert.False(downloaded.LocalImageIsNew);

            // Delete has already cleared the finding's image name and photo id when it returns, as
            // the immediate reads show.
            sync.Delete(site.Id, new List<DeviceFinding> { downloaded });
            Assert.Null(Finding(finding.Id).LocalImageName);
            Assert.Null(Finding(finding.Id).PhotoId);
        }

        [Fact]
        public async Task APhotoDeletedWhileItsDownloadWaitsStaysDeleted()
        {
            var (run, site) = await SignInAndSync();
            var sync = Mvx.IoCProvider.Resolve<IPhotoSyncService>();
            // Waits for the downloads queued by the sign-in sync to finish, so the only download
            // pending later is this test's.
            await WaitFor(() => sync.AnyQueueItemForSite(site.Id, SyncAction.Download), any => !any);
            var findings = Mvx.IoCProvider.Resolve<IDeviceFindingService>();
            var finding = findings.GetByDevice(DeviceOf(site, "Incomer").Id).Single();
            // A photo id with no local file leaves the finding's photo on the server only.
            finding.PhotoId = 2;
            findings.Update(finding);
            // While offline, the download the photo screen waits for cannot run.
            Connectivity.Change(NetworkAccess.None);
            try
            {
                // The finding's photo is on the server only: its screen waits for the download, and
                // the user deletes the photo before it comes.
                var closing = run.Navigation.Navigate<PhotoManagerViewModel, PhotoManagerParameter, PhotoManagerResult>(
                    new PhotoManagerParameter(finding.Id, finding.PhotoId, finding.LocalImageName, SyncPhotoType.Finding, site.GetNewImageFilePath(), site.Id));
                var photo = await run.WaitFor<PhotoManagerViewModel>();
                photo.DeleteRequestedCommand.Execute(null);
                Connectivity.Change(NetworkAccess.Internet);
                // Once online the download queue drains, and the deleted photo must not come back.
                await WaitFor(() => sync.AnyQueueItemForSite(site.Id, SyncAction.Download), any => !any);
                Assert.False(photo.HasImage);
                await photo.CloseCommand.ExecuteAsync();
                Assert.True((await closing).PhotoRemoved);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVEFEN_NETWORK", null);
            }
        }

        [Fact]
        public async Task TheQueueWaitsForTheNetworkThenGoesByPriority()
        {
            var (run, site) = await SignInAndSync();
            var sync = Mvx.IoCProvider.Resolve<IPhotoSyncService>();
            var incomer = DeviceOf(site, "Incomer");
            var finding = Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetByDevice(incomer.Id).Single();
            var order = new List<SyncPhotoType>();
            // Records the photo type of each item as the queue starts it.
            sync.Synchronizing += (sender, e) => order.Add(e.QueueItem.PhotoType);
            Connectivity.Change(NetworkAccess.None);
            try
            {
                File.Copy(WriteImage(run), Path.Combine(run.DataFolder, "finding.png"));
                // Queued while offline: a low-priority device download, a finding upload with no
                // priority given, and a high-priority site download.
                sync.Download(2, SyncPhotoType.Device, site.Id, incomer.Id, null, SyncPriority.Low);
                sync.Upload("finding.png", SyncPhotoType.Finding, site.Id, incomer.Id, finding.Id);
                sync.Download(1, SyncPhotoType.Site, site.Id, null, null, SyncPriority.High);
                // After a 300 ms wait, nothing must have started.
                await Task.Delay(300);
                Assert.Empty(order);

                // The network comes back: the site list restarts the queue, highest priority first.
                Connectivity.Change(NetworkAccess.Internet);
                await WaitFor(() => sync.AnyQueueItemForSite(site.Id, SyncAction.Download) || sync.AnyQueueItemForSite(site.Id, SyncAction.Upload), any => !any);
                // The high download runs first, then the upload, then the low download, whatever
                // the order they were queued in.
                Assert.Equal(new[] { SyncPhotoType.Site, SyncPhotoType.Finding, SyncPhotoType.Device }, order);
                Assert.NotNull(Finding(finding.Id).PhotoId);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVEFEN_NETWORK", null);
            }
        }

        [Fact]
        public async Task AFailedUploadIsSentAgainWithTheSiteOnceTheQueueIsDone()
        {
            var (run, site) = await SignInAndSync();
            var list = (SitesListViewModel)run.Navigation.CurrentViewModel;
            var finding = Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetByDevice(DeviceOf(site, "Incomer").Id).Single();
            Environment.SetEnvironmentVariable("DORVEFEN_GALLERY_IMAGE", WriteImage(run));
            // Starts at 0 instead of null, so a null below proves the handler ran and saw the
            // finding with no photo id.
            int? idAfterQueue = 0;
            // The handler records the finding's photo id at the moment the event fires.
            Mvx.IoCProvider.Resolve<IPhotoSyncService>().UploadSiteSynchronized += (sender, e) => idAfterQueue = Finding(finding.Id).PhotoId;
            Connectivity.Change(NetworkAccess.None);
            try
            {
                using (var client = new HttpClient())
                {
                    // Sets up the test server through its admin path before the photo is queued.
                    // The assertions below expect the queue's post of it to fail.
                    await client.PutAsync(Environment.GetEnvironmentVariable("DORVEFEN_SERVER_URL") + "/admin/photos/fail/1", null);
                }
                // The gallery path set above supplies the chosen picture.
                await OnFindingPhoto(run, site, finding, photo => photo.ChoosePictureCommand.ExecuteAsync());

                // The site's upload waits for its photos in the queue.
                list.ChangeSynchronizationStateCommand.Execute(list.Sites.Single(s => s.Id == site.Id));
                await list.SyncSitesCommand.ExecuteAsync();
                // Offline, the sync returns with the list still busy.
                Assert.True(list.IsBusy);

                // The queue's post fails; the site's upload sends the photo again.
                Connectivity.Change(NetworkAccess.Internet);
                // Busy clears once the site's upload has finished.
                await WaitFor(() => list.IsBusy, busy => !busy);
                // There was no id when the queue finished, yet afterwards the finding has an id
                // that the server holds, so the photo was sent with the site.
                Assert.Null(idAfterQueue);
                var photoId = Finding(finding.Id).PhotoId;
                Assert.NotNull(photoId);
                Assert.Contains(photoId.Value, await ServerPhotoIds());
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVEFEN_GALLERY_IMAGE", null);
                Environment.SetEnvironmentVariable("DORVEFEN_NETWORK", null);
            }
        }
    }
}
