/*
 * Device-linked row that stores one string Value for the property named by PropertyDefCode.
 */
namespace dorvefen.crossplatform.core.Devices
{
    public class DevicePropertyValue : BaseDeviceLink
    {
        public string PropertyDefCode { get; set; }
        public string Value { get; set; }
    }
}
