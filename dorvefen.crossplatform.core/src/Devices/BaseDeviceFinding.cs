/*
 * Abstract device-linked row that adds a Checked flag and a custom key/value pair of strings.
 */
namespace dorvefen.crossplatform.core.Devices
{
    public abstract class BaseDeviceFinding : BaseDeviceLink
    {
        public bool Checked { get; set; }
        public string CustomKey { get; set; }
        public string CustomValue { get; set; }
    }
}
