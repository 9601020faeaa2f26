/*
 * Nameplate text property whose pick list shows each expertise code through its translated label,
 * while Code keeps the raw text that gets saved.
 */
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Localization;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.viewmodels.Devices.Nameplate.Properties;
using MvvmCross.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace dorvefen.viewmodels.Devices.Nameplate
{
    public class StringPropertyValueViewModel : DevicePropertyValueViewModel
    {
        public StringPropertyValueViewModel(ISettingsService settingsService)
        {
        }

        protected override void InitPossibleValues(IEnumerable<string> values)
        {
            PossibleValues.AddRange(values.Select(v => new ValueItem { Code = v, Value = expertiseLabelsService.GetString(v) }));
            // The default entry at index 0 is the blank choice, as in the base class.
            PossibleValues.Insert(0, default(ValueItem));
        }
    }
}
