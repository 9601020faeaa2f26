using System;

namespace dorvefen.crossplatform.core.Expertise
{
    /// <summary>
    /// Kinds of property definitions; the values are the int codes of the expertise JSON
    /// (ExpPropertyDef.ExpPropertyDefType). 0 is a property with no special kind.
    /// </summary>
    public enum ExpPropertyDefType
    {
        BRAND = 1,
        RANGE = 2,
        TYPE = 3,
        REFERENCE = 4,
        SerialNumber = 5,
        DateOfManufacture = 6,
        CareLevel = 7,
        PROPERTY_NUMBER = 8,
        BREAKING_CAPACITY = 9,
        Nameplate = 10,
        Diagnostic = 11
    }

    /// <summary>
    /// How a property value is entered (ExpPropertyDef.ExpPropertyDefFormat); String and Text
    /// are two names of the free text format.
    /// </summary>
    public enum ExpPropertyDefFormat
    {
        String = 1,
        Text = String,
        Number = 3,
        Year = 4
    }

    /// <summary>
    /// Kinds of device type codes (ExpDeviceTypeCode.DeviceType); Unknown (0) is an ordinary device.
    /// </summary>
    public enum ExpDeviceType
    {
        Unknown = 0,
        Site = 1,
        SubSite = 2,
        Substation = 3
    }

    /// <summary>
    /// Kinds of findings (ExpConstat.ExpConstatRecType), also the type of risks and recommendations.
    /// </summary>
    public enum ExpConstatRecType
    {
        Obsolescence = 1,
        VisualAppreciation = 2,
        FindingTypeConstat = 3,
        FindingTypeSecurity = 4,
        FindingTypeEnvironment = 5,
        /// <summary>
        /// Risks and recommendations entered on a maintenance.
        /// </summary>
        Maintenance = 6
    }

    /// <summary>
    /// Maintenance frequencies in years (DeviceMaintenance.Frequence); labels are mobile.frequency.{name}.
    /// </summary>
    public enum MaintenanceFrequence
    {
        TXR1Year = 1,
        TXR2Years = 2,
        TXR3Years = 3,
        TXR5Years = 5,
        TXR10Years = 10
    }

    /// <summary>
    /// Where a mandatory rule takes its condition from: none (Arbitrary), the catalogue or the
    /// nameplate.
    /// </summary>
    [Flags]
    public enum MandatoryRuleSourceTypeFlag
    {
        Arbitrary = 1,
        Catalog = 2,
        Nameplate = 4
    }

    [Flags]
    public enum MandatoryRuleOperatorFlag
    {
        Equals = 1
    }
}
