/*
 * Input for the catalog search: the starting filter text, device type codes, the properties to
 * fill in order, and known property values, which the search screen appends to.
 */
using System.Collections.Generic;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.viewmodels.Selection.SearchCatalog
{
    public class SearchCatalogParameter
    {
        public string InitialValue { get; set; }
        public IEnumerable<string> DeviceTypeCodes { get; set; }

        public IEnumerable<ExpPropertyDefType> PropertiesToSet { get; set; }

        public IList<SearchProperty>  DependencyProperties { get; set; }
    }
}
