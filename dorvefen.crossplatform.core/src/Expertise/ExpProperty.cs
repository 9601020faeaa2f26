/*
 * Property entry of a device type. It holds a code, audit type codes and a Values list (both empty
 * by default), a secondary-group flag, an integer Accuracy, and an optional physical quantity type
 * with its unit and scale prefix.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpProperty : BaseItem
    {

        public List<int> AuditTypeCodes { get; set; } = new List<int>();
        public string Code { get; set; }

        public bool IsInSecondaryGroup { get; set; }
        public List<string> Values { get; set; } = new List<string>();

        public int Accuracy { get; set; }
        public int? PhysicalQuantityType { get; set; }
        public string PhysicalQuantityUnit { get; set; }
        public string ScalePrefix { get; set; }

    }
}
