/*
 * Holds only a child device type code; it is the entry type of
 * ExpDeviceTypeCode.InheritsVisualState.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpInheritVisualState
    {
        public string DevicetypeCodeChild { get; set; }
    }
}
