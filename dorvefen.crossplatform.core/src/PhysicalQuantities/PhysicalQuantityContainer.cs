/*
 * Holds the physical quantity definitions and the scales; both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.PhysicalQuantities
{
    public class PhysicalQuantityContainer
    {
        public List<PhysicalQuantityDef> PhysicalQuantities { get; set; } = new List<PhysicalQuantityDef>();
        public List<Scale> Scales { get; set; } = new List<Scale>();
    }
}
