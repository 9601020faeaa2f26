using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.viewmodels.AssetInformationReader;
using dorvefen.viewmodels.sites;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class AssetDetectionTests
    {
        /// <summary>
        /// Signs in, downloads the sites and opens the bulk insert under Lyon's "Main LV board".
        /// </summary>
        private static async Task<(AppRun Run, int ParentId, Task<bool> BulkClosed, SiteDevicesBulkInsertViewModel Bulk)> OpenBulkInsert()
        {
            var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
            await (await run.WaitFor<SitesListViewModel>()).SyncSitesCommand.ExecuteAsync();
            var siteId = Mvx.IoCProvider.Resolve<ISitesService>().GetSitesList(Mvx.IoCProvider.Resolve<ISettingsService>().GetCurrentLoguedUser().Id).First(s => s.Name == "Lyon plant").Id;
            var diagnostic = Mvx.IoCProvider.Resolve<IDiagnosticsService>().GetBySite(siteId);
            var parentId = Mvx.IoCProvider.Resolve<IDevicesService>().GetByDiagnostic(diagnostic.Id).First(d => d.Name == "Main LV board").Id;
            var bulkClosed = run.Navigation.Navigate<SiteDevicesBulkInsertViewModel, int, bool>(parentId);
            return (run, parentId, bulkClosed, await run.WaitFor<SiteDevicesBulkInsertViewModel>());
        }

        private static IList<string> Children(int parentId)
        {
            var devices = Mvx.IoCProvider.Resolve<IDevicesService>();
            var values = Mvx.IoCProvider.Resolve<IDevicePropertyValuesService>();
            return devices.GetChildren(parentId).Select(d => d.DeviceTypeCode + " " + string.Join(" ", values.Get(d.Id).Where(p => p.PropertyDefCode == "REFERENCE" || p.PropertyDefCode == "SERIAL_NUMBER").OrderBy(p => p.PropertyDefCode).Select(p => p.Value))).ToList();
        }

        [Fact]
        public async Task TheLinesOfANameplateGiveDevicesWithTheirReferenceAndSerialNumber()
        {
            var (run, parentId, bulkClosed, bulk) = await OpenBulkInsert();
            var opened = bulk.OpenAssetInformationReaderCommand.ExecuteAsync();
            var detection = await run.WaitFor<AssetDetectionViewModel>();
            await detection.OnTextDetected(new List<string> { "VOLTA", "MINI 9 C", "MN9-32", "S/N: AB123456" });

            var assessment = await run.WaitFor<AssetDetectionAssessmentViewModel>();
            var item = Assert.Single(assessment.DetectedItems);
            item.AddCommand.Execute(null);
            item.AddCommand.Execute(null);
            item.MinusCommand.Execute(null);
            Assert.Equal(2, item.Quantity);
            await assessment.ValidateCommand.ExecuteAsync();
            await opened;

            Assert.True(await bulkClosed);
            Assert.Equal(2, Children(parentId).Count(c => c == "CIRCUIT_BREAKER MN9-32 AB123456"));
        }

        [Fact]
        public async Task TextThatMatchesNothingAddsNothingAndSeveralDeviceTypesAreAsked()
        {
            var (run, parentId, bulkClosed, bulk) = await OpenBulkInsert();
            var before = Children(parentId);
            var opened = bulk.OpenAssetInformationReaderCommand.ExecuteAsync();
            var detection = await run.WaitFor<AssetDetectionViewModel>();
            await detection.OnTextDetected(new List<string> { "Made in Europe", "230 V" });
            Assert.Same(detection, run.Navigation.CurrentViewModel);
            Assert.False(detection.Working);
            await detection.CloseCommand.ExecuteAsync();
            await opened;
            Assert.Same(bulk, run.Navigation.CurrentViewModel);

            // "CX" is a range of both a switchboard and a circuit breaker: the user picks the type.
            opened = bulk.OpenAssetInformationReaderCommand.ExecuteAsync();
            detection = await run.WaitFor<AssetDetectionViewModel>();
            run.Dialogs.ActionSheetAnswers.Enqueue("Disjoncteur");
            await detection.OnTextDetected(new List<string> { "VOLTA", "CX", "Serial No: 7788990" });
            Assert.Contains(run.Dialogs.Messages, m => m.Contains("[Tableau électrique | Disjoncteur] -> Disjoncteur"));
            var assessment = await run.WaitFor<AssetDetectionAssessmentViewModel>();
            var item = Assert.Single(assessment.DetectedItems).GetAssetDetectionItem();
            Assert.Equal(("CIRCUIT_BREAKER", "CX100", "7788990"), (item.DeviceType, item.Reference, item.SerialNumber));

            await assessment.CloseCommand.ExecuteAsync();
            await opened;
            Assert.Same(bulk, run.Navigation.CurrentViewModel);
            Assert.Equal(before, Children(parentId));
        }
    }
}
