/*
 * Declares access to the expertise model. It covers the freshness check, download per country,
 * loading and availability, and next maintenance date and obsolescence computations from device
 * data. It also returns images as byte arrays.
 */
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Expertise
{
    public interface IExpertiseService : IService
    {
        ExpertiseModel Expertise { get; }
        bool IsUpToDate();
        Task<bool> Download(int countryId);
        NextMaintenanceDateResult ComputeNextMaintenanceDate(Device device, string deviceTypeCode, IList<DeviceMaintenance> maintenances, IList<DevicePropertyValue> deviceProperties);
        string CalculateObsolescenceCode(IList<DevicePropertyValue> properties, Device device);
        /// <summary>
        /// Reduces several NextMaintenanceDateResult values to a single result.
        /// </summary>
        NextMaintenanceDateResult GetWorstNextMaintenanceDate(IList<NextMaintenanceDateResult> nextMaintenanceDateResults);
        bool IsAvailable();
        void LoadExpertise();
        byte[] GetVisualStatusImage(string imageFile);
        byte[] GetMaintenanceImage(string imageFile);
        byte[] GetDeviceTypeCodeImage(string deviceTypeCode);
    }
}
