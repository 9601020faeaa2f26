using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.viewmodels.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Findings;
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using dorvefen.viewmodels.sites;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class FindingsTests
    {
        /// <summary>
        /// Signs in, syncs the site list (site 3, Lyon) and gives the named device with its tab parameter.
        /// </summary>
        internal static async Task<(AppRun Run, Device Device, DeviceDetailParameter Parameter)> OpenDevice(string name)
        {
            var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
            await (await run.WaitFor<SitesListViewModel>()).SyncSitesCommand.ExecuteAsync();
            var userId = Mvx.IoCProvider.Resolve<ISettingsService>().GetCurrentLoguedUser().Id;
            var site = Mvx.IoCProvider.Resolve<ISitesService>().GetSitesList(userId).Single(s => s.SyncSiteId == 3);
            var diagnostic = Mvx.IoCProvider.Resolve<IDiagnosticsService>().GetBySite(site.Id);
            var device = Mvx.IoCProvider.Resolve<IDevicesService>().GetByDiagnostic(diagnostic.Id).Single(d => d.Name == name);
            return (run, device, new DeviceDetailParameter(site.Id, device.Id, diagnostic.AuditType) { FindingType = ExpConstatRecType.FindingTypeConstat });
        }

        /// <summary>
        /// Shows a tab as DeviceDetailViewModel.LoadViewModelsCommand does: built through the IoC, given its parameter.
        /// </summary>
        internal static async Task<T> OpenTab<T>(AppRun run, DeviceDetailParameter parameter) where T : class, IDeviceViewModel
        {
            var tab = Mvx.IoCProvider.IoCConstruct<T>();
            tab.SetParameter(parameter);
            await run.Navigation.Navigate(tab, new MvxBundle(new Dictionary<string, string> { { DeviceDetailViewModel.TabTitlePresentationKey, tab.TabTitle } }));
            return tab;
        }

        internal static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        private static async Task<FindingsViewModel> OpenFindings(AppRun run, DeviceDetailParameter parameter, int count)
        {
            var tab = await OpenTab<FindingsViewModel>(run, parameter);
            await Until(() => tab.Findings.Count == count);
            return tab;
        }

        [Fact]
        public async Task FindingsAreTickedACustomFindingIsAddedAndACommentStored()
        {
            var (run, device, parameter) = await OpenDevice("Outgoing line 1");
            var tab = await OpenFindings(run, parameter, 2);
            Assert.Equal(new[] { "Accumulation de poussière", "Échauffement" }, tab.Findings.Select(f => f.Title));

            tab.Findings[0].Checked = true;
            run.Dialogs.PromptAnswers.Enqueue("Thick layer on top");
            await tab.Findings[0].AddFindingCommentCommand.ExecuteAsync();

            var adding = ((IMvxAsyncCommand)tab.AddFindingCommand).ExecuteAsync();
            var form = await run.WaitFor<CustomFindingViewModel>();
            form.BaseTitle = "Loose cable";
            form.Risk = "Arcing";
            form.Recommendation = "Tighten the terminals";
            await ((IMvxAsyncCommand)form.ValidateCommand).ExecuteAsync();
            await adding;
            tab.Findings[2].FindingOpened = true;
            tab.Findings[2].RiskItems[0].UpdatePersonalRiskCommand.Execute(null);
            await tab.Save(true);
            tab.Clean();

            var findings = Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetByDevice(device.Id);
            var risks = Mvx.IoCProvider.Resolve<IDeviceRisksService>().GetByDevice(device.Id);
            var recommendations = Mvx.IoCProvider.Resolve<IDeviceRecommendationsService>().GetByDevice(device.Id);
            Assert.Contains(findings, f => f.ConstatCode == "F_DUST" && f.Checked && f.Comment == "Thick layer on top");
            var custom = Assert.Single(findings, f => f.CustomValue == "Loose cable");
            Assert.Contains(risks, r => r.RisqueCode == "R_FIRE" && r.Checked);
            Assert.Contains(risks, r => r.CustomKey == custom.CustomKey && r.CustomValue == "Arcing" && r.PersonalRisk);
            Assert.Contains(recommendations, r => r.RecommandationCode == "REC_CLEANING" && r.Checked);
            Assert.Contains(recommendations, r => r.CustomKey == custom.CustomKey && r.CustomValue == "Tighten the terminals");

            // Reopened, the tab shows what was stored.
            var again = await OpenFindings(run, parameter, 3);
            Assert.True(again.Findings[0].Checked);
            Assert.True(again.Findings[0].HasComment);
            Assert.Equal("Loose cable", again.Findings[2].Title);
            Assert.True(again.Findings[2].IsCustom);
        }

        [Fact]
        public async Task AnEmptyFieldKeepsValidateDisabledAndCancelKeepsNothing()
        {
            var (run, device, parameter) = await OpenDevice("Outgoing line 1");
            var tab = await OpenFindings(run, parameter, 2);

            var adding = ((IMvxAsyncCommand)tab.AddFindingCommand).ExecuteAsync();
            var form = await run.WaitFor<CustomFindingViewModel>();
            form.BaseTitle = "Loose cable";
            form.Risk = "Arcing";
            Assert.False(form.ValidateCommand.CanExecute(null));
            form.Recommendation = " ";
            Assert.False(form.ValidateCommand.CanExecute(null));
            form.Recommendation = "Tighten";
            Assert.True(form.ValidateCommand.CanExecute(null));

            // Cancel asks first: declined, the form stays; confirmed, it closes and nothing is kept.
            run.Dialogs.ConfirmAnswers.Enqueue(false);
            await ((IMvxAsyncCommand)form.CancelCommand).ExecuteAsync();
            Assert.Same(form, run.Navigation.CurrentViewModel);
            run.Dialogs.ConfirmAnswers.Enqueue(true);
            await ((IMvxAsyncCommand)form.CancelCommand).ExecuteAsync();
            await adding;

            Assert.Equal(2, tab.Findings.Count);
            Assert.Empty(Mvx.IoCProvider.Resolve<IDeviceFindingService>().GetByDevice(device.Id));
            Assert.Empty(Mvx.IoCProvider.Resolve<IDeviceRisksService>().GetByDevice(device.Id));
        }
    }
}
