/*
 * Tests the findings tab of a device: ticking a listed finding, adding a comment through a prompt,
 * and adding a custom finding through its form. After the device closes, the tests check what the
 * finding, risk and recommendation services hold. OpenTab and Until are shared with the
 * maintenance tests: OpenTab opens a device of the synced tree and picks its tab by type, and
 * Until polls a condition. Dialog answers are queued on the run before the command that asks for
 * them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.viewmodels.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Findings;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using MvvmCross.Commands;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class FindingsTests
    {
        /// <summary>
        /// Opens the named device from Lyon's tree and gives its tab <typeparamref name="T"/>, as LoadViewModelsCommand shows it.
        /// </summary>
        internal static async Task<(AppRun Run, SiteArborescenceViewModel Tree, DeviceDetailViewModel Detail, T Tab)> OpenTab<T>(string name)
        {
            var (run, tree) = await SiteTreeTests.OpenSyncedSiteTree();
            var (detail, _) = await DeviceDetailTests.OpenDevice(run, tree, name);
            // Single fails if the detail shows no tab of that type, or more than one.
            return (run, tree, detail, detail.ViewModels.OfType<T>().Single());
        }

        internal static async Task Until(Func<bool> condition)
        {
            // Checks at most 100 times, 50 ms apart (about 5 seconds), then asserts. A condition
            // never met fails as an assertion instead of hanging.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        private static async Task<FindingsViewModel> Loaded(FindingsViewModel tab, int count)
        {
            // Waits for the list to reach the expected count before the tests index into it.
            await Until(() => tab.Findings.Count == count);
            return tab;
        }

        [Fact]
        public async Task FindingsAreTickedACustomFindingIsAddedAndACommentStored()
        {
            var (run, tree, device, tab) = await OpenTab<FindingsViewModel>("Outgoing line 1");
            await Loaded(tab, 2);
            Assert.Equal(new[] { "Accumulation de poussière", "Échauffement" }, tab.Findings.Select(f => f.Title));

            tab.Findings[0].Checked = true;
            // The prompt answer is queued before the comment command asks for it.
            run.Dialogs.PromptAnswers.Enqueue("Thick layer on top");
            await tab.Findings[0].AddFindingCommentCommand.ExecuteAsync();

            // The add command runs until its form closes, so its task is kept and awaited after
            // validation.
            var adding = ((IMvxAsyncCommand)tab.AddFindingCommand).ExecuteAsync();
            var form = await run.WaitFor<CustomFindingViewModel>();
            form.BaseTitle = "Loose cable";
            form.Risk = "Arcing";
            form.Recommendation = "Tighten the terminals";
            await ((IMvxAsyncCommand)form.ValidateCommand).ExecuteAsync();
            await adding;
            // The custom finding follows the two listed ones, at index 2. Opening it and updating
            // its first risk marks that risk as personal.
            tab.Findings[2].FindingOpened = true;
            tab.Findings[2].RiskItems[0].UpdatePersonalRiskCommand.Execute(null);
            // Closing the device stores the tab's state, so the services are read only after it.
            await device.CloseCommand.ExecuteAsync();

            var findings = Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetByDevice(device.Id);
            var risks = Mvx.IoCProvider.Resolve<IDeviceRisksService>().GetByDevice(device.Id);
            var recommendations = Mvx.IoCProvider.Resolve<IDeviceRecommendationsService>().GetByDevice(device.Id);
            // Ticking the dust finding is expected to store its fire risk and cleaning
            // recommendation as checked too. The custom risk and recommendation are tied to the
            // custom finding by its CustomKey.
            Assert.Contains(findings, f => f.ConstatCode == "F_DUST" && f.Checked && f.Comment == "Thick layer on top");
            var custom = Assert.Single(findings, f => f.CustomValue == "Loose cable");
            Assert.Contains(risks, r => r.RisqueCode == "R_FIRE" && r.Checked);
            Assert.Contains(risks, r => r.CustomKey == custom.CustomKey && r.CustomValue == "Arcing" && r.PersonalRisk);
            Assert.Contains(recommendations, r => r.RecommandationCode == "REC_CLEANING" && r.Checked);
            Assert.Contains(recommendations, r => r.CustomKey == custom.CustomKey && r.CustomValue == "Tighten the terminals");

            // Reopened, the tab shows what was stored.
            var again = await Loaded((await DeviceDetailTests.OpenDevice(run, tree, "Outgoing line 1")).Detail.ViewModels.OfType<FindingsViewModel>().Single(), 3);
            Assert.True(again.Findings[0].Checked);
            Assert.True(again.Findings[0].HasComment);
            Assert.Equal("Loose cable", again.Findings[2].Title);
            Assert.True(again.Findings[2].IsCustom);
        }

        [Fact]
        public async Task AnEmptyFieldKeepsValidateDisabledAndCancelKeepsNothing()
        {
            var (run, _, device, tab) = await OpenTab<FindingsViewModel>("Outgoing line 1");
            await Loaded(tab, 2);

            var adding = ((IMvxAsyncCommand)tab.AddFindingCommand).ExecuteAsync();
            var form = await run.WaitFor<CustomFindingViewModel>();
            form.BaseTitle = "Loose cable";
            form.Risk = "Arcing";
            // Validate needs all three fields. An empty or whitespace recommendation keeps it
            // disabled.
            Assert.False(form.ValidateCommand.CanExecute(null));
            form.Recommendation = " ";
            Assert.False(form.ValidateCommand.CanExecute(null));
            form.Recommendation = "Tighten";
            Assert.True(form.ValidateCommand.CanExecute(null));

            // Cancel asks first: declined, the form stays; confirmed, it closes and nothing is kept.
            run.Dialogs.ConfirmAnswers.Enqueue(false);
            // Confirm answers are taken one per question, so each cancel gets its own queued
            // answer.
            await ((IMvxAsyncCommand)form.CancelCommand).ExecuteAsync();
            Assert.Same(form, run.Navigation.CurrentViewModel);
            run.Dialogs.ConfirmAnswers.Enqueue(true);
            await ((IMvxAsyncCommand)form.CancelCommand).ExecuteAsync();
            // The add command ends once the form has closed.
            await adding;

            Assert.Equal(2, tab.Findings.Count);
            // Merely showing the two listed findings stores nothing, so the device's stores are
            // expected empty.
            Assert.Empty(Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetByDevice(device.Id));
            Assert.Empty(Mvx.IoCProvider.Resolve<IDeviceRisksService>().GetByDevice(device.Id));
        }
    }
}
