using System.Collections.Generic;
using dorvefen.crossplatform.core.Catalog;

namespace dorvefen.crossplatform.core.Devices
{
    /// <summary>
    /// What a nameplate QR code gives: catalogue property values and a serial number.
    /// </summary>
    public class QrCodeResult
    {
        public QrCodeResult(List<CatalogueItem> propertyValues, string serialNumberValue)
        {
            PropertyValues = propertyValues;
            SerialNumberValue = serialNumberValue;
        }

        public List<CatalogueItem> PropertyValues { get; }
        public string SerialNumberValue { get; }
    }
}
