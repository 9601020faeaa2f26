using System.Collections.Generic;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;

namespace dorvefen.crossplatform.core.Interfaces.Catalogue
{
    /// <summary>
    /// Catalogue lookups for device types and their property values, backed by a local cache that
    /// Download refreshes from the web service.
    /// </summary>
    public interface ICatalogService : IService
    {
        bool IsUpToDate();
        Task<bool> Download();
        /// <summary>
        /// Checks one value of one property for one device type against the catalogue.
        /// </summary>
        bool PropertyValueExists(string deviceTypeCode, string propertyDefCode, string propertyValue);

        /// <summary>
        /// Get List of devices types from a list of properties
        /// </summary>
        /// <param name="deviceTypes">List of devicesTypes </param>
        /// <param name="properties">list of properties(pair of PropertyDefCode and PropertyValueDefCode)</param>
        /// <returns>configured list of codes of devices types </returns>
        Task<List<string>> VerifyIfDevicesTypesContains(List<string> deviceTypes, IEnumerable<SearchProperty> properties);

        /// <summary>
        /// Get PropertyValueDef object from DB Cache
        /// </summary>
        /// <param name="deviceTypeCode">Type of target device</param>
        /// <param name="propertyDefCode">Type of property</param>
        /// <param name="propertyValue">Code of the value of the property</param>
        /// <returns>PropertyValue</returns>
        CatalogProperty Get(string deviceTypeCode, string propertyDefCode, string propertyValue);

        /// <summary>
        /// Search for property value
        /// </summary>
        /// <param name="deviceTypeCode">Device's type code</param>
        /// <param name="propertyCode">Property's code</param>
        /// <param name="properties">DevectsTypesProperty list with properties value</param>
        /// <returns>list of catalog properties</returns>
        Task<List<CatalogProperty>> Get(string deviceTypeCode, string propertyCode, IList<SearchProperty> properties);

        /// <summary>
        /// Get PropertyValueDef object from DB Cache
        /// </summary>
        /// <param name="deviceTypeCodes">Type of targets device</param>
        /// <param name="propertyCode">Type of property</param>
        /// <param name="properties">Code of the value of the property</param>
        /// <returns>PropertyValue</returns>
        Task<Dictionary<string, List<CatalogProperty>>> Get(List<string> deviceTypeCodes, string propertyCode, IList<SearchProperty> properties);

        /// <summary>
        /// Get references
        /// </summary>
        /// <param name="deviceTypeCode">device's code type</param>
        /// <param name="properties">list of properties</param>
        /// <returns>list of found references</returns>
        List<string> GetReferences(string deviceTypeCode, IEnumerable<SearchProperty> properties, int? limit = null);

        /// <summary>
        /// Get device properties from cache
        /// </summary>
        /// <param name="deviceTypeCodes">Type of targets device</param>
        /// <param name="propertyValues">List of property values</param>
        /// <returns>device/properties linked from DB Cache</returns>
        Task<Dictionary<string, List<CatalogueItem>>> GetDevicesProperties(IList<string> deviceTypeCodes, IList<SearchProperty> propertyValues);
        /// <summary>
        /// When searchInTranslation is true, matching also looks at translated labels.
        /// </summary>
        Task<Dictionary<string, List<CatalogueItem>>> GetDevicesProperties(IList<string> deviceTypeCodes, IList<SearchProperty> propertyValues, bool searchInTranslation);
        Task<List<CatalogueItem>> GetDeviceProperties(string deviceTypeCode, IEnumerable<SearchProperty> properties, bool searchInTranslation);
        Task<List<CatalogueItem>> GetDeviceProperties(string deviceTypeCode, IEnumerable<SearchProperty> properties);

        /// <summary>
        /// Looks up catalogue items by a single reference instead of by property filters.
        /// </summary>
        List<CatalogueItem> GetDevicePropertiesByRef(string deviceTypeCode, string reference);
        /// <summary>
        /// Returns the items for the first match only, not for every match.
        /// </summary>
        Task<List<CatalogueItem>> GetDevicePropertiesForFirstMatch(string deviceTypeCode, IEnumerable<SearchProperty> properties);
    }
}
