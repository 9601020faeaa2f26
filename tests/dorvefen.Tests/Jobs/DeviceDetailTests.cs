/*
 * Tests the device detail screen and its nameplate tab through full app runs. OpenDevice taps a
 * tree row and loads the tabs, and Property finds one property by code across the primary and
 * secondary lists. QrImage renders a QR code to a temporary PNG, which Scan hands to the capture
 * command through DORVEFEN_QRCODE_IMAGE. Stored reads the saved values back from the database. The
 * tests cover values kept on close and the resulting TXR status, and catalogue references
 * replacing dependent values. They also cover decimals under another culture, refused input and
 * failed scans, and moving between devices in error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.viewmodels.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate;
using dorvefen.crossplatform.viewmodels.Selection.SearchCatalog;
using dorvefen.viewmodels.Devices.Nameplate;
using dorvefen.viewmodels.sites;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using ZXing;
using ZXing.QrCode;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class DeviceDetailTests
    {
        /// <summary>
        /// Opens the named device of the tree with its tabs, as the user taps its row.
        /// </summary>
        public static async Task<(DeviceDetailViewModel Detail, DeviceNameplateViewModel Nameplate)> OpenDevice(AppRun run, SiteArborescenceViewModel tree, string name)
        {
            // Tapping only starts navigation; the tabs exist once LoadViewModelsCommand has run,
            // and Single requires exactly one nameplate tab.
            await tree.ShowDeviceDetailCommand.ExecuteAsync(SiteTreeTests.Row(tree, name));
            var detail = await run.WaitFor<DeviceDetailViewModel>();
            await detail.LoadViewModelsCommand.ExecuteAsync();
            return (detail, detail.ViewModels.OfType<DeviceNameplateViewModel>().Single());
        }

        private static DevicePropertyValueViewModel Property(DeviceNameplateViewModel nameplate, string code)
        {
            // Single requires each code to appear exactly once across both lists, or it throws.
            return nameplate.PrimaryDeviceProperties.Concat(nameplate.SecondaryDeviceProperties).Single(p => p.GetPropertyCode() == code);
        }

        private static string QrImage(string text)
        {
            // The code is encoded as a 200 by 200 boolean matrix, and each set module is painted
            // black on a white image.
            var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 200, 200);
            // A new GUID per image keeps files from different scans apart in the temp folder.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var image = new Image<Rgba32>(matrix.Width, matrix.Height))
            {
                for (var y = 0; y < matrix.Height; y++)
                {
                    for (var x = 0; x < matrix.Width; x++)
                    {
                        image[x, y] = matrix[x, y] ? new Rgba32(0, 0, 0) : new Rgba32(255, 255, 255);
                    }
                }
                image.SaveAsPng(path);
            }
            return path;
        }

        private static async Task Scan(DeviceNameplateViewModel nameplate, string image)
        {
            // The variable is only set for this capture and cleared in finally; passing null
            // removes it, so the capture runs without an image.
            Environment.SetEnvironmentVariable("DORVEFEN_QRCODE_IMAGE", image);
            try
            {
                await nameplate.CaptureQRCodeCommand.ExecuteAsync();
            }
            finally
            {
                Environment.SetEnvironmentVariable("DORVEFEN_QRCODE_IMAGE", null);
            }
        }

        private static Dictionary<string, string> Stored(int deviceId)
        {
            // ToDictionary throws if a property code is stored twice for the device.
            return Mvx.IoCProvider.Resolve<IDevicePropertyValuesService>().Get(deviceId).ToDictionary(p => p.PropertyDefCode, p => p.Value);
        }

        [Fact]
        public async Task ATechnicianFillsANameplateAndAQrCodeAndTheDeviceKeepsThem()
        {
            var (run, tree) = await SiteTreeTests.OpenSyncedSiteTree();
            var (detail, nameplate) = await OpenDevice(run, tree, "Outgoing line 1");
            // The signed-in user's culture gives French tab titles.
            Assert.Equal(new[] { "Plaque signalétique", "Constats", "Maintenance" }, detail.ViewModels.Select(vm => vm.TabTitle));
            Assert.Equal("MN9-16", Property(nameplate, "REFERENCE").Value);

            Property(nameplate, "YEAR_OF_MANUFACTURE").Value = "2015";
            // The scanned code replaces REFERENCE with MN9-32 and SERIAL_NUMBER with SN-777, and
            // the new reference brings a rated current of 32.
            await Scan(nameplate, QrImage("https://qr.example/ref=MN9-32/sn=SN-777"));
            var care = Property(nameplate, "CARE_LEVEL");
            care.SelectedValueItem = care.PossibleValues.First(v => v.Code == "CRITICAL");
            Assert.Equal("32", Property(nameplate, "RATED_CURRENT").Value);
            var deviceId = detail.Id;
            // Closing saves the values and removes the screen from the shown view models.
            await detail.CloseCommand.ExecuteAsync();

            Assert.DoesNotContain(detail, run.Navigation.ShownViewModels);
            var stored = Stored(deviceId);
            Assert.Equal(("MN9-32", "SN-777", "2015", "32", "CRITICAL"), (stored["REFERENCE"], stored["SERIAL_NUMBER"], stored["YEAR_OF_MANUFACTURE"], stored["RATED_CURRENT"], stored["CARE_LEVEL"]));
            // These values give the device a MediumFilled TXR status.
            Assert.Equal((int)DeviceTXRStatus.MediumFilled, Mvx.IoCProvider.Resolve<IDevicesService>().GetById(deviceId).TXRStatus);
        }

        [Fact]
        public async Task AReferenceChosenFromTheCatalogueClearsWhatThePreviousReferenceFilledIn()
        {
            var (run, tree) = await SiteTreeTests.OpenNewSiteTree();
            await SiteTreeTests.AddDevices(run, tree, tree.Devices.Single(), ("SWITCHBOARD", 1));
            await SiteTreeTests.AddDevices(run, tree, SiteTreeTests.Items(tree, "SWITCHBOARD").Single(), ("CIRCUIT_BREAKER", 1));
            var (_, nameplate) = await OpenDevice(run, tree, SiteTreeTests.Items(tree, "CIRCUIT_BREAKER").Single().Name);
            foreach (var code in new[] { "BRAND", "RANGE", "TYPE" })
            {
                // Each free input asks for confirmation, so one true answer is queued per command.
                run.Dialogs.ConfirmAnswers.Enqueue(true);
                await ((ProductIdentifierPropertyValueViewModel)Property(nameplate, code)).FreeInputCommand.ExecuteAsync();
            }

            // With the brand, range and type typed freely, the reference alone is chosen from the catalogue.
            async Task ChooseReference(string reference)
            {
                ((ProductIdentifierPropertyValueViewModel)Property(nameplate, "REFERENCE")).OpenCatalogCommand.Execute(null);
                var search = await run.WaitFor<SearchCatalogViewModel>();
                search.FilterValue = reference;
                // Until polls until the search results catch up with the filter, then the first
                // result is selected.
                await FindingsTests.Until(() => search.Values.FirstOrDefault()?.DisplayedLabel == reference);
                search.SelectedValue = search.Values.First();
            }
            await ChooseReference("MN9-16");
            // Choosing MN9-16 fills its values asynchronously, so the test waits for CARE_LEVEL
            // before checking the others.
            await FindingsTests.Until(() => Property(nameplate, "CARE_LEVEL").Value == "STANDARD");
            Assert.Equal(("16", "6"), (Property(nameplate, "RATED_CURRENT").Value, Property(nameplate, "BREAKING_CAPACITY").Value));

            // XB-160 has a rated current only: what MN9-16 filled in and XB-160 does not have goes.
            await ChooseReference("XB-160");
            await FindingsTests.Until(() => Property(nameplate, "RATED_CURRENT").Value == "160");
            // Values that only MN9-16 supplied, the breaking capacity and care level, are cleared
            // rather than kept.
            Assert.Equal((null, null), (Property(nameplate, "BREAKING_CAPACITY").Value, Property(nameplate, "CARE_LEVEL").Value));
        }

        [Fact]
        public async Task AStoredDecimalReadsTheSameWhereTheCommaIsTheDecimalSeparator()
        {
            // The back office offers a site whose breaker's rated current is stored as 16.0.
            var rating = new JsonArray(new JsonObject { ["PropertyDefCode"] = "RATED_CURRENT", ["Value"] = "16.0" });
            var devices = new JsonArray(SiteDetailTests.Device("DEC-", 1, null, "SITE"), SiteDetailTests.Device("DEC-", 2, 1, "SWITCHBOARD"), SiteDetailTests.Device("DEC-", 3, 2, "CIRCUIT_BREAKER", rating));
            using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("DORVEFEN_SERVER_URL")) };
            // The returned sync id lets finally delete the site from the server, so it does not
            // appear in other tests' site lists.
            var syncId = await SiteDetailTests.PostSite(http, "Decimal plant", "4 rue Basse", devices);
            // The culture is saved and restored in finally, so later tests keep the original
            // separators.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
                var sites = await run.WaitFor<SitesListViewModel>();
                await sites.SyncSitesCommand.ExecuteAsync();
                await sites.ShowSiteDetailCommand.ExecuteAsync(sites.Sites.Single(s => s.Name == "Decimal plant"));
                await (await run.WaitFor<SiteDetailViewModel>()).ShowTreeviewCommand.ExecuteAsync();
                var tree = await run.WaitFor<SiteArborescenceViewModel>();

                // Where the dot groups thousands, the stored 16.0 still shows as 16 amperes.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var (_, nameplate) = await OpenDevice(run, tree, "CIRCUIT_BREAKER 3");
                Assert.Equal("16", Property(nameplate, "RATED_CURRENT").Value);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                await http.DeleteAsync("admin/synchrosites/" + syncId);
            }
        }

        [Fact]
        public async Task AnInvalidNumberIsRefusedABlankYearPutsTheDeviceInErrorAndAFailedScanChangesNothing()
        {
            var (run, tree) = await SiteTreeTests.OpenSyncedSiteTree();
            var (detail, nameplate) = await OpenDevice(run, tree, "Incomer");
            var year = (YearPropertyValueViewModel)Property(nameplate, "YEAR_OF_MANUFACTURE");
            // MinYear is sixty years before the current year and MaxYear the current year.
            Assert.Equal((DateTime.Now.Year - 60, DateTime.Now.Year), (year.MinYear, year.MaxYear));
            Property(nameplate, "RATED_CURRENT").Value = "abc";
            year.Value = " ";
            // "abc" is refused and the previous 100 stays, while a blank year becomes null.
            Assert.Equal(("100", null), (Property(nameplate, "RATED_CURRENT").Value, year.Value));

            // Counting the messages shown so far lets the assertion below look only at toasts from
            // these scans.
            var shown = run.Dialogs.Messages.Count();
            await Scan(nameplate, null);
            var blank = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var image = new Image<Rgba32>(50, 50))
            {
                image.SaveAsPng(blank);
            }
            await Scan(nameplate, blank);
            await Scan(nameplate, QrImage("https://qr.example/ref=NONE/sn=SN-1"));
            // The three failed scans give exactly these two toasts in this order, the second for
            // the code whose reference matches no device value.
            Assert.Equal(new[] { "Toast: " + nameplate.GetLabel("mobile.view.DeviceNameplateViewModel.ErrorWhileQrCodeReading"), "Toast: " + nameplate.GetLabel("mobile.view.DeviceNameplateViewModel.QRCodeNotMatchingToCurrentDevice") }, run.Dialogs.Messages.Skip(shown).Where(m => m.StartsWith("Toast: ")));
            // None of the scans changed the reference or serial number.
            Assert.Equal(("CX100", "SN-0042"), (Property(nameplate, "REFERENCE").Value, Property(nameplate, "SERIAL_NUMBER").Value));

            var deviceId = detail.Id;
            await detail.CloseCommand.ExecuteAsync();
            // The refused value left 100 stored, and the blank year is saved empty, which puts the
            // device in Error.
            Assert.Equal("100", Stored(deviceId)["RATED_CURRENT"]);
            Assert.True(string.IsNullOrEmpty(Stored(deviceId).GetValueOrDefault("YEAR_OF_MANUFACTURE")));
            Assert.Equal((int)DeviceTXRStatus.Error, Mvx.IoCProvider.Resolve<IDevicesService>().GetById(deviceId).TXRStatus);
        }

        [Fact]
        public async Task TheTechnicianMovesToTheNextDeviceInErrorUntilThereIsNone()
        {
            var (run, tree) = await SiteTreeTests.OpenSyncedSiteTree();
            // A blank year puts both breakers in error; the technician then mends the first and moves on.
            foreach (var name in new[] { "Incomer", "Outgoing line 1" })
            {
                var (broken, plate) = await OpenDevice(run, tree, name);
                Property(plate, "YEAR_OF_MANUFACTURE").Value = " ";
                await broken.CloseCommand.ExecuteAsync();
            }
            var (detail, nameplate) = await OpenDevice(run, tree, "Incomer");
            Property(nameplate, "YEAR_OF_MANUFACTURE").Value = "2001";
            Assert.True(detail.CanLoadNextErrorDevice);
            await detail.LoadNextErrorDeviceCommand.ExecuteAsync();

            // The next device opens in a new detail screen, and the previous one is no longer
            // shown.
            var next = await run.WaitFor<DeviceDetailViewModel>();
            Assert.NotSame(detail, next);
            Assert.DoesNotContain(detail, run.Navigation.ShownViewModels);
            Assert.Equal("Outgoing line 1", next.Name);
            // With Incomer mended, no other device is left in error, so moving on is no longer
            // offered.
            Assert.False(next.CanLoadNextErrorDevice);
        }
    }
}
