/*
 * One unit of a physical quantity type, with its unit code, conversion and back-conversion formula
 * strings, and a Default flag.
 */
using System;

namespace dorvefen.crossplatform.core.PhysicalQuantities
{
    public class PhysicalQuantityDef
    {
        public PhysicalQuantityTypes Type { get; set; }
        public string Unit { get; set; }
        public string UnitCode { get; set; }
        public string ConvertFormula { get; set; }
        public string ConvertBackFormula { get; set; }
        public bool Default { get; set; }
    }
}
