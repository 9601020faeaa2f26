/*
 * Backs one row of a detected-asset list, wrapping a single AssetDetectionItem whose Quantity the
 * user changes with the add and minus commands. SetAssetDetectionItem must be called once after
 * construction, since every display property reads the wrapped item. It fills the image and a list
 * of label and value pairs, which FormatedProperties turns into text. The count is written
 * straight into the wrapped item, so GetAssetDetectionItem hands back the user's chosen quantity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dorvefen.crossplatform.core.AssetInformationReader;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.viewmodels;
using MvvmCross.Commands;

namespace dorvefen.crossplatform.viewmodels.AssetInformationReader
{
    public class AssetDetectionAssessmentItemViewModel : ExtendViewModel
    {
        /// <summary>
        /// Upper bound for Quantity through AddCommand, read once from the web app settings when
        /// the view model is built.
        /// </summary>
        private readonly int maxInsertQuantity;

        private AssetDetectionItem assetDetectionItem;

        public byte[] ImageContent { get; set; }

        public string DeviceType => expertiseLabelsService.GetString(assetDetectionItem.DeviceType);
       
        /// <summary>
        /// One line per pair, in the form "Key : Value"; for example, ("Voltage", "400V") gives
        /// "Voltage : 400V" followed by a newline.
        /// </summary>
        public string FormatedProperties => ConstructStringDisplay(Properties);

        public List<KeyValuePair<string, string>> Properties { get; } = new List<KeyValuePair<string, string>>();

        public int Quantity
        {
            get => assetDetectionItem.Quantity;
            // Passes the item's Quantity by ref, so SetProperty updates the wrapped item itself
            // and raises the change notification.
            set => SetProperty(ref assetDetectionItem.Quantity, value);
        }

        public AssetDetectionAssessmentItemViewModel(ISettingsService settingsService)
        {
            maxInsertQuantity = settingsService.GetWebAppSettings().SiteDeviceBulkInsertMaxQuantity;

            AddCommand = new MvxCommand(AddCommandExecute);
            MinusCommand = new MvxCommand(MinusCommandExecute);
        }

        public void SetAssetDetectionItem(AssetDetectionItem item)
        {
            assetDetectionItem = item;
            ImageContent = expertiseService.GetDeviceTypeCodeImage(assetDetectionItem.DeviceType);

            var props = assetDetectionItem.Properties.Select(p =>
                new KeyValuePair<string, string>(expertiseLabelsService.GetString(p.PropertyDefcode), p.Translation));

            // Appends to the existing list rather than replacing it.
            Properties.AddRange(props);

            // A serial number row is only added when the item has a non-blank serial number, and
            // it always comes after the detected properties.
            if(!string.IsNullOrWhiteSpace(assetDetectionItem.SerialNumber))
            {
                var serialNumberKey = expertiseService.Expertise.GetPropertyDefCodeByType(ExpPropertyDefType.SerialNumber);
                Properties.Add(new KeyValuePair<string, string>(expertiseLabelsService.GetString(serialNumberKey), assetDetectionItem.SerialNumber));
            }
        }

        public AssetDetectionItem GetAssetDetectionItem()
        {
            return assetDetectionItem;
        }

        public IMvxCommand AddCommand { get; }

        public IMvxCommand MinusCommand { get; }

        private void MinusCommandExecute()
        {
            // The count stops at zero and never goes negative.
            if (Quantity > 0)
            {
                Quantity--;
            }
        }

        private void AddCommandExecute()
        {
            // For example, with a maximum of 10, a count of 10 stays at 10.
            if (Quantity < maxInsertQuantity)
            {
                Quantity++;
            }
        }

        private static string ConstructStringDisplay(List<KeyValuePair<string, string>> properties)
        {
            var messageBuilder = new StringBuilder();
            foreach (var property in properties)
            {
                messageBuilder.AppendLine($"{property.Key} : {property.Value}");
            }

            return messageBuilder.ToString();
        }
    }
}
