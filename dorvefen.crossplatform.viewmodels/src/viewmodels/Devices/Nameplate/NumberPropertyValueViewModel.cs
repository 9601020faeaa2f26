/*
 * Nameplate property holding a number in a physical quantity. The field holds the stored number
 * converted by IPhysicalQuantityService.Convert with the property's unit and scale prefix, then
 * cut to Accuracy decimals; GetSaveProperty applies ConvertBack before saving. Init must read
 * Accuracy and the quantity type before building the pick list, because InitPossibleValues
 * converts each stored code with them. All parsing goes through ConvertToDouble.
 */
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Localization;
using dorvefen.crossplatform.core.Interfaces.PhysicalQuantities;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.PhysicalQuantities;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate.Properties;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions.Expertise;

namespace dorvefen.viewmodels.Devices.Nameplate
{
    public class NumberPropertyValueViewModel : DevicePropertyValueViewModel
    {
        private readonly IPhysicalQuantityService physicalQuantityService;
        protected ExpProperty expertiseProperty;
        /// <summary>
        /// Number of decimal places kept by ManageAccuracy, read from the expertise property in
        /// Init.
        /// </summary>
        protected int Accuracy { get; set; }
        /// <summary>
        /// Stays null when the expertise property has no quantity type, and is passed to the
        /// service as it is.
        /// </summary>
        private PhysicalQuantityTypes? physicalQuantityType = null;

        public int MinValue
        {
            get
            {
                return 0;
            }
        }

        public int MaxValue
        {
            get
            {
                return 10000;
            }
        }

        public override string Value
        {
            get
            {
                double tempValue;

                // Text that does not parse shows as null; parseable text is trimmed again, so at
                // most Accuracy decimals are shown.
                if (ConvertToDouble(propertyValue, out tempValue))
                {
                    return ManageAccuracy(propertyValue);
                }
                else
                {
                    return null;
                }
            }

            set
            {
                // Blank input clears the field and parseable input is stored trimmed. Unlike the
                // base setter, this always notifies, even when the value is unchanged.
                if (string.IsNullOrWhiteSpace(value))
                {
                    propertyValue = null;
                }
                else
                {
                    double result;

                    if (ConvertToDouble(value, out result))
                    {
                        propertyValue = ManageAccuracy(value);
                    }
                }

                NotifyPropertyChanged(nameof(Value));
            }
        }

        public NumberPropertyValueViewModel(IPhysicalQuantityService physicalQuantityService)
        {
            this.physicalQuantityService = physicalQuantityService;
        }

