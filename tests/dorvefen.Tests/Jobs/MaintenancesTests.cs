/*
 * Tests the maintenances tab of a device. It covers adding a maintenance through its form, the
 * mandatory preventive maintenance shown before it is stored, findings attached to a maintenance,
 * removal with confirmation, and the types left to add when the site's audit type changes.
 * StartAdding starts the add command and hands back the form. The test fills the form and closes
 * it, then polls the tab's list with FindingsTests.Until. The first test also runs the
 * next-maintenance-date computation over the whole diagnostic and checks the codes and years it
 * gives two breakers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Findings;
using dorvefen.crossplatform.viewmodels.Devices.Maintenance;
using dorvefen.viewmodels.Devices;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using MvvmCross.Commands;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class MaintenancesTests
    {
        /// <summary>
        /// Returns the maintenance form once it is shown. The command's task is dropped, so its end
        /// shows only as the tab's list changing.
        /// </summary>
        private static async Task<MaintenanceViewModel> StartAdding(AppRun run, MaintenancesViewModel tab)
        {
            // The command completes when the form closes, so it runs on while the test fills the form.
            _ = ((IMvxAsyncCommand)tab.AddMaintenanceCommand).ExecuteAsync();
            return await run.WaitFor<MaintenanceViewModel>();
        }

        [Fact]
        public async Task AMaintenanceAddedWithADateAndFrequencyGivesTheNextDatesOfTheRules()
        {
            var (run, _, detail, tab) = await FindingsTests.OpenTab<MaintenancesViewModel>("Main LV board");
            var board = Mvx.IoCProvider.Resolve<IDevicesService>().GetById(detail.Id);
            Assert.Empty(tab.Maintenances);

            var form = await StartAdding(run, tab);
            Assert.True(form.CanEditType);
            form.SelectedMaintenanceType = Assert.Single(form.MaintenanceTypes, t => t == "Maintenance préventive");
            // Dates use the current year Y, so the expected next years below (Y+2 and Y+1) follow
            // from it. The form takes month/year text such as 6/Y.
            var year = DateTime.Now.Year;
            form.DateLastMaintenance = "6/" + year;
            form.SelectedFrequency = Assert.Single(form.MaintenanceFrequencies, f => f == "Tous les 2 ans");
            form.MadeBy = "Claire Martin";
            form.SelectVisualStateCommand.Execute(form.VisualStates.Single(v => v.Code == "MS_OK"));
            // Closing the form saves it, and the tab's list updates afterwards, hence the polling.
            await form.CloseCommand.ExecuteAsync();
            await FindingsTests.Until(() => tab.Maintenances.Count == 1);
            Assert.Equal("6/" + year, tab.Maintenances[0].MaintenanceDate);
            Assert.Equal("Tous les 2 ans", tab.Maintenances[0].MaintenanceFrequency);

            // The stored record holds the visual state code, the frequency in years (2 for every 2
            // years) and the author.
            var stored = Mvx.IoCProvider.Resolve<IDeviceMaintenancesService>().Get(board.Id, "MAINT_PREVENTIVE");
            Assert.Equal(("MS_OK", 2, "Claire Martin"), (stored.ConstatCode, stored.Frequence, stored.Auteur));

            // The board's breakers inherit it; the next dates are computed as the upload does, by the rules:
            // a good breaker maintained compliant gets 2 years, a bad one 1 year.
            var devicesService = Mvx.IoCProvider.Resolve<IDevicesService>();
            // Runs the computation over every device of the board's diagnostic, then rereads them
            // from the service to see what was stored.
            await Mvx.IoCProvider.Resolve<IDevicesHelper>().UpdateAllNextMaintenanceDate(devicesService.GetByDiagnostic(board.DiagnosticId));
            var devices = devicesService.GetByDiagnostic(board.DiagnosticId);
            var good = devices.Single(d => d.Name == "Outgoing line 1");
            var bad = devices.Single(d => d.Name == "Incomer");
            // With the current year Y, the good breaker gets code NMD_2Y and year Y+2, and the bad
            // one NMD_1Y and Y+1.
            Assert.Equal(("NMD_2Y", (year + 2).ToString()), (good.NextRecommendedMaintenanceCode, good.NextRecommendedMaintenanceValue));
            Assert.Equal(("NMD_1Y", (year + 1).ToString()), (bad.NextRecommendedMaintenanceCode, bad.NextRecommendedMaintenanceValue));
        }

        [Fact]
        public async Task AMandatoryMaintenanceShowsAsAPlaceholderAndARemovalAsksFirst()
        {
            var (run, _, device, tab) = await FindingsTests.OpenTab<MaintenancesViewModel>("Outgoing line 1");
            var service = Mvx.IoCProvider.Resolve<IDeviceMaintenancesService>();

            // The mandatory preventive maintenance is listed, not stored, and its type is fixed.
            var placeholder = Assert.Single(tab.Maintenances);
            Assert.True(placeholder.IsMandatory);
            Assert.Equal("Maintenance préventive", placeholder.MaintenanceCode);
            // Nothing is stored for the device yet, which shows the placeholder is only listed.
            Assert.Empty(service.Get(device.Id));
            // The details form opened from the placeholder has a fixed type. The opening task ends
            // after that form closes.
            var opening = ((IMvxAsyncCommand)placeholder.OpenDetailsCommand).ExecuteAsync();
            var form = await run.WaitFor<MaintenanceViewModel>();
            Assert.False(form.CanEditType);
            await form.CloseCommand.ExecuteAsync();
            await opening;

            // A finding of the maintenance: its title is the maintenance, locked; unticked, it is stored so.
            var adding = ((IMvxAsyncCommand)placeholder.AddFindingCommand).ExecuteAsync();
            var finding = await run.WaitFor<CustomFindingViewModel>();
            Assert.Equal((false, "Maintenance préventive"), (finding.IsEditable, finding.BaseTitle));
            finding.Risk = "Worn contacts";
            finding.Recommendation = "Replace the contacts";
            await ((IMvxAsyncCommand)finding.ValidateCommand).ExecuteAsync();
            await adding;
            // Its edit left with the back button gives no result and changes nothing.
            var sub = Assert.Single(placeholder.SubItems);
            // The edit form is closed with its close command, as the back button does. The risk
            // title must stay as entered.
            var editing = ((IMvxAsyncCommand)sub.EditCustomFindingCommand).ExecuteAsync();
            await (await run.WaitFor<CustomFindingViewModel>()).CloseCommand.ExecuteAsync();
            await editing;
            Assert.Equal("Worn contacts", Assert.Single(sub.RiskItems).Title);
            sub.Checked = false;
            // Saving stores the unticked finding's custom risk under the preventive maintenance
            // code, with Checked false.
            await tab.Save(true);
            Assert.Contains(Mvx.IoCProvider.Resolve<IDeviceRisksService>().GetCustomByMaintenanceCodeAndDeviceId(device.Id, "MAINT_PREVENTIVE"), r => r.CustomValue == "Worn contacts" && !r.Checked);

            // Only the other type can be added; its removal asks first: declined, it stays.
            form = await StartAdding(run, tab);
            // With the preventive type already listed, only the manufacturer type is offered.
            Assert.Equal(new[] { "Maintenance constructeur" }, form.MaintenanceTypes);
            await form.CloseCommand.ExecuteAsync();
            await FindingsTests.Until(() => tab.Maintenances.Count == 2);
            var added = tab.Maintenances[1];
            // A declined confirmation keeps both the listed item and its stored record.
            run.Dialogs.ConfirmAnswers.Enqueue(false);
            await ((IMvxAsyncCommand)added.RemoveCommand).ExecuteAsync();
            Assert.Equal(2, tab.Maintenances.Count);
            Assert.NotNull(service.Get(device.Id, "MAINT_MANUFACTURER"));

            run.Dialogs.ConfirmAnswers.Enqueue(true);
            await ((IMvxAsyncCommand)added.RemoveCommand).ExecuteAsync();
            // Once confirmed, the added maintenance leaves both list and store. The same
            // placeholder instance remains, and the preventive record stored by the earlier save
            // is kept.
            Assert.Same(placeholder, Assert.Single(tab.Maintenances));
            Assert.Null(service.Get(device.Id, "MAINT_MANUFACTURER"));
            Assert.NotNull(service.Get(device.Id, "MAINT_PREVENTIVE"));
        }

        [Fact]
        public async Task ATypeRecordedUnderAnotherAuditLeavesNothingToAddAndSaysSo()
        {
            // The manufacturer's maintenance, offered in the first audit type only, is recorded.
            var (run, tree, detail, tab) = await FindingsTests.OpenTab<MaintenancesViewModel>("Outgoing line 1");
            var form = await StartAdding(run, tab);
            form.SelectedMaintenanceType = Assert.Single(form.MaintenanceTypes, t => t == "Maintenance constructeur");
            await form.CloseCommand.ExecuteAsync();
            await FindingsTests.Until(() => tab.Maintenances.Count == 2);
            // Closing the detail stores the added maintenance before the audit type changes.
            await detail.CloseCommand.ExecuteAsync();

            // The site's audit turns to the second type, which offers only the mandatory preventive one.
            tree.ClosingRequestedCommand.Execute(null);
            var site = await run.WaitFor<SiteDetailViewModel>();
            site.SelectedAuditType = site.AuditTypes.Single(a => a.AuditTypeCode == 2);
            await site.ShowTreeviewCommand.ExecuteAsync();
            (detail, _) = await DeviceDetailTests.OpenDevice(run, await run.WaitFor<SiteArborescenceViewModel>(), "Outgoing line 1");
            tab = detail.ViewModels.OfType<MaintenancesViewModel>().Single();
            // Both maintenances stay listed after the switch.
            Assert.Equal(2, tab.Maintenances.Count);

            // Nothing is left to add: the user is told so and stays on the device.
            var adding = ((IMvxAsyncCommand)tab.AddMaintenanceCommand).ExecuteAsync();
            // The task is already complete when it returns: no form opens, only a toast, which the
            // test dialogs record with a "Toast: " prefix.
            Assert.True(adding.IsCompleted);
            Assert.Contains("Toast: " + tab.GetLabel("mobile.view.DeviceMaintenancesViewModel.AllMaintenanceAdded"), run.Dialogs.Messages);
            Assert.Same(detail, run.Navigation.CurrentViewModel);
        }
    }
}
