/*
 * Base view model for one editable nameplate property of a device. Init stores the raw value, the
 * definition and the id, and builds a pick list when the expertise lists possible values for the
 * property. Edits pass through NotifyPropertyChanged, which sets HasChanged, raises
 * MandatoryConditionUpdated once IsMandatoryCondition(true) has been called, and then notifies the
 * view. GetSaveProperty later turns the field back into a DevicePropertyValue. Subclasses override
 * Init, the value accessors and the pick-list builder. Owners listen to PropertyUpdated for
 * type-specific, obsolescence and nameplate refreshes.
 */
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Localization;
using dorvefen.crossplatform.core.Interfaces.PhysicalQuantities;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate.Properties;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace dorvefen.viewmodels.Devices.Nameplate
{
    public abstract class DevicePropertyValueViewModel : MvxNotifyPropertyChanged
    {
        protected string deviceTypeCode;
        protected string propertyValue;

        /// <summary>
        /// Set through IsMandatoryCondition; while it is true, every change notification also
        /// raises MandatoryConditionUpdated with this property's code.
        /// </summary>
        private bool isMandatoryCondition;
        protected ValueItem selectedValueItem;

        private bool isMandatory;

        /// <summary>
        /// Id of the stored property value, copied into the DevicePropertyValue built for saving.
        /// </summary>
        internal int PropertyId;

        internal ExpPropertyDef PropertyDef;
        /// <summary>
        /// Set to true by NotifyPropertyChanged, and by subclasses that write the field directly,
        /// so owners can tell the value needs saving.
        /// </summary>
        internal bool HasChanged;
        protected IExpertiseService expertiseService;
        protected IExpertiseLabelsService expertiseLabelsService;
        protected ITextService textService;
        public bool IsMandatory
        {
            get { return isMandatory; }
            set
            {
                // PropertyLabel is raised too because the label ends with " *" while the property
                // is mandatory, for example "Power *".
                SetProperty(ref isMandatory, value);
                RaisePropertyChanged("PropertyLabel");
            }
        }

        public string PropertyLabel
        {
            get
            {
                return expertiseLabelsService.GetString(PropertyDef.PropertyDefCode) + (IsMandatory ? " *" : string.Empty);
            }
        }

        public virtual string Value
        {
            get
            {
                return propertyValue;
            }

            set
            {
                // Writing the same text raises nothing and leaves HasChanged untouched.
                if (value != propertyValue)
                {
                    propertyValue = value;
                    NotifyPropertyChanged(nameof(Value));
                }
            }
        }

        public virtual ValueItem SelectedValueItem
        {
            get
            {
                return selectedValueItem;
            }

            set
            {
                SetProperty(ref selectedValueItem, value);
                // The chosen item's Code goes through the Value setter, so the raw field,
                // HasChanged and the mandatory event follow the pick.
                Value = value.Code;
            }
        }

        public string DisplaySuffix
        {
            get;
            set;
        }

        public string LblOk
        {
            get
            {
                return GetLabel("mobile.dialog.ok");
            }
        }

        public string LblReset
        {
            get
            {
                return GetLabel("mobile.dialog.reset");
            }
        }

        public string LblShowEditDialogTitle
        {
            get
            {
                return GetLabel("mobile.view.DeviceNameplateView.ShowEditDialog.Title");
            }
        }

        internal event EventHandler<PropertyUpdatedEventArgs> PropertyUpdated;
        internal event EventHandler<MandatoryConditionUpdatedEventArgs> MandatoryConditionUpdated;

        public virtual MvxObservableCollection<ValueItem> PossibleValues { get; } = new MvxObservableCollection<ValueItem>();

        /// <summary>
        /// Shared services are resolved from the MvvmCross container here, so subclass constructors
        /// only take their own dependencies.
        /// </summary>
        protected DevicePropertyValueViewModel()
        {
            textService = Mvx.IoCProvider.Resolve<ITextService>();
            expertiseService = Mvx.IoCProvider.Resolve<IExpertiseService>();
            expertiseLabelsService = Mvx.IoCProvider.Resolve<IExpertiseLabelsService>();
        }

        /// <summary>
        /// The fields are written directly, so loading does not flag a change. The pick list is
        /// built only when the expertise returns possible values; otherwise PossibleValues stays
        /// empty and the property is edited as free text.
        /// </summary>
        internal virtual void Init(string deviceTypeCode, ExpPropertyDef propertyDef, string propertyValue, int propertyId)
        {
            this.propertyValue = propertyValue;
            this.deviceTypeCode = deviceTypeCode;
            PropertyDef = propertyDef;
            PropertyId = propertyId;

            var possibleValues = expertiseService.Expertise.GetPossibleValues(deviceTypeCode, propertyDef.PropertyDefCode);

            if (possibleValues.Any())
            {
                InitPossibleValues(possibleValues);
                InitSelectedValueItem();
            }

        }

        internal virtual DevicePropertyValue GetSaveProperty(int deviceId)
        {
            // Saves the raw field with no conversion; the number subclass overrides this to
            // convert back first.
            return new DevicePropertyValue
            {
                DeviceId = deviceId,
                Value = propertyValue,
                PropertyDefCode = PropertyDef.PropertyDefCode,
                Id = PropertyId
            };
        }

        internal virtual void UpdateValue(CatalogueItem item)
        {
            UpdateValue(item.Value);
        }

        /// <summary>
        /// Like the Value setter, this sets HasChanged and notifies dependent mandatory properties,
        /// so a value read from a QR code is saved.
        /// </summary>
        internal virtual void UpdateValue(string value)
        {
            // Unlike the setter there is no equality check, so passing the current value still
            // notifies.
            propertyValue = value;
            NotifyPropertyChanged(nameof(Value));
        }

        public void IsMandatoryCondition(bool isMandatoryCondition)
        {
            this.isMandatoryCondition = isMandatoryCondition;
        }

        protected virtual void InitPossibleValues(IEnumerable<string> values)
        {
            PossibleValues.AddRange(values.Select(v => new ValueItem
            {
                Code = v,
                Value = v
            }));

            // A default entry goes first as the blank choice, and InitSelectedValueItem falls back
            // to it.
            PossibleValues.Insert(0, default(ValueItem));
        }

        protected virtual void InitSelectedValueItem()
        {
            // Example: with possible values A and B and a stored C, no code matches, so the
            // default entry at index 0 is selected. The field is set directly, so only the view is
            // notified and no change is flagged.
            if (PossibleValues.Any(v => v.Code == propertyValue))
            {
                selectedValueItem = PossibleValues.First(v => v.Code == propertyValue);
            }
            else
            {
                selectedValueItem = PossibleValues.FirstOrDefault();
            }

            RaisePropertyChanged(nameof(SelectedValueItem));
        }

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            // HasChanged is set and the mandatory event raised before the view hears of the
            // change.
            HasChanged = true;
            RaiseUpdateMandatoryDependancyEvent();
            RaisePropertyChanged(propertyName);
        }

        internal void OnPropertyUpdated(ExpPropertyDefType? propertyType)
        {
            // Each of these three raises PropertyUpdated with a different member set, so the owner
            // can tell a type update, an obsolescence refresh and a nameplate refresh apart.
            PropertyUpdated?.Invoke(this, new PropertyUpdatedEventArgs { PropertyType = propertyType });
        }

        internal void RefreshObsolescence()
        {
            PropertyUpdated?.Invoke(this, new PropertyUpdatedEventArgs { IsObsolescence = true });
        }

        internal void RefreshNameplate()
        {
            PropertyUpdated?.Invoke(this, new PropertyUpdatedEventArgs { NeedToRefreshNameplate = true });
        }

        protected string GetLabel(string code)
        {
            return textService.GetString(code);
        }

        protected async Task<bool> AlertMessage(string message, string title, string okButton, string cancelButton)
        {
            // Resolves to true when the user picks the OK button.
            return await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(message, title, okButton, cancelButton);
        }

        protected void RaiseUpdateMandatoryDependancyEvent()
        {
            if (isMandatoryCondition)
            {
                MandatoryConditionUpdated?.Invoke(this, new MandatoryConditionUpdatedEventArgs { UpdatedPropertyCode = PropertyDef.PropertyDefCode });
            }
        }
    }
}
