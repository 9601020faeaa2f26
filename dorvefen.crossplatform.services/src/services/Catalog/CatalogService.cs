using MvvmCross.Logging;
using MvvmCross.Plugin.File;
using Newtonsoft.Json;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Zip;
using dorvefen.crossplatform.core.Settings;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;

namespace dorvefen.services.Catalog
{
    public class CatalogService : ICatalogService, IService
    {
        private readonly IHttpRestService restService;
        private readonly ISettingsService settingsService;
        private readonly IMvxFileStore storageService;
        private readonly IZipService zipService;
        private readonly IMvxLog logger;

        private const string ApiName = "api/Catalog";
        private const string DatabaseFolder = "Catalog";

        readonly static object locker = new object();
        private readonly IDictionary<string, SQLiteConnection> catalogConnections = new Dictionary<string, SQLiteConnection>();

        public CatalogService(IHttpRestService restService,
            ISettingsService settingsService,
            IMvxFileStore storageService,
            IZipService zipService,
            IMvxLog logger)
        {
            this.restService = restService;
            this.settingsService = settingsService;
            this.storageService = storageService;
            this.logger = logger;
            this.zipService = zipService;
        }

        /// <summary>
        /// Check if the local cataloguedb is up to date
        /// </summary>
        /// <returns>true if the local catalogue db is up to date</returns>
        public bool IsUpToDate()
        {
            var globalSettings = this.settingsService.GetGlobalSettings();
            var webAppSettings = this.settingsService.GetWebAppSettings();

            // The date checks depend on the server date stored in the web app settings. The local
            // database counts as current only when the catalogue folder exists and the stored
            // download date equals that server date.
            return this.storageService.FolderExists(DatabaseFolder) && IsLastUpdateDateAvailable(globalSettings, webAppSettings) && AreUpdateDateEqual(globalSettings, webAppSettings);
        }

