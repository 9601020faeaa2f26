/*
 * Holds one row of a bulk device insert list: a device type code, its label and image, and a
 * quantity that the plus and minus commands keep between 0 and the maximum given at construction.
 */
using System.Linq.Expressions;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace dorvefen.viewmodels.Sites
{
    public class SiteDevicesBulkInsertItemViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Upper bound for Quantity enforced only by PlusCount.
        /// </summary>
        private readonly int maxQuantity;
        private int quantity = 0;
        
        public SiteDevicesBulkInsertItemViewModel(int maxQte, string deviceTypeCode, string deviceTypeCodeLabel, byte[] imageContent)
        {
            DeviceTypeCode = deviceTypeCode;
            LblDeviceTypeCode = deviceTypeCodeLabel;
            ImageContent = imageContent;
            maxQuantity = maxQte;
        }

        #region Properties Binding

        public string DeviceTypeCode { get; set; }

        public string LblDeviceTypeCode { get; set; }
        
        /// <summary>
        /// The setter does not clamp; only the commands keep the 0 to maxQuantity range.
        /// </summary>
        public int Quantity
        {
            get
            {
                return quantity;
            }
            set
            {
                quantity = value;
                RaisePropertyChanged(() => Quantity);
            }
        }
        
        public byte[] ImageContent { get; set; }

        #endregion
        
        #region Commands
        
        
        /// <summary>
        /// Each read creates a new command. It increments only while Quantity ≤ maxQuantity − 1;
        /// with a maximum of 5, 4 becomes 5 and 5 stays 5.
        /// </summary>
        public IMvxCommand PlusCount
        {
            get
            {
                return new MvxCommand(() =>
                {
                    if (Quantity <= maxQuantity - 1)
                        Quantity += 1;
                });
            }
        }

        /// <summary>
        /// Decrements only above zero, so Quantity never goes negative through this command.
        /// </summary>
        public IMvxCommand MinusCount
        {
            get
            {
                return new MvxCommand(() =>
                {
                    if (Quantity > 0)
                        Quantity -= 1;
                });
            }
        }
        
        #endregion
    }
}
