/*
 * Tests for the site detail screen: filling in a new site, refusing or dropping it, building an
 * address from GPS, and choosing the audit scope of a large site that was downloaded from the
 * server. OpenNewSite and OpenTree are public so other test classes can reach the same screens.
 * Device and PostSite build a site in the JSON shape the server's admin route accepts. Environment
 * variables set and cleared here supply the network state, position, address, permissions and
 * images that the app's commands see. The "Global" collection stops other tests from running
 * alongside and reading those process-wide variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.viewmodels.Sites;
using dorvefen.viewmodels.sites;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class SiteDetailTests
    {
        /// <summary>
        /// Signs in, creates a temporary site and opens its detail screen.
        /// </summary>
        public static async Task<(AppRun run, SiteDetailViewModel detail)> OpenNewSite(string login = "tech.fr@example.com")
        {
            var run = await SignInTests.SignInFirstTime(login);
            var sites = await run.WaitFor<SitesListViewModel>();
            await sites.CreateTemporarySite.ExecuteAsync();
            return (run, await run.WaitFor<SiteDetailViewModel>());
        }

        /// <summary>
        /// Fills a site's mandatory fields and opens its device tree, as the user does from the detail screen.
        /// </summary>
        public static async Task<SiteArborescenceViewModel> OpenTree(AppRun run, SiteDetailViewModel detail, string name = "Test plant")
        {
            detail.CustomerName = name;
            // Blank or whitespace values are replaced and existing ones kept: a StreetAdress of "2
            // quai Test" that came from GPS stays, while a null ZipCode becomes "75001".
            string Or(string value, string otherwise) => string.IsNullOrWhiteSpace(value) ? otherwise : value;
            detail.StreetAdress = Or(detail.StreetAdress, "1 test street");
            detail.ZipCode = Or(detail.ZipCode, "75001");
            detail.CityAdress = Or(detail.CityAdress, "Paris");
            detail.CountryFree = Or(detail.CountryFree, "FR");
            // ??= keeps an audit type the caller already chose, such as AuditTypes.Last() in the
            // first test.
            detail.SelectedAuditType ??= detail.AuditTypes.First();
            await detail.ShowTreeviewCommand.ExecuteAsync();
            return await run.WaitFor<SiteArborescenceViewModel>();
        }

        [Fact]
        public async Task ANewSiteIsFilledInSavedAndItsTreeOpened()
        {
            var (run, detail) = await OpenNewSite();
            var image = Path.Combine(run.DataFolder, "camera.png");
            // A real red PNG is written to disk so both the camera and the gallery variables point
            // to an existing file.
            File.WriteAllBytes(image, dorvefen.server.Files.Png("#FF0000"));
            Environment.SetEnvironmentVariable("DORVEFEN_LOCATION", "45.76;4.83");
            Environment.SetEnvironmentVariable("DORVEFEN_PLACEMARK", "2 quai Test;69002;Lyon;Rhone;France");
            Environment.SetEnvironmentVariable("DORVEFEN_CAMERA_IMAGE", image);
            Environment.SetEnvironmentVariable("DORVEFEN_GALLERY_IMAGE", image);
            try
            {
                // The placemark "2 quai Test;69002;Lyon;Rhone;France" fills the address fields,
                // and the location "45.76;4.83" is later stored as the site's GPS.
                await ((IMvxAsyncCommand)detail.SetAddressFromLocationCommand).ExecuteAsync();
                // A photo taken, then deleted after confirmation, then one from the gallery.
                await ((IMvxAsyncCommand)detail.TakePhotoCommand).ExecuteAsync();
                var taken = detail.SiteImagePath;
                Assert.True(detail.SiteHasImage && File.Exists(taken));
                await detail.DeletePhotoCommand.ExecuteAsync();
                // Deleting after the confirmation removes both the flag and the file on disk.
                Assert.False(detail.SiteHasImage || File.Exists(taken));
                await ((IMvxAsyncCommand)detail.TakePhotoFromGalleryCommand).ExecuteAsync();
            }
            finally
            {
                // A null value removes each variable, so later tests see default devices even when
                // a command above threw.
                Environment.SetEnvironmentVariable("DORVEFEN_LOCATION", null);
                Environment.SetEnvironmentVariable("DORVEFEN_PLACEMARK", null);
                Environment.SetEnvironmentVariable("DORVEFEN_CAMERA_IMAGE", null);
                Environment.SetEnvironmentVariable("DORVEFEN_GALLERY_IMAGE", null);
            }
            Assert.Equal("Lyon", detail.CityAdress);
            Assert.True(detail.SiteHasImage);
            detail.ContactName = "Ann";
            detail.SelectedAuditType = detail.AuditTypes.Last();

            var tree = await OpenTree(run, detail);

            var diagnostic = Mvx.IoCProvider.Resolve<IDiagnosticsService>().GetById(Mvx.IoCProvider.Resolve<IDevicesService>().GetById(tree.Devices.First().Id).DiagnosticId);
            var site = Mvx.IoCProvider.Resolve<ISitesService>().GetById(diagnostic.SiteId);
            // CountryFree is "France" rather than "FR" because OpenTree keeps the value from the
            // placemark, and GPS is stored space-separated.
            Assert.Equal(("Test plant", "2 quai Test", "69002", "Lyon", "France", "45.76 4.83"), (site.Name, site.Street, site.ZipCode, site.City, site.CountryFree, site.GPS));
            Assert.Equal(("Ann", detail.AuditTypes.Last().AuditTypeCode), (diagnostic.ContactName, diagnostic.AuditType));
            Assert.False(string.IsNullOrEmpty(diagnostic.LocalImageName));
            // The photo was queued and goes up to the server: it then has the server's photo id.
            for (var i = 0; i < 100 && Mvx.IoCProvider.Resolve<IPhotoSyncService>().AnyQueueItemForSite(site.Id, SyncAction.Upload); i++)
            {
                await Task.Delay(50);
            }
            Assert.NotNull(Mvx.IoCProvider.Resolve<IDiagnosticsService>().GetById(diagnostic.Id).SitePhotoId);
            Assert.NotEmpty(tree.Devices);
        }
    
        [Fact]
        public async Task TheTreeIsRefusedWhileAMandatoryFieldIsMissingAndAnEmptyNewSiteIsDroppedOnClose()
        {
            var (run, detail) = await OpenNewSite();
            detail.CustomerName = "No address yet";
            // The address fields are still empty, so the command shows the mandatory-field message
            // and stays on the detail screen instead of opening the tree.
            await detail.ShowTreeviewCommand.ExecuteAsync();
            Assert.Same(detail, run.Navigation.CurrentViewModel);
            Shown(run, detail.GetLabel("mobile.view.sitedetail.redstar.mandatory"));

            // Left with data, the new site goes only once the user confirms; left empty, at once.
            run.Dialogs.ConfirmAnswers.Enqueue(false);
            // The queued false answers the confirmation, so a site that holds data is kept and the
            // screen stays.
            await detail.CloseCommand.ExecuteAsync();
            Assert.Same(detail, run.Navigation.CurrentViewModel);
            // With the name cleared, no confirmation is asked and none is queued; closing returns
            // to the list, and reloading it shows no site.
            detail.CustomerName = null;
            await detail.CloseCommand.ExecuteAsync();
            var sites = await run.WaitFor<SitesListViewModel>();
            await sites.LoadSites();
            Assert.Empty(sites.Sites);
        }

        [Fact]
        public async Task AnAddressFromGpsFailsWithoutNetworkOrPosition()
        {
            var (run, detail) = await OpenNewSite();
            var command = (IMvxAsyncCommand)detail.SetAddressFromLocationCommand;
            // Each pair sets one failure at a time: no network, unsupported, disabled, denied
            // permission, and no location value. The five message keys checked below are listed in
            // the same order.
            var failures = new[] { ("DORVEFEN_NETWORK", "None"), ("DORVEFEN_LOCATION", "unsupported"), ("DORVEFEN_LOCATION", "disabled"), ("DORVEFEN_PERMISSIONS_DENIED", "LocationWhenInUse"), ("DORVEFEN_LOCATION", null) };
            foreach (var (setting, value) in failures)
            {
                Environment.SetEnvironmentVariable(setting, value);
                try
                {
                    await command.ExecuteAsync();
                }
                finally
                {
                    // Clearing each variable in finally makes sure only one failure is active per
                    // call.
                    Environment.SetEnvironmentVariable(setting, null);
                }
            }

            foreach (var key in new[] { "nonetwork", "gpsnotsupported", "gpsnotenabled", "gpspermissiondenied", "gpsadressnotfound" })
            {
                Shown(run, detail.GetLabel("mobile.view.SiteDetailView." + key));
            }
            // No attempt filled the city.
            Assert.Null(detail.CityAdress);
        }

        [Fact]
        public async Task TheAuditScopeOfABigDownloadedSiteIsCancelledThenChosen()
        {
            // The back office offers a site with more devices than the scope limit (50).
            var devices = new JsonArray(Device("BIG-", 1, null, "SITE"));
            // Ids 2 to 51 add 50 switchboards under the SITE device with id 1, for 51 devices in
            // all.
            for (var id = 2; id <= 51; id++)
            {
                devices.Add(Device("BIG-", id, 1, "SWITCHBOARD"));
            }
            // The server address comes from the same variable the app reads.
            using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("DORVEFEN_SERVER_URL")) };
            // The returned sync id lets the finally block delete the site, so it does not show up
            // in later tests' sync.
            var syncId = await PostSite(http, "Big plant", "3 rue Haute", devices);
            try
            {
                var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
                var sites = await run.WaitFor<SitesListViewModel>();
                await sites.SyncSitesCommand.ExecuteAsync();
                var siteItem = sites.Sites.Single(s => s.Name == "Big plant");
                await sites.ShowSiteDetailCommand.ExecuteAsync(siteItem);
                var detail = await run.WaitFor<SiteDetailViewModel>();

                // The user asks for a specific scope, then cancels it: no scope is stored, no tree opens.
                run.Dialogs.ConfirmAnswers.Enqueue(true);
                // The command is not awaited yet, because it waits for the chooser screen to
                // close; it is awaited once the chooser is cancelled or validated.
                var showing = detail.ShowTreeviewCommand.ExecuteAsync();
                var chooser = await run.WaitFor<SiteRootChooserViewModel>();
                await chooser.CancelCommand.ExecuteAsync();
                await showing;
                Assert.Same(detail, run.Navigation.CurrentViewModel);
                var roots = Mvx.IoCProvider.Resolve<IDiagnosticRootItemsService>();
                var diagnosticId = Mvx.IoCProvider.Resolve<IDiagnosticsService>().GetBySite(siteItem.Id).Id;
                // After cancelling, no root items are stored for the site's diagnostic.
                Assert.False(await roots.HasDiagnosticRootitems(diagnosticId));

                // Chosen again, one switchboard is the scope: it alone is stored and shown.
                run.Dialogs.ConfirmAnswers.Enqueue(true);
                showing = detail.ShowTreeviewCommand.ExecuteAsync();
                chooser = await run.WaitFor<SiteRootChooserViewModel>();
                // Selecting the first enabled device and validating stores it as the only root
                // item, and the tree then shows just that device.
                var board = chooser.Devices.First(d => d.IsEnabled);
                board.SelectedCommand.Execute(null);
                await chooser.ValidateCommand.ExecuteAsync();
                await showing;
                var tree = await run.WaitFor<SiteArborescenceViewModel>();
                var root = Mvx.IoCProvider.Resolve<IDevicesService>().GetById((await roots.GetByDiagnosticId(diagnosticId)).Single().DeviceId);
                Assert.Equal(board.Name, root.Name);
                Assert.Equal(new[] { board.Name }, tree.Devices.Select(d => d.Name));

                // From the tree's menu a second board joins the scope.
                Assert.True(tree.IsRootItemSelectionAvailable && !tree.IsTemporary);
                showing = tree.OpenRootChoserCommand.ExecuteAsync();
                chooser = await run.WaitFor<SiteRootChooserViewModel>();
                Assert.True(chooser.Devices.Single(d => d.Name == board.Name).IsSelected);
                // The chooser shows the current scope already selected; selecting one more
                // enabled, unselected device and validating gives a tree of two devices.
                chooser.Devices.First(d => d.IsEnabled && !d.IsSelected).SelectedCommand.Execute(null);
                await chooser.ValidateCommand.ExecuteAsync();
                await showing;
                Assert.Equal(2, tree.Devices.Count);
            }
            finally
            {
                // Runs even when an assertion failed, so the posted site is removed from the
                // server.
                await http.DeleteAsync("admin/synchrosites/" + syncId);
            }
        }

        /// <summary>
        /// Waits until a <typeparamref name="T"/> is shown and its Initialize has run, as a view waits before binding.
        /// </summary>
        public static void Shown(AppRun run, string text)
        {
            // Does not wait: it asserts at once that some dialog message contains the text,
            // ignoring case, and on failure lists every message joined by " | ".
            Assert.True(run.Dialogs.Messages.Any(m => m.Contains(text, StringComparison.OrdinalIgnoreCase)), text + " not in: " + string.Join(" | ", run.Dialogs.Messages));
        }

        /// <summary>
        /// A device of a site the back office offers, named after its type and id.
        /// </summary>
        internal static JsonObject Device(string syncPrefix, int id, int? parentId, string type, JsonArray values = null)
        {
            // Example: Device("BIG-", 2, 1, "SWITCHBOARD") gives Name "SWITCHBOARD 2",
            // SyncDeviceId "BIG-2" and SyncParentDeviceId "BIG-1". A null parent leaves
            // SyncParentDeviceId null, which marks a root device. Ordre takes the id, and the
            // collections are empty unless values are passed.
            return new JsonObject
            {
                ["Id"] = id, ["DeviceParentId"] = parentId, ["DeviceTypeCode"] = type, ["Name"] = type + " " + id, ["Ordre"] = id, ["Quantite"] = 1,
                ["SyncDeviceId"] = syncPrefix + id, ["SyncParentDeviceId"] = parentId == null ? null : syncPrefix + parentId,
                ["DevicePropertyValues"] = values ?? new JsonArray(), ["Constats"] = new JsonArray(), ["Risques"] = new JsonArray(),
                ["Recommandations"] = new JsonArray(), ["Maintenances"] = new JsonArray()
            };
        }

        /// <summary>
        /// The back office offers the technician's customer a site of these devices; its sync id, to delete it after.
        /// </summary>
        internal static async Task<string> PostSite(HttpClient http, string name, string street, JsonArray devices)
        {
            // The site is attached to customer 101 with a fixed Grenoble address, no root items
            // and one diagnostic holding the given devices.
            var body = new JsonObject
            {
                ["CustomerId"] = 101,
                ["Site"] = new JsonObject
                {
                    ["Name"] = name, ["Street"] = street, ["ZipCode"] = "38000", ["City"] = "Grenoble", ["CountryFree"] = "FR", ["CountryId"] = 33,
                    ["SiteRootItems"] = new JsonArray(),
                    ["Diagnostic"] = new JsonObject { ["AuditType"] = 1, ["DiagnosticState"] = 1, ["Devices"] = devices }
                }
            };
            // The response body is read as the sync id string, which is the value deleted at the
            // end of a test.
            return await (await http.PostAsync("admin/synchrosites", new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
        }
    }
}
