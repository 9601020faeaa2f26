/*
 * Pairs an ExpMaintenance with a device type code string.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpMaintWithDeviceTypeCode
    {
        public string DeviceTypeCode { get; set; }
        public ExpMaintenance Maintenance { get; set; }
    }
}