        /// <summary>
        /// Repeats the base field setup instead of calling base.Init, because Accuracy and the
        /// quantity type must be known before InitPossibleValues converts the codes.
        /// </summary>
        internal override void Init(string deviceTypeCode, ExpPropertyDef propertyDef, string propertyValue, int propertyId)
        {
            this.propertyValue = propertyValue;
            this.deviceTypeCode = deviceTypeCode;
            PropertyDef = propertyDef;
            PropertyId = propertyId;

            expertiseProperty = expertiseService.Expertise.GetExpertiseProperty(deviceTypeCode, propertyDef.PropertyDefCode);

            Accuracy = expertiseProperty.Accuracy;

            InitPhysicalQuantity();

            var possibleValues = expertiseService.Expertise.GetPossibleValues(deviceTypeCode, propertyDef.PropertyDefCode);

            if (possibleValues.Any())
            {
                InitPossibleValues(possibleValues);
                InitSelectedValueItem();
            }
            else
            {
                double value;

                // The stored number is converted into display units and written to the field, as
                // the Value setter would, without marking the property as changed during loading.
                if (ConvertToDouble(propertyValue, out value))
                {
                    // Example with Accuracy 1: if Convert returns 12.345, the field becomes
                    // "12.3".
                    this.propertyValue = ManageAccuracy(physicalQuantityService.Convert(physicalQuantityType, expertiseProperty.PhysicalQuantityUnit, value, expertiseProperty.ScalePrefix).ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        internal override DevicePropertyValue GetSaveProperty(int deviceId)
        {
            string propertyValue;

            // A chosen pick-list item is saved by its Code, which is the stored text, so no back
            // conversion is needed. A blank Code, as on the default entry, falls through to the
            // free number.
            if (!string.IsNullOrWhiteSpace(this.selectedValueItem.Code) && this.PossibleValues.Any())
            {
                propertyValue = this.selectedValueItem.Code;
            }
            else
            {
                double value;

                // A free number is converted back with the same type, unit and scale prefix used
                // for display. Text that does not parse, null included, is saved as it is.
                if (ConvertToDouble(this.propertyValue, out value))
                {
                    propertyValue = physicalQuantityService.ConvertBack(physicalQuantityType, expertiseProperty.PhysicalQuantityUnit, value, expertiseProperty.ScalePrefix).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    propertyValue = this.propertyValue;
                }
            }

            return new DevicePropertyValue
            {
                DeviceId = deviceId,
                Value = propertyValue,
                PropertyDefCode = PropertyDef.PropertyDefCode,
                Id = PropertyId
            };
        }

        protected override void InitPossibleValues(IEnumerable<string> values)
        {
            // Cleared first, so entries from an earlier call are not kept.
            PossibleValues.Clear();

            foreach (var storedValue in values)
            {
                // Code keeps the stored text for saving, and Value holds the converted, trimmed
                // text shown to the user. A code that does not parse is shown unchanged.
                var item = new ValueItem { Code = storedValue };

                double number;
                if (ConvertToDouble(storedValue, out number))
                {
                    var displayValue = physicalQuantityService.Convert(physicalQuantityType, expertiseProperty.PhysicalQuantityUnit, number, expertiseProperty.ScalePrefix);
                    item.Value = ManageAccuracy(displayValue.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    item.Value = storedValue;
                }

                PossibleValues.Add(item);
            }

            PossibleValues.Insert(0, default(ValueItem));
        }

        #region Private

        /// <summary>
        /// Truncates to Accuracy decimals without rounding. Example with Accuracy 2: "12.3456" has
        /// its separator at index 2, so truncatedLength is 5 and the result is "12.34". With
        /// Accuracy 0 the result is "12". "12.3" is not longer than 5, so it is returned unchanged.
        /// </summary>
        private string ManageAccuracy(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            else
            {
                //  Manage Accuracy on both formats (dot and comma)
                var decimalSeparatorIndex = value.IndexOf(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
                // Falls back to the invariant dot when the current culture's separator is absent.
                // Text with neither separator has no decimals to cut.
                if (decimalSeparatorIndex == -1)
                {
                    decimalSeparatorIndex = value.IndexOf(NumberFormatInfo.InvariantInfo.NumberDecimalSeparator);
                    if (decimalSeparatorIndex == -1)
                    {
                        return value; //  No need to manage accuracy
                    }
                }

                var truncatedLength = decimalSeparatorIndex + this.Accuracy + 1;
                if (Accuracy == 0)
                {
                    return value.Remove(decimalSeparatorIndex);
                }
                else if (value.Length > truncatedLength)
                {
                    return value.Remove(truncatedLength);
                }
                else return value;
            }
        }

        private void InitPhysicalQuantity()
        {
            if (expertiseProperty.PhysicalQuantityType.HasValue)
            {
                physicalQuantityType = (PhysicalQuantityTypes)expertiseProperty.PhysicalQuantityType.Value;
            }

            // The suffix shown beside the value comes from the same type, unit and prefix used for
            // conversion.
            DisplaySuffix = physicalQuantityService.GetDisplaySuffix(physicalQuantityType, expertiseProperty.PhysicalQuantityUnit, expertiseProperty.ScalePrefix);
        }

        /// <summary>
        /// Invariant with a dot decimal and no thousands separator is tried first, so stored
        /// values read the same in every culture, then the current culture, so "1,5" typed where
        /// the comma is the decimal separator parses too.
        /// </summary>
        private static bool ConvertToDouble(string value, out double result)
        {
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }
            else if (double.TryParse(value, out result))
            {
                return true;
            }
            else
            {
                result = 0;
                return false;
            }
        }
        #endregion
    }
}
