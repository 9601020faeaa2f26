/*
 * Extension methods that read a device property view model's definition: its code, its format and
 * type cast to enums from stored ints, and tests that compare those ints to single enum members.
 * HasValueFromCatalog also looks at the property's own input mode and value.
 */
using System;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.@extension.Expertise;
using dorvefen.viewmodels.Devices.Nameplate;

namespace dorvefen.crossplatform.viewmodels.Devices.Nameplate
{
    public static class DevicePropertyValueViewModelExtension
    {
        public static string GetPropertyCode(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.PropertyDefCode;
        }

        /// <summary>
        /// True only when the property is not free input, has a non-blank value and
        /// ExistsInCatalog; the checks stop at the first false one, so the catalog lookup is
        /// skipped for free input or blank values.
        /// </summary>
        public static bool HasValueFromCatalog(this ProductIdentifierPropertyValueViewModel deviceProperty)
        {
            return !deviceProperty.IsFreeInput && !string.IsNullOrWhiteSpace(deviceProperty.Value) &&
                   deviceProperty.ExistsInCatalog();
        }

        /// <summary>
        /// The cast does not check the int against the enum, so an undefined number yields an
        /// unnamed enum value rather than an error.
        /// </summary>
        public static ExpPropertyDefFormat GetFormat(this DevicePropertyValueViewModel deviceProperty)
        {
            return (ExpPropertyDefFormat)deviceProperty.PropertyDef.ExpPropertyDefFormat;
        }
        public static ExpPropertyDefType GetPropertyType(this DevicePropertyValueViewModel deviceProperty)
        {
            return (ExpPropertyDefType)deviceProperty.PropertyDef.ExpPropertyDefType;
        }

        public static bool IsStringFormat(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.ExpPropertyDefFormat == (int)ExpPropertyDefFormat.String;
        }

        public static bool IsYearFormat(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.ExpPropertyDefFormat == (int)ExpPropertyDefFormat.Year;
        }

        public static bool IsNumberFormat(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.ExpPropertyDefFormat == (int)ExpPropertyDefFormat.Number;
        }

        /// <summary>
        /// Delegates to the definition's own IsProductIdentifier instead of comparing the type int
        /// like the tests below.
        /// </summary>
        public static bool IsProductIdentifier(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.IsProductIdentifier();
        }

        public static bool IsSerialNumber(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.ExpPropertyDefType == (int)ExpPropertyDefType.SerialNumber;
        }

        public static bool IsBrand(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.ExpPropertyDefType == (int)ExpPropertyDefType.BRAND;
        }

        public static bool IsRange(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.ExpPropertyDefType == (int)ExpPropertyDefType.RANGE;
        }

        public static bool IsType(this DevicePropertyValueViewModel deviceProperty)
        {
            return deviceProperty.PropertyDef.ExpPropertyDefType == (int)ExpPropertyDefType.TYPE;
        }
    }
}
