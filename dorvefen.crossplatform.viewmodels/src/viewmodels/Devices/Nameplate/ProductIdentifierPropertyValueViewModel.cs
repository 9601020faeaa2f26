/*
 * Nameplate property whose value normally comes from a product catalog, with an opt-in free-input
 * mode. Init looks the stored value up through ICatalogService. A catalog match becomes
 * SelectedProperty, and a value that is neither "-" nor in the catalog switches to free input.
 * Each change goes through the base notification and then raises PropertyUpdated only for empty or
 * catalog values. Commands let the user unlock free input after confirmation, clear the value, or
 * ask the owner to open the catalog through the OpenCatalog event.
 */
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Localization;
using dorvefen.crossplatform.viewmodels;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate;

namespace dorvefen.viewmodels.Devices.Nameplate
{
    public class ProductIdentifierPropertyValueViewModel : DevicePropertyValueViewModel
    {
        /// <summary>
        /// A stored "-" is never treated as free input, whatever the catalog lookup returns.
        /// </summary>
        private const string DefaultValue = "-";

        private readonly ICatalogService catalogService;

        private bool isFreeInput;
        private CatalogProperty selectedProperty;
        public string Placeholder => GetLabel("mobile.view.ProductIdentifier.Placeholder");
        /// <summary>
        /// Shown only in catalog mode when there is no value.
        /// </summary>
        public bool DisplayPlaceholder => !HasValue && !IsFreeInput;
        public override string Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                base.Value = value;
                RaisePropertyChanged(nameof(HasValue));
                RaisePropertyChanged(nameof(TranslatedValue));
            }
        }

        public bool HasValue => !string.IsNullOrWhiteSpace(Value);

        /// <summary>
        /// The selected catalog item's translation, or the raw value when no item is selected.
        /// </summary>
        public string TranslatedValue => selectedProperty?.Translation ?? Value;

        public CatalogProperty SelectedProperty
        {
            get
            {
                return selectedProperty;
            }
            set
            {
                selectedProperty = value;
                // A null item leaves Value as it is; ClearValue empties the value separately.
                if (value != null)
                {
                    Value = selectedProperty.Value;
                }
                RaisePropertyChanged(nameof(TranslatedValue));
                RaisePropertyChanged(nameof(DisplayPlaceholder));
            }
        }

        public bool IsFreeInput
        {
            get
            {
                return isFreeInput;
            }
            set
            {
                // Every toggle clears the value, so switching mode never keeps text from the other
                // mode. Only unlocking tracks an event and asks for a nameplate refresh.
                if (value)
                {
                    this.TrackEvent("Unlock catalog");
                }
                SetProperty(ref isFreeInput, value);
                ClearValue();

                if (value)
                {
                    RefreshNameplate();
                }
            }
        }

        internal event EventHandler OpenCatalog;
        internal event EventHandler<PropertyClearedEventArgs> PropertyCleared;

        public ProductIdentifierPropertyValueViewModel(ICatalogService catalogService)
        {
            this.catalogService = catalogService;
            FreeInputCommand = new MvxAsyncCommand(UnlockCatalogExecute);
            ClearCommand = new MvxCommand(ClearExecute);
            OpenCatalogCommand = new MvxCommand(OpenCatalogExecute);
        }

        internal override void Init(string deviceTypeCode, ExpPropertyDef propertyDef, string propertyValue, int propertyId)
        {
            base.Init(deviceTypeCode, propertyDef, propertyValue, propertyId);

            InitializeProductIdentifier();
        }

        protected override void NotifyPropertyChanged(string propertyName)
        {
            base.NotifyPropertyChanged(propertyName);
            // Runs after the base, so HasChanged and the mandatory event come first.
            Refresh(this.GetPropertyType());
        }

        public IMvxAsyncCommand FreeInputCommand { get; }
        public IMvxCommand ClearCommand { get; }
        public IMvxCommand OpenCatalogCommand { get; }

        #region Private methods
        private async Task UnlockCatalogExecute()
        {
            // Only unlocking asks for confirmation; going back to the catalog does not. On cancel,
            // IsFreeInput is raised unchanged so that a bound toggle returns to its old state.
            if (!IsFreeInput)
            {
                var result = await AlertMessage(GetLabel("mobile.view.PropertyIdentifierPropertyView.Message"), GetLabel("mobile.view.PropertyIdentifierPropertyView.Title"), GetLabel("mobile.view.PropertyIdentifierPropertyView.OK"), GetLabel("mobile.view.PropertyIdentifierPropertyView.Cancel"));
                if (!result)
                {
                    await RaisePropertyChanged(nameof(IsFreeInput));
                    return;
                }
            }

            IsFreeInput = !isFreeInput;
            await RaisePropertyChanged(nameof(DisplayPlaceholder));
        }

        private void ClearExecute()
        {
            if (isFreeInput)
            {
                Value = string.Empty;
            }
            else
            {
                // In catalog mode the owner handles the clear through PropertyCleared.
                PropertyCleared?.Invoke(this, new PropertyClearedEventArgs { PropertyType = this.GetPropertyType() });
            }

            RaisePropertyChanged(nameof(DisplayPlaceholder));
        }

        private void OpenCatalogExecute()
        {
            if (!isFreeInput)
            {
                OpenCatalog?.Invoke(this, new EventArgs());
            }
        }

        private void InitializeProductIdentifier()
        {
            // A blank stored value keeps catalog mode, with nothing selected.
            if (string.IsNullOrWhiteSpace(propertyValue))
            {
                return;
            }

            var item = catalogService.Get(this.deviceTypeCode, this.PropertyDef.PropertyDefCode, this.propertyValue);
            // The field is written directly so the IsFreeInput setter does not clear the loaded
            // value or track an event. Example: a stored "X1" that the catalog does not know
            // switches to free input, while "-" stays in catalog mode.
            isFreeInput = propertyValue != DefaultValue && item == null;
            RaisePropertyChanged(() => IsFreeInput);

            if (!IsFreeInput)
            {
                this.SelectedProperty = item;
            }
        }

        private void Refresh(ExpPropertyDefType? expPropertyType)
        {
            // Typed text that is not in the catalog does not raise PropertyUpdated; an empty value
            // or a catalog value does.
            if (string.IsNullOrEmpty(this.propertyValue) || ExistsInCatalog())
            {
                OnPropertyUpdated(expPropertyType);
            }
        }

        internal bool ExistsInCatalog()
        {
            return catalogService.PropertyValueExists(this.deviceTypeCode, this.GetPropertyCode(), this.propertyValue);
        }

        internal void ClearValue()
        {
            // Emptying the field first makes the following Value = null differ from it, so the
            // change is notified even if the field was null.
            propertyValue = string.Empty;
            Value = null;
            SelectedProperty = null;
            HasChanged = true;
            RaisePropertyChanged(nameof(HasValue));
        }
        #endregion
    }
}
