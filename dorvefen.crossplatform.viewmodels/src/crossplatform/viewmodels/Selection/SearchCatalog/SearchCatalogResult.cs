/*
 * Output of the catalog search: the chosen value per property, starting empty, and a flag set when
 * nothing was chosen.
 */
using System.Collections.Generic;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.viewmodels.Selection.SearchCatalog
{
    public class SearchCatalogResult
    {
        public IDictionary<ExpPropertyDefType, CatalogProperty> Result { get; set; }
            = new Dictionary<ExpPropertyDefType, CatalogProperty>();

        public bool Cancelled { get; set; }
    }
}
