/*
 * Shows a device's maintenances as item view models: stored maintenances first, then unsaved
 * placeholders for mandatory maintenances from the expertise that the device lacks. Only items
 * built as non-mandatory subscribe to Deleted, so only they can be removed from the list. Adding a
 * maintenance saves the current items, opens the maintenance detail screen, and appends the stored
 * maintenance for the code it returns. The detail screen that owns this tab calls SetParameter,
 * Initialize, Save and Clean on it in turn.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using dorvefen.crossplatform.viewmodels.Devices.Maintenance.Items;

using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using System.Windows.Input;
using System.Collections.ObjectModel;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Devices;
using dorvefen.viewmodels.Devices;

namespace dorvefen.crossplatform.viewmodels.Devices.Maintenance
{
    public class MaintenancesViewModel : ExtendViewModel<DeviceDetailParameter, bool>, IDeviceViewModel
    {
        private Device device;
        public ObservableCollection<MaintenanceItemViewModel> Maintenances { get; } = new ObservableCollection<MaintenanceItemViewModel>();
        private readonly IDeviceMaintenancesService deviceMaintenancesService;
        private readonly IDevicesService devicesService;
        public MaintenancesViewModel(IDeviceMaintenancesService deviceMaintenancesService, IDevicesService devicesService)
        {
            this.deviceMaintenancesService = deviceMaintenancesService;
            this.devicesService = devicesService;
            AddMaintenanceCommand = new MvxAsyncCommand(AddMaintenanceCommandExecute);
        }
        public string TabTitle => GetLabel("mobile.DeviceDetailView.Tabs.Maintenance.Title");
        public string IconName => "maintenance_icon.png";
        public ICommand AddMaintenanceCommand { get; }
        /// <summary>
        /// Must run before Initialize, which reads DeviceId and AuditType from this parameter.
        /// </summary>
        public void SetParameter(DeviceDetailParameter parameter)
        {
            this.parameter = parameter;
        }

        /// <summary>
        /// Clears first so that calling Initialize again does not duplicate items; the device is
        /// reloaded from the service each time.
        /// </summary>
        public override Task Initialize()
        {
            Maintenances.Clear();

            device = devicesService.GetById(parameter.DeviceId);
            LoadMaintenances();
            return base.Initialize();
        }

        public void Clean()
        {
            foreach (var m in Maintenances)
            {
                m.PrepareClosing();
            }
            Maintenances.Clear();
        }

        /// <summary>
        /// Starts Save on every item at once and completes when all have finished.
        /// </summary>
        public Task Save(bool canInheritProperties)
        {
            return Task.WhenAll(Maintenances.Select(m => m.Save()));
        }

        private void LoadMaintenances()
        {
            var baseMaintenances = this.deviceMaintenancesService.Get(device.Id);
            // This list decides both the IsMandatory flag of stored items and which placeholders
            // get added.
            var mandatoryMaintenances = expertiseService.Expertise.GetMaintenancesMandatoryForTXR(device.DeviceTypeCode, parameter.AuditType);

            foreach (var maintenance in baseMaintenances)
            {
                var maintenanceItemVM = Mvx.IoCProvider.IoCConstruct<MaintenanceItemViewModel>();
                maintenanceItemVM.Initialize(
                    maintenance, 
                    mandatoryMaintenances.Any(m => m.MaintenanceCode == maintenance.MaintenanceCode), 
                    device.DeviceTypeCode, 
                    parameter.AuditType);
                // Mandatory items are not subscribed, so a Deleted event from them never removes
                // them from the list.
                if (!maintenanceItemVM.IsMandatory) maintenanceItemVM.Deleted += OnMaintenanceDeleted;
                Maintenances.Add(maintenanceItemVM);                
            }

            // Add the mandatory maintenances that the device does not have yet
            var mandatoryFilteredMaintenances = mandatoryMaintenances.Where(mandatoryMaintenance =>
                !baseMaintenances.Any(m => m.MaintenanceCode == mandatoryMaintenance.MaintenanceCode));

            // Example: stored A and B, mandatory B and C gives A, B marked mandatory, and a new
            // unsaved C with the TXR10Years frequency.
            foreach (var missingMaintenance in mandatoryFilteredMaintenances)
            {
                var maintenanceItemVM = Mvx.IoCProvider.IoCConstruct<MaintenanceItemViewModel>();
                var deviceMaintenance = new DeviceMaintenance(device.Id, missingMaintenance.MaintenanceCode, null, null, (int)dorvefen.crossplatform.core.Expertise.MaintenanceFrequence.TXR10Years);
                maintenanceItemVM.Initialize(
                    deviceMaintenance,
                    true,
                    device.DeviceTypeCode,
                    parameter.AuditType);
                Maintenances.Add(maintenanceItemVM);
            }
        }

        private async Task AddMaintenanceCommandExecute()
        {
            var availableMaintenances = expertiseService.Expertise.GetMaintenances(device.DeviceTypeCode, parameter.AuditType);

            // Adding is refused once the list holds every type the expertise offers for this
            // device type and audit (stored or mandatory), so the detail screen has a type to offer.
            if (availableMaintenances.All(m => IsMaintenanceLoaded(m.MaintenanceCode)))
            {
                TranslateShowToast("mobile.view.DeviceMaintenancesViewModel.AllMaintenanceAdded");
            }
            else
            {
                // Current items are saved with inherit false before leaving for the detail screen.
                await Save(false);
                Logger.Info($"Navigate to {nameof(MaintenanceViewModel)} Add maintenance for device {device.Id}");
                var resultMaintenanceCode = await navigationService.Navigate<MaintenanceViewModel, MaintenanceParameter, string>(
                    new MaintenanceParameter(device.Id, parameter.AuditType));
                // The returned code may be null or blank; OnMaintenanceDetailClose ignores that
                // case.
                OnMaintenanceDetailClose(resultMaintenanceCode);
            }
        }

        /// <summary>
        /// Finds the item by reference to the sender and removes it; a null sender is ignored.
        /// </summary>
        private void OnMaintenanceDeleted(object sender, EventArgs e)
        {
            if (sender == null) return;
            var maintenance = Maintenances.First(m => m == sender);
            Maintenances.Remove(maintenance);
        }

        /// <summary>
        /// Does nothing for a blank code or one already shown; otherwise it rereads storage and
        /// adds the stored maintenance with that code as a deletable, non-mandatory item.
        /// </summary>
        private void OnMaintenanceDetailClose(string resultMaintenanceCode)
        {
            if (string.IsNullOrWhiteSpace(resultMaintenanceCode) || Maintenances.Any(m => resultMaintenanceCode.Equals(m.MaintenanceCode))) return;

            var baseMaintenances = deviceMaintenancesService.Get(device.Id);
            // Takes the stored maintenance of the code returned by the detail screen, if not yet shown.
            var newMaintenance = baseMaintenances.FirstOrDefault(m => m.MaintenanceCode == resultMaintenanceCode && !IsMaintenanceLoaded(m.MaintenanceCode));
            if (newMaintenance != null)
            {
                var maintenanceItemVM = Mvx.IoCProvider.IoCConstruct<MaintenanceItemViewModel>();
                maintenanceItemVM.Initialize(newMaintenance, false, device.DeviceTypeCode, parameter.AuditType);
                maintenanceItemVM.Deleted += OnMaintenanceDeleted;
                Maintenances.Add(maintenanceItemVM);

            }
        }

        /// <summary>
        /// Compares through the item's AreMaintenanceCodeEquals, unlike the plain string Equals
        /// used in OnMaintenanceDetailClose.
        /// </summary>
        private bool IsMaintenanceLoaded(string code)
        {
            return Maintenances.Any(m => m.AreMaintenanceCodeEquals(code));
        }
    }
}
