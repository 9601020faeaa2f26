using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using MvvmCross.Logging;
using dorvefen.viewmodels;
using dorvefen.crossplatform.core.Api;

namespace dorvefen.crossplatform.viewmodels.Selection
{
    /// <summary>
    /// Provides filtering and selection mechanics.
    /// ParamterType refers to ViewModel parameter.
    /// ResultType refers to ViewModel result returned to previous ViewModel
    /// TypeOfObjectToSelect refers to type of object used to be selected (created for sample in other viewmodel). This object type can be change if some properties needs to be added/filled for this selection (for example a CountryId that can be filled from elsewhere in code, ...)
    /// </summary>
    public abstract class SelectionViewModel<TypeOfObjectToSelect, ParameterType, ResultType> : ExtendViewModel<ParameterType, ResultType>
    {
        /// <summary>
        /// Written directly by subclasses when they must change the filter without triggering a
        /// search; the FilterValue setter is the path that refreshes results.
        /// </summary>
        protected string filterValue = string.Empty;
        protected bool updateInProgress = false;
        private SelectionItemViewModel<TypeOfObjectToSelect> selectedValue;

        protected SelectionViewModel()
        {

        }

        public virtual bool SearchEnabled { get; protected set; } = true;

        public virtual bool InProgress
        {
            get => updateInProgress;
            set => SetProperty(ref updateInProgress, value);
        }

        public virtual IList<SelectionItemViewModel<TypeOfObjectToSelect>> Values { get; protected set; }
        = new List<SelectionItemViewModel<TypeOfObjectToSelect>>();

        /// <summary>
        /// Each change starts a refresh unless one is already running; the running loop rereads
        /// filterValue, so the latest text is still searched.
        /// </summary>
        public virtual string FilterValue
        {
            get => filterValue;
            set
            {
                SetProperty(ref filterValue, value);

                // The placeholder only shows on an empty field, so it is refreshed when the text
                // is cleared, in case the label it depends on has changed.
                if (string.IsNullOrWhiteSpace(value))
                {
                    RaisePropertyChanged(() => SearchFieldPlaceholder);
                }

                if (!updateInProgress)
                {
                    UpdateValues();
                }
            }
        }

        /// <summary>
        /// Picking a value ends the screen at once: the setter stores the item and then calls Close
        /// without awaiting it.
        /// </summary>
        public virtual SelectionItemViewModel<TypeOfObjectToSelect> SelectedValue
        {
            get => selectedValue;
            set
            {
                selectedValue = value;
                Close();
            }
        }

        public abstract string SearchFieldPlaceholder { get; }

        public abstract string NoValuesLabel { get; }

        public abstract string NoResultLabel { get; }

        public bool HasValues
        {
            get
            {
                return hasValues;
            }
            private set
            {
                SetProperty(ref hasValues, value);
            }
        }

        public override Task Initialize()
        {
            UpdateValues();

            return base.Initialize();
        }

        public virtual void ResetFilter()
        {
            FilterValue = string.Empty;
        }

        protected override Task CloseExecute()
        {
            return Close();
        }

        protected abstract Task<List<SelectionItemViewModel<TypeOfObjectToSelect>>> GetSearchResults();

        public abstract Task Close();

        private bool hasValues = true;
        private string lastUpdate = string.Empty;
        /// <summary>
        /// Runs in the background and returns before results arrive. InProgress is set before the
        /// search starts, so a change made meanwhile does not start a second loop. The loop repeats
        /// while the filter changed during a search, so typing "ab" fast while "a" is loading gives
        /// a second pass for "ab". A failed search is logged and ends the loop, so the next change
        /// searches again.
        /// </summary>
        protected virtual void UpdateValues()
        {
            InProgress = true;

            Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        lastUpdate = filterValue;

                        var newSearchValues = await GetSearchResults();

                        Values = newSearchValues.ToList();

                        await RaisePropertyChanged(() => Values);

                        // The list counts as empty when search is disabled, even if Values holds
                        // items.
                        HasValues = Values != null && Values.Any() && SearchEnabled;
                    }
                    while (!lastUpdate.Equals(filterValue));
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Selection - search failed");
                }

                InProgress = false;

                await RaisePropertyChanged(() => SearchEnabled);
            });
        }
    }
}
