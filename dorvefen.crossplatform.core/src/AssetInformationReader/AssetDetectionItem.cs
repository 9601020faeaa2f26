using System.Collections.Generic;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;

namespace dorvefen.crossplatform.core.AssetInformationReader
{
    /// <summary>
    /// A device found by reading a nameplate: its type, catalogue properties and serial number.
    /// </summary>
    public class AssetDetectionItem
    {
        /// <summary>
        /// A field, so a view model can pass it by ref.
        /// </summary>
        public int Quantity = 1;

        public AssetDetectionItem(string deviceType, string reference, List<CatalogueItem> properties, string serialNumber)
        {
            DeviceType = deviceType;
            Reference = reference;
            Properties = properties;
            SerialNumber = serialNumber;
        }

        public string DeviceType { get; set; }
        public string Reference { get; set; }
        public List<CatalogueItem> Properties { get; set; }
        public string SerialNumber { get; set; }
    }

    public class AssetDetectionParameters
    {
        public AssetDetectionParameters(Device parentDevice, List<string> availableChilds)
        {
            ParentDevice = parentDevice;
            AvailableChilds = availableChilds;
        }

        public Device ParentDevice { get; }
        /// <summary>
        /// Device type codes that may be created under the parent.
        /// </summary>
        public List<string> AvailableChilds { get; }
    }

    public enum AssetDetectionStatus
    {
        Processing,
        Searching,
        Error,
        Completed
    }
}
