/*
 * One entry of ExpDeviceTypeCode.CompositeDeviceTypeCodes: a device type code with an Ordre value.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpComposite
    {
        public string DeviceTypeCode { get; set; }
        public int Ordre { get; set; }
    }
}
