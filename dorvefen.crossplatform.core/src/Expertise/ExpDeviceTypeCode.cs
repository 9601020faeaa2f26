/*
 * Definition of one device type. It holds its codes, image and color, the constats, maintenances
 * and properties that apply to it, obsolescence formulas, next-maintenance-date rules, inheritance
 * lists, TXR lists and child device type codes. Every collection has an initializer that creates
 * an empty list, so a fresh instance can be enumerated without null checks, though a setter may
 * still assign null.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpDeviceTypeCode
    {

        public string DeviceTypeCode { get; set; }
        public int DeviceType { get; set; }
        public string ReportFamilyCode { get; set; }
        /// <summary>
        /// ExpObsolescence derives from ExpConstat, so ObsolescenceFormulas below also holds
        /// constats, each with a formula attached.
        /// </summary>
        public List<ExpConstat> Constats { get; set; } = new List<ExpConstat>();
        public string DeviceTypeImageName { get; set; }
        public string DeviceTypeColor { get; set; }
        public List<ExpComposite> CompositeDeviceTypeCodes { get; set; } = new List<ExpComposite>();
        public List<ExpObsolescence> ObsolescenceFormulas { get; set; } = new List<ExpObsolescence>();
        public List<ExpNextMaintenanceDateRule> NextMaintenanceDateRules { get; set; } = new List<ExpNextMaintenanceDateRule>();
        public List<ExpMaintenance> Maintenances { get; set; } = new List<ExpMaintenance>();
        public bool CheckNextMaintenanceDate { get; set; }
        public List<ExpInheritComponent> Inherits { get; set; } = new List<ExpInheritComponent>();
        public List<ExpInheritVisualState> InheritsVisualState { get; set; } = new List<ExpInheritVisualState>();
        public List<string> InheritsNextMaintenanceDate { get; set; } = new List<string>();
        public List<ExpProperty> PropertyDefCodes { get; set; } = new List<ExpProperty>();
        /// <summary>
        /// Plain device type code strings, unlike CompositeDeviceTypeCodes, whose entries also
        /// carry an Ordre.
        /// </summary>
        public List<string> DeviceTypeCodeChilds { get; set; } = new List<string>();
        public bool EligibleAsRoot { get; set; }
        public bool TXRVisualStateMandatory { get; set; }

        public List<string> TXRProperties { get; set; } = new List<string>();

        public List<string> TXRMaintenances { get; set; } = new List<string>();
    }
}
