/*
 * End-to-end tests of the site list screen against a running back office whose base address comes
 * from an environment variable. Each test signs in, waits for the site list view model, then
 * drives its commands and checks its counters, the messages its dialogs raised, the local site
 * service resolved from the static IoC container, and the server's admin state. Admin endpoints
 * seed, alter, link and delete synchronised sites, and each synchronised site a test creates is
 * deleted through them before the test ends. The "Global" collection keeps these tests from
 * running in parallel with the other tests that share the same container and settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.resources.labels;
using dorvefen.viewmodels;
using dorvefen.viewmodels.Identification;
using dorvefen.viewmodels.Sites;
using dorvefen.viewmodels.sites;
using MvvmCross;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class SitesListTests
    {
        /// <summary>
        /// One client, shared by every test, for the admin endpoints only; the app under test makes
        /// its own calls.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Reflection handle on the view model's private loadInProgress flag. The timer test reads
        /// it to wait until a count has finished and to check that a failed sync clears it. If the
        /// field is renamed, this is null and those reads throw.
        /// </summary>
        private static readonly FieldInfo LoadInProgress = typeof(SitesListViewModel).GetField("loadInProgress", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Read on every use rather than cached, so it follows any change to the variable. The
        /// trailing slash lets endpoint paths be appended directly; with the variable unset the
        /// result is just "/".
        /// </summary>
        private static string Server => Environment.GetEnvironmentVariable("DORVEFEN_SERVER_URL") + "/";

        /// <summary>
        /// What the stand-in holds, as its back office sees it: [sites, temporary sites, photo ids, attachment ids].
        /// </summary>
        public static async Task<JsonArray> ServerState(int part)
        {
            // The admin state is a JSON array of arrays, and part picks one of them by position.
            return JsonNode.Parse(await Http.GetStringAsync(Server + "admin/state"))[part].AsArray();
        }

        public static Task<JsonArray> ServerSites() => ServerState(0);

        /// <summary>
        /// The back office offers customer 101 a copy of its first site under another name; answers the sync id.
        /// </summary>
        public static async Task<int> OfferSite(string name)
        {
            // Throws if customer 101 has no site. The clone is edited so that only the copy gets
            // the new name, and tests then find their site by that name.
            var site = (await ServerSites()).First(s => (int)s["CustomerId"] == 101)["Site"].DeepClone();
            site["Name"] = name;
            var body = new JsonObject { ["CustomerId"] = 101, ["SyncSiteStatus"] = 0, ["Site"] = site };
            var answer = await Http.PostAsync(Server + "admin/synchrosites", new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            // The response body is the new synchronised site's id as a bare integer; int.Parse
            // throws on anything else.
            return int.Parse(await answer.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Signs in, offers a site of the given name and synchronises: the site list holding it.
        /// </summary>
        private static async Task<(AppRun run, SitesListViewModel list, SiteListItemViewModel item, int syncId)> WithDownloadedSite(string name)
        {
            var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
            var list = await run.WaitFor<SitesListViewModel>();
            var syncId = await OfferSite(name);
            // LoadSites runs before the sync so the list holds the device's sites. Single below
            // throws if two sites share the name, so each test must offer a name of its own.
            await list.LoadSites();
            await list.SyncSitesCommand.ExecuteAsync();
            return (run, list, list.Sites.Single(s => s.Name == name), syncId);
        }

        [Fact]
        public async Task SitesAreDownloadedEditedMarkedAndUploaded()
        {
            // Offered before sign-in, so the timer's first tick already includes it in its count.
            var syncId = await OfferSite("Nantes depot");
            try
            {
                // The timer's first tick counts the sites to download; LoadSites lists the device's.
                var offered = (await ServerSites()).Count(s => (int)s["CustomerId"] == 101);
                var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
                var list = await run.WaitFor<SitesListViewModel>();
                // Polls for up to 50 × 100 ms = 5 s, until the timer's count matches the server.
                for (var i = 0; i < 50 && list.SitesToDownload != offered; i++)
                {
                    await Task.Delay(100);
                }
                Assert.Equal(offered, list.SitesToDownload);
                await list.LoadSites();
                // A first sign-in leaves the device with no sites of its own until a sync runs.
                Assert.True(list.HaveNoSites);

                await list.SyncSitesCommand.ExecuteAsync();
                // A single sync downloads every offered site and brings the download counter back
                // to 0.
                Assert.Equal(offered, list.Sites.Count);
                Assert.Equal(0, list.SitesToDownload);
                Assert.Contains(run.Dialogs.Messages, m => m.Contains(string.Format(list.GetLabel("mobile.siteslist.syncsites.sitedownloaded"), "Nantes depot")));
                var item = list.Sites.Single(s => s.Name == "Nantes depot");

                // The site is edited through the service, then toggled for synchronisation, which
                // marks it for upload and makes SitesToUpload 1.
                var sites = Mvx.IoCProvider.Resolve<ISitesService>();
                var site = sites.GetById(item.Id);
                site.City = "Nantes";
                sites.Update(site);
                list.ChangeSynchronizationStateCommand.Execute(item);
                Assert.Equal(1, list.SitesToUpload);

                // The second sync uploads the edit. The server copy must then carry the new city
                // and status 2.
                await list.SyncSitesCommand.ExecuteAsync();
                Assert.False(list.IsBusy);
                Assert.Equal(0, list.SitesToUpload);
                Assert.Contains(run.Dialogs.Messages, m => m.Contains(string.Format(list.GetLabel("mobile.siteslist.syncsites.upload.startsiteSynchro"), "Nantes depot")));
                var held = (await ServerSites()).Single(s => (int)s["Id"] == syncId);
                Assert.Equal("Nantes", (string)held["Site"]["City"]);
                Assert.Equal(2, (int)held["SyncSiteStatus"]);
            }
            finally
            {
                // Runs even when an assertion fails, so the offered site never stays on the
                // server.
                await Http.DeleteAsync(Server + "admin/synchrosites/" + syncId);
            }
        }

        [Fact]
        public async Task ASiteTheServerMarksForDeletionIsRemoved()
        {
            var (run, list, item, syncId) = await WithDownloadedSite("Brest depot");
            try
            {
                // Sets status 3 on the server's copy. The next sync must drop the site from the
                // list and from the local store.
                await Http.PutAsync(Server + "admin/synchrosites/" + syncId + "/status/3", null);
                await list.SyncSitesCommand.ExecuteAsync();
                Assert.DoesNotContain(list.Sites, s => s.Name == "Brest depot");
                Assert.Null(Mvx.IoCProvider.Resolve<ISitesService>().GetById(item.Id));
            }
            finally
            {
                await Http.DeleteAsync(Server + "admin/synchrosites/" + syncId);
            }
        }

        [Fact]
        public async Task ARefusedActionAndAFailedUploadLeaveTheSite()
        {
            var (run, list, item, syncId) = await WithDownloadedSite("Lille depot");

            // A downloaded site cannot be dropped on the bin.
            await list.DeleteSiteCommand.ExecuteAsync(item);
            Assert.Contains(run.Dialogs.Messages, m => m.Contains(list.GetLabel("mobile.view.siteListViewModel.cantDeleteSite")));
            Assert.Contains(item, list.Sites);

            // Marked from the options sheet; the back office withdraws the site before it is sent: the server refuses it.
            run.Dialogs.ActionSheetAnswers.Enqueue(list.GetLabel("mobile.view.SiteListViewPopupMenuViewModel.LblTitlePrepareToSync"));
            await list.ShowSiteOptionsCommand.ExecuteAsync(item);
            Assert.Equal(1, list.SitesToUpload);
            // Deleting the server's copy here is also this test's cleanup. The upload that follows
            // is refused, and the site stays marked, so SitesToUpload is still 1.
            await Http.DeleteAsync(Server + "admin/synchrosites/" + syncId);
            await list.SyncSitesCommand.ExecuteAsync();
            Assert.Contains(run.Dialogs.Messages, m => m.Contains(list.GetLabel("mobile.siteslist.savesite.error")));
            Assert.Equal(1, list.SitesToUpload);
        }

        [Fact]
        public async Task ATemporarySiteIsCreatedOpenedAndDeleted()
        {
            var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
            var list = await run.WaitFor<SitesListViewModel>();
            // Creating a temporary site opens its detail screen, which is closed before the list
            // reloads.
            await list.CreateTemporarySite.ExecuteAsync();
            await run.Navigation.Close(await run.WaitFor<SiteDetailViewModel>());

            await list.LoadSites();
            // Single holds because a fresh sign-in has no other sites.
            var item = Assert.Single(list.Sites);
            Assert.True(item.IsTemporary);
            await list.ShowSiteDetailCommand.ExecuteAsync(item);
            await run.Navigation.Close(await run.WaitFor<SiteDetailViewModel>());

            // Given a substation as the tree does, sent, then linked to an account by the back
            // office: the next synchronisation locks it.
            var devices = Mvx.IoCProvider.Resolve<IDevicesService>();
            // Single throws unless the site's diagnostic holds exactly one device, the root that
            // the substation is added under.
            var root = devices.GetByDiagnostic(Mvx.IoCProvider.Resolve<IDiagnosticsService>().GetBySite(item.Id).Id).Single();
            await Mvx.IoCProvider.Resolve<ISitesHelper>().CreateDevice(root, "SUBSTATION", "Substation", 1);
            devices.SetWorstTXRChildren(root.Id);
            list.ChangeSynchronizationStateCommand.Execute(item);
            await list.SyncSitesCommand.ExecuteAsync();
            var sites = Mvx.IoCProvider.Resolve<ISitesService>();
            // The temporary code is read after the upload and must then appear in the server's
            // temporary sites (part 1).
            var code = sites.GetById(item.Id).TemporaryCode;
            Assert.Contains(await ServerState(1), s => (string)s["TemporaryCode"] == code);
            // Linking answers the new synchronised site's id as text. It is deleted right after
            // the sync that locks the local site.
            var linked = await (await Http.PostAsync(Server + "admin/temporarysites/" + code + "/link", null)).Content.ReadAsStringAsync();
            await list.SyncSitesCommand.ExecuteAsync();
            await Http.DeleteAsync(Server + "admin/synchrosites/" + linked);
            Assert.True(sites.GetById(item.Id).IsLocked);
            // Looked up again after the sync, so the deletion and the DoesNotContain check below
            // use the list's current item.
            item = list.Sites.Single(s => s.IsTemporary);

            // A Site_<id> folder in the data folder, made here so the test can check that deleting
            // the site removes it.
            var folder = Path.Combine(run.DataFolder, "Site_" + item.Id);
            Directory.CreateDirectory(folder);
            // The first delete is answered "no" and keeps the site. The second has no queued
            // answer and deletes the site, its record and its folder.
            run.Dialogs.ConfirmAnswers.Enqueue(false);
            await list.DeleteSiteCommand.ExecuteAsync(item);
            Assert.NotNull(sites.GetById(item.Id));
            await list.DeleteSiteCommand.ExecuteAsync(item);
            Assert.DoesNotContain(item, list.Sites);
            Assert.Null(sites.GetById(item.Id));
            Assert.False(Directory.Exists(folder));

            // Going back from the site list returns to the login screen.
            list.BackCommand.Execute(null);
            await run.WaitFor<LoginViewModel>();
        }

        [Fact]
        public async Task TheTimerCountsAgainAfterASiteIsOpenedAndAfterAFailedCheck()
        {
            var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
            var list = await run.WaitFor<SitesListViewModel>();
            // Waits for up to 5 s until the timer has counted something and is no longer loading,
            // so that no earlier count lands in the counter below.
            for (var i = 0; i < 50 && (list.SitesToDownload == 0 || (bool)LoadInProgress.GetValue(list)); i++)
            {
                await Task.Delay(100);
            }

            // Back from a site's screen, the list counts once itself, then on its timer's first tick.
            await list.CreateTemporarySite.ExecuteAsync();
            await run.Navigation.Close(await run.WaitFor<SiteDetailViewModel>());
            var counted = 0;
            // Subscribed only after the detail screen has closed, so only counts made after the
            // return are seen.
            list.PropertyChanged += (sender, e) => counted += e.PropertyName == nameof(list.SitesToDownload) ? 1 : 0;
            await list.LoadSites();
            for (var i = 0; i < 50 && counted < 2; i++)
            {
                await Task.Delay(100);
            }
            // Exactly two notifications: one from LoadSites and one from the timer's first tick
            // after it.
            Assert.Equal(2, counted);

            // A sync while the web API cannot be reached fails, and leaves the timer's next counts free to run.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var server = Environment.GetEnvironmentVariable("DORVEFEN_SERVER_URL");
            // The app reads the same variable, so this sync goes to the closed port. The old value
            // is restored in finally even if the sync throws.
            Environment.SetEnvironmentVariable("DORVEFEN_SERVER_URL", "http://127.0.0.1:" + port);
            try
            {
                await list.SyncSitesCommand.ExecuteAsync();
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVEFEN_SERVER_URL", server);
            }
            Assert.Contains(run.Dialogs.Messages, m => m.Contains(ViewModel.loginViewModel_NetworkError));
            // The flag must be clear again after the failure, otherwise the timer's later counts
            // would not run.
            Assert.False((bool)LoadInProgress.GetValue(list));
        }

        [Fact]
        public async Task TheMenuOpensAboutAndLogsOut()
        {
            var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
            var list = await run.WaitFor<SitesListViewModel>();
            // The queued label is the answer picked when the menu's action sheet opens.
            run.Dialogs.ActionSheetAnswers.Enqueue(list.LblAbout);
            await list.ShowMenuCommand.ExecuteAsync();
            await run.Navigation.Close(await run.WaitFor<AboutScreenViewModel>());

            run.Dialogs.ActionSheetAnswers.Enqueue(list.LblLogout);
            await list.ShowMenuCommand.ExecuteAsync();
            await run.WaitFor<LoginViewModel>();
            // Logging out clears the stored user's refresh token as well as returning to the login
            // screen.
            Assert.Null(Mvx.IoCProvider.Resolve<ISettingsService>().GetCurrentLoguedUser().IdmsRefreshToken);
        }
    }
}
