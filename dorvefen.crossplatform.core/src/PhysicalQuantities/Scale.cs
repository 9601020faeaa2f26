/*
 * Pairs a scale prefix string with its integer exponent.
 */
namespace dorvefen.crossplatform.core.PhysicalQuantities
{
    public class Scale
    {
        public string Prefix { get; set; }
        public int Exponent { get; set; }
    }
}
