/*
 * Pairs a child device type code with one property definition code.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpInheritComponent
    {
        public string DevicetypeCodeChild { get; set; }
        public string PropertyDefCode { get; set; }
    }
}
