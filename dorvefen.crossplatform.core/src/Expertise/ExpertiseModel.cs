/*
 * Root of the expertise definition. It holds device types, property definitions, maintenance
 * colors, next-maintenance-date results, templates, audit types and mandatory rules, plus an
 * integer version and a string Id.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpertiseModel
    {
        /// <summary>
        /// Creates five of the seven collections as empty lists. JsonTemplates and MandatoryRules
        /// stay null until assigned, so code reading them must allow for null.
        /// </summary>
        public ExpertiseModel()
        {
            AuditTypes = new List<ExpAuditType>();
            DeviceTypeCodes = new List<ExpDeviceTypeCode>();
            PropertyDefs = new List<ExpPropertyDef>();
            MaintenanceAvgColors = new List<ExpMaintenanceAvgIndicators>();
            NextMaintenanceDateResults = new List<ExpNextMaintenanceDateResult>();
        }

        public int ExpVersionId { get; set; }
        public string Id { get; set; }
        public List<ExpDeviceTypeCode> DeviceTypeCodes { get; set; }
        public List<ExpPropertyDef> PropertyDefs { get; set; }
        public List<ExpMaintenanceAvgIndicators> MaintenanceAvgColors { get; set; }
        public List<ExpNextMaintenanceDateResult> NextMaintenanceDateResults { get; set; }
        public string DefaultManufacturerMaintenanceCode { get; set; }
        public List<ExpJsonTemplate> JsonTemplates { get; set; }
        public List<ExpAuditType> AuditTypes { get; set; }
        public IList<ExpMandatoryRule> MandatoryRules { get; set; }
    }
}