        /// <summary>
        /// Download the catalog archive and extract it
        /// </summary>
        /// <returns>true if the process ended without issues</returns>
        public async Task<bool> Download()
        {
            string savedFilePath = this.storageService.NativePath("catalog.zip");
            if (this.storageService.Exists(savedFilePath))
            {
                this.storageService.DeleteFile(savedFilePath);
            }

            var downloadResult = await this.restService.DownloadFile(ApiName, savedFilePath, true);

            //if problem with download file return false
            if (!downloadResult)
            {
                return false;
            }
            this.storageService.EnsureFolderExists(DatabaseFolder);

            // On failure the archive is left on disk and the download date is not recorded, so
            // IsUpToDate stays false. The next download deletes the old archive first.
            try
            {
                // Cached connections must be disposed before unzipping, so the extracted files can
                // overwrite the open database files and later queries reopen the new data. The
                // lock every query takes keeps lookups off the connections and files meanwhile.
                lock (locker)
                {
                    this.ResetConnections();
                    zipService.UnZip(savedFilePath, this.storageService.NativePath(DatabaseFolder), true);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error while unzipping downloaded sites");
                Error.Track(Error.Create(e));
                return false;
            }

            // delete the archive
            this.storageService.DeleteFile(savedFilePath);

            // The date is stored in the field for the active catalogue kind, and
            // AreUpdateDateEqual reads that same field. The two must stay in step or IsUpToDate
            // never turns true.
            var globalSettings = settingsService.GetGlobalSettings();
            var webAppSettings = this.settingsService.GetWebAppSettings();
            if(webAppSettings.IsBfsCatalog)
            {
                globalSettings.BfsCatalogLastDownload = webAppSettings.CatalogueLastUpdateDate;
            }
            else
            {
                globalSettings.CatalogueLastDownload = webAppSettings.CatalogueLastUpdateDate;
            }

            settingsService.SetGlobalSettings(globalSettings);

            return true;
        }

        /// <summary>
        /// Get the catalog properties that match the devicetypecode, propertyCode and value in parameter
        /// </summary>
        /// <param name="deviceTypeCode">Device type code concerns by the properties</param>
        /// <param name="propertyDefCode">catalog property code</param>
        /// <param name="propertyValue">catalog property value</param>
        public bool PropertyValueExists(string deviceTypeCode, string propertyDefCode, string propertyValue)
        {
            return Get(deviceTypeCode, propertyDefCode, propertyValue) != null;
        }

        /// <summary>
        /// Get the catalog property that match the devicetypecode, propertyCode and value in parameter
        /// </summary>
        /// <param name="deviceTypeCode">Device type code concerns by the properties</param>
        /// <param name="propertyDefCode">catalog property code</param>
        /// <param name="propertyValue">catalog property value</param>
        public CatalogProperty Get(string deviceTypeCode, string propertyDefCode, string propertyValue)
        {
            // The property code and value fill the first pair, so this checks for a row with
            // exactly that value. LIMIT 1 stops the scan at the first match.
            var catalogProperties = Get<CatalogProperty>(deviceTypeCode, "[Value], [Translation]", true, "LIMIT 1", propertyDefCode, propertyValue);

            return catalogProperties.FirstOrDefault();
        }

        /// <summary>
        /// Get the catalog properties that match the devicetypecode and the property with value
        /// </summary>
        /// <param name="deviceTypeCode">Device type code concerns by the properties</param>
        /// <param name="propertyCode">catalog property code</param>
        /// <param name="properties">catalog properties code and value</param>
        public Task<List<CatalogProperty>> Get(string deviceTypeCode,
            string propertyCode,
            IList<SearchProperty> properties)
        {
            return Task.Run(() =>
            {
                //Clone the list
                var searchProperties = new List<SearchProperty>(properties);
                // The requested property goes in first with no value, which matches
                // firstPropertyHasValue being false below, so its distinct values are listed and
                // filtered by the other properties.
                searchProperties.Insert(0, new SearchProperty(propertyCode));

                return this.Get<CatalogProperty>(deviceTypeCode, "DISTINCT Cat.Value AS Value, Cat.Translation as Translation", false, "ORDER BY Cat.Translation", FormatProperties(searchProperties));
            });
        }

        /// <summary>
        /// Get the device type catalog property for the properties provided in parameters
        /// </summary>
        /// <param name="deviceTypeCodes">List of device type code concerns by the properties</param>
        /// <param name="propertyCode">catalog property code</param>
        /// <param name="properties">list of property</param>
        public async Task<Dictionary<string, List<CatalogProperty>>> Get(List<string> deviceTypeCodes,
            string propertyCode,
            IList<SearchProperty> properties)
        {
            var catalogResults = new Dictionary<string, List<CatalogProperty>>();

            // Matches all the given devicetypecodes onto properties.
            foreach (var deviceTypeCode in deviceTypeCodes.Distinct())
            {
                var catalogValues = await Get(deviceTypeCode, propertyCode, properties);

                //if the catalog contains the device type code add it the list
                if (catalogValues.Any())
                {
                    catalogResults.Add(deviceTypeCode, catalogValues);
                }
            }

            return catalogResults;
        }

        /// <summary>
        /// Return the catalog properties from device type code and device properties for the first catalog match
        /// </summary>
        /// <param name="deviceTypeCode">device code type</param>
        /// <param name="properties">catalog property</param>
        /// <returns>catalog properties</returns>
        public Task<List<CatalogueItem>> GetDevicePropertiesForFirstMatch(string deviceTypeCode, IEnumerable<SearchProperty> properties)
        {
            return Task.Run(() =>
            {
                // Only the first matching reference is used. The caller gets every property row of
                // that one item, or an empty list when nothing matches.
                var reference = Get<StringValue>(deviceTypeCode, "Distinct Cat.Reference AS Value", true, "LIMIT 1", FormatProperties(properties)).FirstOrDefault();

                if(reference == null)
                {
                    return new List<CatalogueItem>();
                }

                return GetDevicePropertiesByRef(deviceTypeCode, reference.Value);
            });
        }

        /// <summary>
        ///  Return the list of device properties from list of device type code
        /// </summary>
        /// <param name="deviceTypeCodes">list of device type code</param>
        /// <param name="propertyValues">catalog properties</param>
        /// <returns>devices properties from catalog</returns>
        public async Task<Dictionary<string, List<CatalogueItem>>> GetDevicesProperties(IList<string> deviceTypeCodes, IList<SearchProperty> propertyValues)
        {
            return await GetDevicesProperties(deviceTypeCodes, propertyValues, false);
        }

        /// <summary>
        ///  Return the list of device properties from list of device type code
        /// </summary>
        /// <param name="deviceTypeCodes">list of device type code</param>
        /// <param name="propertyValues">catalog properties</param>
        /// <param name="searchInTranslation">search in the translation column with the given propertyValue</param>
        /// <returns>devices properties from catalog</returns>
        public async Task<Dictionary<string, List<CatalogueItem>>> GetDevicesProperties(IList<string> deviceTypeCodes, IList<SearchProperty> propertyValues, bool searchInTranslation)
        {
            var deviceTypeProperties = new Dictionary<string, List<CatalogueItem>>();

            // Each device type code is queried once. A failure for one type records an empty list
            // for it instead of stopping the other types.
            foreach (var deviceTypeCode in deviceTypeCodes.Distinct())
            {
                List<CatalogueItem> properties;

                try
                {
                    properties = await GetDeviceProperties(deviceTypeCode, propertyValues, searchInTranslation);
                }
                catch (Exception e)
                {
                    properties = new List<CatalogueItem>();

                    // Send an error with serializations info
                    SendGetDevicesPropertiesError(e, deviceTypeCode, propertyValues);
                    logger.Error(e, "Error while getting device properties - Device type : " + deviceTypeCode);

                    // Log the reason for the error
                    if (propertyValues != null)
                    {
                        foreach (var property in propertyValues)
                        {
                            logger.Error("Property : " + property.PropertyCode + " - Value : " + property.Value);
                        }
                    }
                }
                deviceTypeProperties.Add(deviceTypeCode, properties);
            }

            return deviceTypeProperties;
        }

        private void SendGetDevicesPropertiesError(Exception e, string deviceTypeCode, IEnumerable<SearchProperty> searchProperties)
        {
            var error = Error.Create(e);

            error = Error.WithParameter(error, "Device type code", deviceTypeCode);
            var serializedProperties = string.Empty;
            // Serialization errors are swallowed so the error report is still sent, with an empty
            // attachment.
            try
            {
                serializedProperties = JsonConvert.SerializeObject(searchProperties);
            }
            catch { }
            error = Error.WithAttachment(error, "SearchProperties.json", serializedProperties);

            Error.Track(error);
        }

        /// <summary>
        /// Return the catalog properties from device type code and device property
        /// </summary>
        /// <param name="deviceTypeCode">device code type</param>
        /// <param name="properties">catalog properties</param>
        /// <returns>catalog properties</returns>
        public Task<List<CatalogueItem>> GetDeviceProperties(string deviceTypeCode, IEnumerable<SearchProperty> properties)
        {
            return GetDeviceProperties(deviceTypeCode, properties, false);
        }

        /// <summary>
        /// Return the catalog properties from device type code and device property
        /// </summary>
        /// <param name="deviceTypeCode">device code type</param>
        /// <param name="properties">catalog properties</param>
        /// <param name="searchInTranslation">search in the translation field for the query</param>
        /// <returns>catalog properties</returns>
        public Task<List<CatalogueItem>> GetDeviceProperties(string deviceTypeCode, IEnumerable<SearchProperty> properties, bool searchInTranslation)
        {
            return Task.Run(() =>
            {
                // An empty final clause means every matching reference is returned, and each one
                // then costs a separate query in GetDevicePropertiesByRef.
                var references = Get<StringValue>(deviceTypeCode, "Distinct Cat.Reference AS Value", true, string.Empty, searchInTranslation, FormatProperties(properties));

                return GetDevicePropertiesByRef(deviceTypeCode, references);
            });
        }

        public List<string> GetReferences(string deviceTypeCode, IEnumerable<SearchProperty> properties, int? limit = null)
        {
            // The limit is appended as raw SQL text, and a null limit leaves the query unbounded.
            return Get<StringValue>(deviceTypeCode, "Distinct Cat.Reference AS Value", true, limit.HasValue ? $"limit {limit.Value}" : string.Empty, FormatProperties(properties)).Select((x) => x.Value).ToList();
        }

        /// <summary>
        /// Return the catalog properties that match the device type and reference
        /// </summary>
        /// <param name="deviceTypeCode">device type code</param>
        /// <param name="reference">catalog reference</param>
        /// <returns>catalog properties</returns>
        public List<CatalogueItem> GetDevicePropertiesByRef(string deviceTypeCode, string reference)
        {
            lock (locker)
            {
                try
                {
                    // This takes the same lock again when called from inside the Task.Run bodies,
                    // which is fine because C# locks are reentrant on the same thread.
                    return this.GetCustomConnection(deviceTypeCode).Table<CatalogueItem>().Where(e => e.Reference == reference).Distinct().ToList();
                }
                catch (Exception e)
                {
                    logger.Warn(e, $"Error while trying to get device property for the devicetype code {deviceTypeCode} and reference {reference}");
                    Error.Track(Error.WithParameter(Error.WithParameter(Error.Create(e), "Device type code", deviceTypeCode), "Reference", reference));

                    return new List<CatalogueItem>();
                }
            }
        }

        /// <summary>
        /// Verify if the properties match the device types and returns the device types that validate
        /// </summary>
        /// <param name="deviceTypes">devicetypes</param>
        /// <param name="properties">catalog properties</param>
        /// <returns>validated device types</returns>
        public async Task<List<string>> VerifyIfDevicesTypesContains(List<string> deviceTypes, IEnumerable<SearchProperty> properties)
        {
            var validDeviceTypes = new List<string>();

            // Duplicates are not removed here, so a device type given twice and matching appears
            // twice in the result.
            foreach (var deviceType in deviceTypes)
            {
                try
                {
                    if (await this.VerifyIfDeviceTypeContains(deviceType, properties))
                    {
                        validDeviceTypes.Add(deviceType);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Error while verify properties for the devicetype code " + deviceType);
                    Error.Track(Error.WithParameter(Error.Create(e), "Device type code", deviceType));
                }
            }

            return validDeviceTypes;
        }

        /// <summary>
        /// This is only called after IsLastUpdateDateAvailable has passed, which is why neither
        /// settings object is null-checked here.
        /// </summary>
        private static bool AreUpdateDateEqual(GlobalSettingsModel globalSettings, WebAppSettingsModel webAppSettings)
        {
            return (webAppSettings.IsBfsCatalog ? globalSettings.BfsCatalogLastDownload : globalSettings.CatalogueLastDownload) == webAppSettings.CatalogueLastUpdateDate;
        }

        private static bool IsLastUpdateDateAvailable(GlobalSettingsModel globalSettings, WebAppSettingsModel webAppSettings)
        {
            // Without a server update date the catalogue is never considered up to date, which
            // forces a download.
            if (webAppSettings == null || webAppSettings.CatalogueLastUpdateDate == null)
            {
                return false;
            }

            if (webAppSettings.IsBfsCatalog)
            {
                return globalSettings?.BfsCatalogLastDownload != null;
            }

            return globalSettings?.CatalogueLastDownload != null;
        }

        /// <summary>
        /// Return the catalog properties that match the device type and reference
        /// </summary>
        /// <param name="deviceTypeCode">device type code</param>
        /// <param name="references">catalog references</param>
        /// <returns>catalog properties</returns>
        private List<CatalogueItem> GetDevicePropertiesByRef(string deviceTypeCode, IEnumerable<StringValue> references)
        {
            var catalogPropertyResult = new List<CatalogueItem>();

            if (!references.Any())
            {
                return catalogPropertyResult;
            }

            foreach (var item in references)
            {
                // A null item gives a null reference, which matches no rows and adds nothing.
                catalogPropertyResult.AddRange(this.GetDevicePropertiesByRef(deviceTypeCode, item?.Value));
            }

            return catalogPropertyResult;
        }

        private SQLiteConnection GetCustomConnection(string deviceTypeCode)
        {
            if (this.catalogConnections.TryGetValue(deviceTypeCode, out var existingConnection))
            {
                return existingConnection;
            }
            else
            {
                this.storageService.EnsureFolderExists(DatabaseFolder);

                var databasePath = Path.Combine(DatabaseFolder, $"ib2diag.{deviceTypeCode}.sql");

                // One connection per device type database is cached until the next download.
                // FullMutex and a five-minute busy timeout let it wait on a locked file instead of
                // failing at once.
                var newConnection = new SQLiteConnection(this.storageService.NativePath(databasePath), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true) { BusyTimeout = new TimeSpan(0, 0, 5, 0) };
                // Creating the table on open means a database file that is missing gives empty
                // results rather than an error.
                newConnection.CreateTable<CatalogueItem>();

                this.catalogConnections.Add(deviceTypeCode, newConnection);

                return newConnection;
            }
        }

        private void ResetConnections()
        {
            foreach (var item in this.catalogConnections)
            {
                item.Value.Dispose();
            }
            this.catalogConnections.Clear();
        }

        /// <summary>
        /// Verify if the device type exists with the properties
        /// </summary>
        /// <param name="deviceTypeCode">devicetype code</param>
        /// <param name="properties">catalog properties</param>
        /// <returns>True if the devicetype contains the catalog properties</returns>
        private Task<bool> VerifyIfDeviceTypeContains(string deviceTypeCode, IEnumerable<SearchProperty> properties)
        {
            return Task.Run(() =>
            {
                // The select computes count(*) > 0, so one row always comes back when the query
                // runs. An empty list only happens when Get caught an error, and that counts as
                // false.
                var value = this.Get<BooleanValue>(deviceTypeCode, "(count(*) > 0) as Value", true, string.Empty, FormatProperties(properties));

                return value.Any() && value.First().Value;
            });
        }

        /// <summary>
        /// This overload always searches the Value column.
        /// </summary>
        private List<T> Get<T>(string deviceTypeCode, string select, bool firstPropertyHasValue, string finalClause, params string[] properties) where T : new()
        {
            return this.Get<T>(deviceTypeCode, select, firstPropertyHasValue, finalClause, false, properties);
        }

        /// <summary>
        /// Get results from the formatted sql query using the parameter values provided for filtering
        /// </summary>
        /// <typeparam name="T">return type</typeparam>
        /// <param name="deviceTypeCode">device type code</param>
        /// <param name="select">the select query section</param>
        /// <param name="firstPropertyHasValue">Whether the first property has a value to filter against</param>
        /// <param name="finalClause">Any clause to run after query definition</param>
        /// <param name="searchInTranslation">search in the translation column instead of the value column</param>
        /// <param name="properties">parameterised queries (property value)</param>
        private List<T> Get<T>(string deviceTypeCode, string select, bool firstPropertyHasValue, string finalClause, bool searchInTranslation, params string[] properties) where T : new()
        {
            // One static lock guards every query and the shared connection dictionary, so lookups
            // run one at a time even though callers use Task.Run.
            lock (locker)
            {
                try
                {
                    var connection = this.GetCustomConnection(deviceTypeCode);
                    int numberOfParameters = properties.Count();
                    // Parameters are flattened (code, value) pairs, so an odd count means the
                    // first pair has only a code and no value. Example: 5 parameters give 3 pairs,
                    // the first with code only; 6 parameters give 3 full pairs.
                    int numberOfParameterPairs = numberOfParameters % 2 == 0 ? numberOfParameters / 2 : (numberOfParameters / 2) + 1;
                    string propertyToSearch = searchInTranslation ? "Translation" : "Value";
                    var query = ConstructCatalogItemQuery(
                        select,
                        connection,
                        firstPropertyHasValue,
                        numberOfParameterPairs,
                        propertyToSearch,
                        finalClause);

                    return connection.Query<T>(query, properties).ToList();
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Error while getting \"{select}\" the devicetype code {deviceTypeCode}");
                    Error.Track(Error.WithParameter(Error.WithParameter(Error.Create(e), "SQL select attribute", select), "Device type code", deviceTypeCode));

                    return new List<T>();
                }
            }
        }

        /// <summary>
        /// Null codes and values are dropped, which shifts later parameters. A SearchProperty with
        /// a null Value counts as a code-only pair, and that lines up with the placeholders only
        /// when it comes first and firstPropertyHasValue is false.
        /// </summary>
        private static string[] FormatProperties(IEnumerable<SearchProperty> properties)
        {
            return properties
                .Select(p => new List<string> { p.PropertyCode, p.Value })
                .SelectMany(p => p)
                .Where(s => s != null)
                .ToArray();
        }

        /// <summary>
        /// builds the query select part of the property query
        /// </summary>
        private static string ConstructCatalogItemQuery(
            string selectContent,
            SQLiteConnection connection,
            bool firstPropertyHasValue,
            int numberOfParameterPairs,
            string propertyToSearch,
            string finalClause)
        {
            var queryBuilder = new StringBuilder($"SELECT {selectContent} FROM {connection.GetMapping<CatalogueItem>().TableName} Cat");
            // Each pair after the first adds one self-join on Reference, so every extra pair
            // narrows the result to references that also carry that property code and value.
            for (int i = 1; i < numberOfParameterPairs; i++)
            {
                queryBuilder.Append($" INNER JOIN {connection.GetMapping<CatalogueItem>().TableName} CatProperty{i} ON Cat.Reference = CatProperty{i}.Reference");
            }

            // With no parameters there is no WHERE clause at all, so the query reads every row of
            // the table.
            if (numberOfParameterPairs > 0)
            {
                queryBuilder.Append(" WHERE Cat.[PropertyDefCode] = ?");

                // Without a first value, Cat is filtered by property code only, so the select
                // returns every value of that property among references that match the later
                // pairs.
                if (firstPropertyHasValue)
                {
                    queryBuilder.Append(" AND Cat.[" + propertyToSearch + "] = ?");
                }
            }

            for (int i = 1; i < numberOfParameterPairs; i++)
            {
                // Pair i matches alias CatProperty{i}, so the ? placeholders must keep the same
                // order as the flattened parameter array: first code, optional first value, then
                // code and value for each later pair.
                queryBuilder.Append($" AND CatProperty{i}.[PropertyDefCode] = ? AND CatProperty{i}.[{propertyToSearch}] = ? ");
            }

            if (!string.IsNullOrWhiteSpace(finalClause))
            {
                queryBuilder.Append($" {finalClause}");
            }

            return queryBuilder.ToString();
        }
    }
}
