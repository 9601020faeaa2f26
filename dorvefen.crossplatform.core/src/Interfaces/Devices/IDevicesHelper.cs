/*
 * Declares device operations that span several stores: recomputing obsolescence and next
 * maintenance dates, and saving properties or inheriting them and visual state from a parent
 * device. It also covers computing TXR status, moving and reparenting devices, resolving a QR code
 * value into properties, and refreshing catalog properties with progress reports.
 */
using dorvefen.crossplatform.core.Devices;
using System.Collections.Generic;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Application;
using dorvefen.crossplatform.core.Expertise;
using System;
using dorvefen.crossplatform.core.WorkModel.Nameplate;

namespace dorvefen.crossplatform.core.Interfaces.Devices
{
    public interface IDevicesHelper : IService
    {
        Task UpdateAllObsolescence();
        Task UpdateObsolescence(IList<Device> allDevices);
        Task UpdateAllNextMaintenanceDate(IList<Device> devices);
        void SavePropertiesByDevice(int deviceId, IEnumerable<DevicePropertyValue> devicePropertyValues, bool canInheritProperties);
        IList<DevicePropertyValue> GetPropertiesToInherit(Device parentDevice, Device currentDevice);
        void InheritVisualState(Device parentDevice);
        int ComputeDeviceTXRStatus(Device device);
        /// <summary>
        /// Overload that adds an isDownloaded flag; both overloads return a plain int rather than
        /// the DeviceTXRStatus enum.
        /// </summary>
        int ComputeDeviceTXRStatus(Device device, bool isDownloaded);
        Task<IList<Device>> ComputeAllSubstationIds(int diagnosticId);
        Task MoveDevice(int deviceId, int referenceDeviceId, bool asNextDevice);
        Task SetNewParentDeviceId(int deviceId, int parentDeviceId);
        Task<QrCodeResult> GetPropertiesForQRCodeValue(string deviceTypeCode, string value);
        /// <summary>
        /// Callers receive SyncProgress updates through the IProgress parameter while the devices
        /// are processed.
        /// </summary>
        Task UpdateCatalogProperties(IList<Device> devices, IProgress<SyncProgress> progress);
    }
}
