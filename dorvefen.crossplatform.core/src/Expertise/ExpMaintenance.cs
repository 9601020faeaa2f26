/*
 * Maintenance definition with a code, audit type codes (an empty list by default) and constats,
 * which stay null until assigned.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpMaintenance : BaseItem
    {
        public List<int> AuditTypeCodes { get; set; } = new List<int>();
        public string MaintenanceCode { get; set; }
        public List<ExpConstat> Constats { get; set; }
    }
}
