/*
 * Walks through the requested properties one at a time, letting the user pick each one's value
 * from the catalog, and returns all picks to the caller. A shared enumerator holds the current
 * property. GetSearchResults loads that property's values once, narrowed by the device types and
 * the values already known, and shows those matching the typed prefix. A pick is recorded in both
 * the result and the parameter's dependency list, then other properties with only one possible
 * value are auto-filled. After that the enumerator moves to the next property needing a choice, or
 * the screen closes. Because picks join the dependency list, every later catalog query is narrowed
 * by them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Logging;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.viewmodels;

namespace dorvefen.crossplatform.viewmodels.Selection.SearchCatalog
{
    public class SearchCatalogViewModel
        : SelectionViewModel<CatalogProperty, SearchCatalogParameter, SearchCatalogResult>
    {
        private readonly ICatalogService catalogService;
        /// <summary>
        /// Cache of values for the current property; null means the next search loads it from the
        /// catalog. It is cleared when moving to another property.
        /// </summary>
        private IEnumerable<CatalogProperty> catalogueProperties;

        private ExpPropertyDefType currentProperty;
        private SearchCatalogResult result;
        /// <summary>
        /// Shared by Initialize and HasNextPropertyToSet. Nothing resets it, so properties it moves
        /// past are never offered again.
        /// </summary>
        private IEnumerator<ExpPropertyDefType> propertyToSetEnumerator;

        public SearchCatalogViewModel(ICatalogService catalogService)
        {
            this.catalogService = catalogService;

        }

        public override Task Initialize()
        {
            // Positions on the first property before base.Initialize runs, because that starts the
            // first search, which reads currentProperty and filterValue. The field is set
            // directly, bypassing the FilterValue setter and the extra search it would start. An
            // empty PropertiesToSet leaves currentProperty at its default.
            result = new SearchCatalogResult();
            propertyToSetEnumerator = parameter.PropertiesToSet.GetEnumerator();
            filterValue = parameter.InitialValue;
            if (propertyToSetEnumerator.MoveNext())
            {
                currentProperty = propertyToSetEnumerator.Current;
            }

            return base.Initialize();
        }

        /// <summary>
        /// The placeholder is the label of the current property's code, so it changes each time the
        /// enumerator advances.
        /// </summary>
        public override string SearchFieldPlaceholder => expertiseLabelsService.GetString(expertiseService.Expertise.GetPropertyDefCodeByType(currentProperty));

        public override string NoResultLabel => GetLabel("mobile.view.filterviewmodel.NoResults");

        public override string NoValuesLabel => GetLabel("mobile.view.filterviewmodel.NoValuesAvailable");

        public override async Task Close()
        {
            // Cancelled is derived from the result rather than from how the screen closed. Closing
            // with no recorded value reports cancelled, and a single auto-filled value is enough
            // to report not cancelled.
            result.Cancelled = !result.Result.Any();
            await navigationService.Close(this, result);
        }

        protected override Task<List<SelectionItemViewModel<CatalogProperty>>> GetSearchResults()
        {
            return Task.Run(async () =>
            {
                 // The catalog is queried only while the cache is empty, so further typing filters
                 // in memory. The device codes and dependency list are passed as new lists built
                 // at call time.
                 if (catalogueProperties == null)
                 {
                     var availableProperties = await catalogService.Get(parameter.DeviceTypeCodes.ToList(),
                         expertiseService.Expertise.GetPropertyDefCodeByType(currentProperty),
                         parameter.DependencyProperties.ToList());

                     catalogueProperties =
                         availableProperties.SelectMany(x => x.Value).Distinct();
                 }

                // Matching is a case-insensitive prefix test using the invariant culture: filter
                // "ab" keeps "Abc" but not "Cab", and an empty filter keeps everything. Results
                // are sorted by label.
                var displayedItems = catalogueProperties
                    .Where(y => y.Translation.StartsWith(filterValue, true,
                        System.Globalization.CultureInfo.InvariantCulture)).Select(x => new SelectionItemViewModel<CatalogProperty>()
                        {
                            Item = x,
                            DisplayedLabel = x.Translation
                        })
                    .OrderBy(x => x.DisplayedLabel).ToList();

                // With no match, SearchEnabled becomes false, and the base then reports no values.
                SearchEnabled = displayedItems.Any();

                 return displayedItems;

            });
        }

        /// <summary>
        /// The getter always returns null, so no item shows as selected. The setter replaces the
        /// base behaviour, which closes at once; here the screen closes only when nothing is left
        /// to set.
        /// </summary>
        public override SelectionItemViewModel<CatalogProperty> SelectedValue
        {
            get
            {
                return null;
            }
            set
            {
                SetSelectedValue(currentProperty, value.Item);
                AutoFillOtherValues();
            }
        }

        /// <summary>
        /// Every unset property is checked, not only those after the current one; properties with
        /// exactly one possible value under the current dependencies are filled in automatically.
        /// If this fails, the failure is logged and the screen closes with what was chosen.
        /// </summary>
        private void AutoFillOtherValues()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Goes over the requested properties in their original order. Each auto-filled
                    // value joins the dependency list at once, so properties later in the loop are
                    // queried with it.
                    foreach (var propertyToSet in parameter.PropertiesToSet)
                    {
                        var currentPropertyCode = expertiseService.Expertise.GetPropertyDefCodeByType(propertyToSet);
                        var currentValue = parameter.DependencyProperties.FirstOrDefault(x => x.PropertyCode == currentPropertyCode);

                        if (currentValue != null)
                        {
                            continue;
                        }

                        var cataloguePropertyValues = await GetPossibleValues(currentPropertyCode);


                        // A property with several possible values, or none, is left unset here.
                        if (cataloguePropertyValues.Count() == 1)
                        {
                            SetSelectedValue(propertyToSet, cataloguePropertyValues.First());
                        }

                    }
                    // Called after the loop so that auto-filled values are already known when
                    // deciding what still needs a choice.
                    var hasNextPropertyToSet = await HasNextPropertyToSet();

                    if (!hasNextPropertyToSet)
                    {
                        await Close();
                    }
                    else
                    {
                        // Dropping the cache and values, then clearing the filter, makes the base
                        // start a new search for the new current property unless a search is
                        // already running.
                        catalogueProperties = null;
                        Values.Clear();
                        ResetFilter();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Search catalog - auto fill failed");
                    await Close();
                }
            });
        }

        private void SetSelectedValue(ExpPropertyDefType propertyToSet, CatalogProperty value)
        {
            // A second pick for the same property, made while the first one's auto-fill still
            // runs, replaces its result.
            result.Result[propertyToSet] = value;
            // Updates the existing entry for this code in place, or appends one, so no second
            // entry is added for a code already listed. For example, picking X for a listed code
            // overwrites that entry's value with X's value.
            var currentPropertyCode = expertiseService.Expertise.GetPropertyDefCodeByType(propertyToSet);
            var currentValue = parameter.DependencyProperties.FirstOrDefault(x => x.PropertyCode == currentPropertyCode);

            if (currentValue != null)
            {
                currentValue.Value = value.Value;
                return;
            }

            parameter.DependencyProperties.Add(new SearchProperty()
            {
                PropertyCode = currentPropertyCode,
                Value = value.Value
            });
        }

        private async Task<bool> HasNextPropertyToSet()
        {
            // Skips properties that already have a value or have no catalog values. The first
            // remaining one becomes current and true is returned; running out returns false and
            // leaves currentProperty on the last one tried.
            while (propertyToSetEnumerator.MoveNext())
            {
                currentProperty = propertyToSetEnumerator.Current;
                var currentPropertyCode = expertiseService.Expertise.GetPropertyDefCodeByType(currentProperty);

                var currentValue = parameter.DependencyProperties.FirstOrDefault(x => x.PropertyCode == currentPropertyCode);

                if (currentValue == null)
                {
                    var cataloguePropertyValues = await GetPossibleValues(currentPropertyCode);
                    if (cataloguePropertyValues.Any())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private async Task<IEnumerable<CatalogProperty>> GetPossibleValues(string currentPropertyCode)
        {
            var availableProperties = await catalogService.Get(parameter.DeviceTypeCodes.ToList(), currentPropertyCode,
                parameter.DependencyProperties.ToList());
            // Merges the values from every entry of the returned dictionary and removes duplicates
            // using CatalogProperty's own equality.
            return availableProperties.SelectMany(x => x.Value).Distinct();
        }
    }
}
