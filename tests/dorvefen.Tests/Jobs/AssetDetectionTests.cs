/*
 * Covers reading a nameplate from a synced site tree. The bulk insert for a parent device opens
 * the asset detection screen, and text lines are fed straight in through OnTextDetected. A match
 * leads to an assessment screen whose items' quantities and validation decide what devices are
 * added under the parent. Children describes the parent's stored children as "type reference
 * serial" strings, so tests can count additions or compare before and after.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.viewmodels.AssetInformationReader;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class AssetDetectionTests
    {
        /// <summary>
        /// Opens Lyon's tree and, from it, the bulk insert under "Main LV board".
        /// </summary>
        private static async Task<(AppRun Run, SiteArborescenceViewModel Tree, int ParentId, Task Adding, SiteDevicesBulkInsertViewModel Bulk)> OpenBulkInsert()
        {
            var (run, tree) = await SiteTreeTests.OpenSyncedSiteTree();
            var parent = SiteTreeTests.Row(tree, "Main LV board");
            // The add command's task is kept, not awaited: it only ends once the bulk insert
            // closes, so the caller awaits it after validating.
            var adding = tree.ShowAddDeviceCommand.ExecuteAsync(parent);
            return (run, tree, parent.Id, adding, await run.WaitFor<SiteDevicesBulkInsertViewModel>());
        }

        private static IList<string> Children(int parentId)
        {
            var devices = Mvx.IoCProvider.Resolve<IDevicesService>();
            var values = Mvx.IoCProvider.Resolve<IDevicePropertyValuesService>();
            // Only REFERENCE and SERIAL_NUMBER values are kept, sorted by code so the reference
            // comes first, e.g. "CIRCUIT_BREAKER MN9-32 AB123456".
            return devices.GetChildren(parentId).Select(d => d.DeviceTypeCode + " " + string.Join(" ", values.Get(d.Id).Where(p => p.PropertyDefCode == "REFERENCE" || p.PropertyDefCode == "SERIAL_NUMBER").OrderBy(p => p.PropertyDefCode).Select(p => p.Value))).ToList();
        }

        [Fact]
        public async Task TheLinesOfANameplateGiveDevicesWithTheirReferenceAndSerialNumber()
        {
            var (run, tree, parentId, adding, bulk) = await OpenBulkInsert();
            // As with adding, the reader command ends only when detection and assessment close, so
            // it is awaited later.
            var opened = bulk.OpenAssetInformationReaderCommand.ExecuteAsync();
            var detection = await run.WaitFor<AssetDetectionViewModel>();
            await detection.OnTextDetected(new List<string> { "VOLTA", "MINI 9 C", "MN9-32", "S/N: AB123456" });

            var assessment = await run.WaitFor<AssetDetectionAssessmentViewModel>();
            var item = Assert.Single(assessment.DetectedItems);
            // Two adds and one minus from a starting quantity of 1 give 1 + 2 - 1 = 2.
            item.AddCommand.Execute(null);
            item.AddCommand.Execute(null);
            item.MinusCommand.Execute(null);
            Assert.Equal(2, item.Quantity);
            await assessment.ValidateCommand.ExecuteAsync();
            await opened;

            // The bulk insert closes with the devices added: the tree shows them.
            await adding;
            // Four breakers in the tree, of which two carry the detected reference and serial
            // number under the parent.
            Assert.Equal(4, SiteTreeTests.Items(tree, "CIRCUIT_BREAKER").Length);
            Assert.Equal(2, Children(parentId).Count(c => c == "CIRCUIT_BREAKER MN9-32 AB123456"));
        }

        [Fact]
        public async Task TextThatMatchesNothingAddsNothingAndSeveralDeviceTypesAreAsked()
        {
            var (run, _, parentId, _, bulk) = await OpenBulkInsert();
            var before = Children(parentId);
            var opened = bulk.OpenAssetInformationReaderCommand.ExecuteAsync();
            var detection = await run.WaitFor<AssetDetectionViewModel>();
            // Nothing in these lines matches, so the detection screen stays shown and stops
            // working.
            await detection.OnTextDetected(new List<string> { "Made in Europe", "230 V" });
            Assert.Same(detection, run.Navigation.CurrentViewModel);
            Assert.False(detection.Working);
            await detection.CloseCommand.ExecuteAsync();
            await opened;
            Assert.Same(bulk, run.Navigation.CurrentViewModel);

            // "CX" is a range of both a switchboard and a circuit breaker: the user picks the type.
            opened = bulk.OpenAssetInformationReaderCommand.ExecuteAsync();
            detection = await run.WaitFor<AssetDetectionViewModel>();
            // The answer is queued before detection runs, so the scripted dialog picks the breaker
            // when asked to choose a type.
            run.Dialogs.ActionSheetAnswers.Enqueue("Disjoncteur");
            await detection.OnTextDetected(new List<string> { "VOLTA", "CX", "Serial No: 7788990" });
            // The message log records the offered options and the chosen one.
            Assert.Contains(run.Dialogs.Messages, m => m.Contains("[Tableau électrique | Disjoncteur] -> Disjoncteur"));
            var assessment = await run.WaitFor<AssetDetectionAssessmentViewModel>();
            var item = Assert.Single(assessment.DetectedItems).GetAssetDetectionItem();
            Assert.Equal(("CIRCUIT_BREAKER", "CX100", "7788990"), (item.DeviceType, item.Reference, item.SerialNumber));

            await assessment.CloseCommand.ExecuteAsync();
            await opened;
            Assert.Same(bulk, run.Navigation.CurrentViewModel);
            // Closing the assessment without validating leaves the parent's children as they were.
            Assert.Equal(before, Children(parentId));
        }
    }
}
