/*
 * Turns text recognized from a device label into a catalog match and returns it to the calling
 * screen. OnTextDetected joins the recognized strings and runs them through the regex helper.
 * SearchInCatalog maps the detected range, sub-range, SKU and breaking-capacity codes to expertise
 * search properties and queries the catalog for each candidate device type in the navigation
 * parameter. It then returns the only match, or asks the user to pick a device type. The Working
 * flag drops new text while an analysis runs and stays set once a result closes the screen, and
 * UpdateStatus shows the user each stage.
 */
using dorvefen.crossplatform.core.AssetInformationReader;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using dorvefen.crossplatform.core.Interfaces.Catalogue;
using MvvmCross;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace dorvefen.crossplatform.viewmodels.AssetInformationReader
{
    public class AssetDetectionViewModel : ExtendViewModel<AssetDetectionParameters, AssetDetectionItem>
    {
        private readonly ICatalogService catalogService;
        private readonly IProductInformationRegexHelper productInformationRegexHelper;
        /// <summary>
        /// Set when an analysis starts and cleared only when it ends without an item, so detections
        /// arriving after a successful match are ignored.
        /// </summary>
        public bool Working { get; private set; }
        private string detectionStatus;
        public string DetectionStatus
        {
            get => detectionStatus;
            set => SetProperty(ref detectionStatus, value);
        }

        public string LblCancel => GetLabel("mobile.dialog.cancel");

        // This constant contains the maximum number of tolerated devices in the DC. It is used to show an error message if there are too many results for the OCR
        private const int LimitToleratedDeviceType = 4;

        public AssetDetectionViewModel(ICatalogService catalogService, IProductInformationRegexHelper productInformationRegexHelper) : base()
        {
            this.catalogService = catalogService;
            this.productInformationRegexHelper = productInformationRegexHelper;
        }

        public override async Task Initialize()
        {
            await base.Initialize();
        }

        public async Task OnTextDetected(List<string> values)
        {
            // A call made while an earlier one is still being processed returns at once, so
            // analyses never overlap.
            if (Working)
            {
                return;
            }
            Working = true;

            AssetDetectionItem detectedItem = null;

            try
            {
                // All strings become one input separated by spaces, for example ["ABC", "123"]
                // becomes "ABC 123".
                var results = productInformationRegexHelper.Analyze(new[] { string.Join(' ', values) });
                if (results.Any())
                {
                    detectedItem = await SearchInCatalog(results);
                }
            }
            catch (Exception e)
            {
                // Failures in analysis or catalog search are tracked and swallowed, and
                // detectedItem stays null, so the finally block resets Working and detection can
                // continue.
                Error.Track(e.Create());
            }
            finally
            {
                // On success, Working is left true while the screen closes with the item, so
                // further detection events are ignored.
                if (detectedItem != null)
                {
                    await navigationService.Close(this, detectedItem);
                }
                else
                {
                    Working = false;
                }
            }
        }

        public void UpdateStatus(AssetDetectionStatus status)
        {
            // The enum name forms the label key, so Searching reads
            // "mobile.view.AssetDetection.Searching".
            DetectionStatus = GetLabel($"mobile.view.AssetDetection.{status}");
        }

        public void ShowTranslatedToast(string message)
        {
            TranslateShowToast(message, TimeSpan.FromSeconds(8));
        }

        private async Task<AssetDetectionItem> SearchInCatalog(List<dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResult> productInformationResults)
        {
            UpdateStatus(AssetDetectionStatus.Searching);

            // Reached only with a non-empty list. If every result is a range code there is nothing
            // specific enough to search on, so detection fails.
            if (productInformationResults.All(p => p.Type == core.AssetInformationReader.RegexModels.ProductInformationResultType.RANGE))
            {
                UpdateStatus(AssetDetectionStatus.Error);
                return null;
            }

            // Mapping is RANGE to RANGE, SUB_RANGE to TYPE, SKU to REFERENCE and BREAKING_CAPACITY
            // to BREAKING_CAPACITY, using only the first result of each type. The serial number is
            // never a search criterion.
            var searchProperties = new List<SearchProperty>();
            AddToSearchProperties(searchProperties, ExpPropertyDefType.RANGE, GetDetectedPropertyCodeByType(productInformationResults, dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResultType.RANGE));
            AddToSearchProperties(searchProperties, ExpPropertyDefType.TYPE, GetDetectedPropertyCodeByType(productInformationResults, dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResultType.SUB_RANGE));
            AddToSearchProperties(searchProperties, ExpPropertyDefType.REFERENCE, GetDetectedPropertyCodeByType(productInformationResults, dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResultType.SKU));
            AddToSearchProperties(searchProperties, ExpPropertyDefType.BREAKING_CAPACITY, GetDetectedPropertyCodeByType(productInformationResults, dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResultType.BREAKING_CAPACITY));


            // If we have no search parameters besides the serial number we can't search anything
            if (!searchProperties.Any())
            {
                UpdateStatus(AssetDetectionStatus.Error);
                return null;
            }

            // A detected breaking capacity narrows the search to one device type; otherwise up to
            // LimitToleratedDeviceType (4) types are allowed.
            var limit = productInformationResults.Any(v => v.Type == dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResultType.BREAKING_CAPACITY) ? 1 : LimitToleratedDeviceType;

            var referencesByDeviceTypes = new Dictionary<string, List<string>>();
            // Querying stops once limit + 1 device types have matches, which is enough to know the
            // limit was exceeded. With limit 4, the loop stops at the fifth matching type and
            // skips the rest of AvailableChilds.
            for (int i = 0; i < parameter.AvailableChilds.Count &&  referencesByDeviceTypes.Count < limit + 1; i++)
            {
                var deviceType = parameter.AvailableChilds[i];
                // Asking for at most two references is enough to tell one match from several,
                // which CreateFromMultipleResponses relies on.
                var references = catalogService.GetReferences(deviceType, searchProperties, limit: 2);
                if (references.Any())
                {
                    referencesByDeviceTypes.Add(deviceType, references);
                }
            }

            // The check uses the constant, not limit. With a breaking capacity the loop stops at
            // two matching types, which passes here and leads to the choice dialog. Without one,
            // five matching types show the too-many toast, while zero matches fail silently.
            if (referencesByDeviceTypes.Count > LimitToleratedDeviceType || referencesByDeviceTypes.Count == 0)
            {
                if (referencesByDeviceTypes.Count > LimitToleratedDeviceType)
                {
                    ShowToast(GetLabel("mobile.view.AssetDetection.TooManyMatches"));
                }

                UpdateStatus(AssetDetectionStatus.Error);
                return null;
            }

            UpdateStatus(AssetDetectionStatus.Completed);

            // Null when no serial number was detected; it is passed on unchanged.
            var serialNumber = GetDetectedPropertyCodeByType(productInformationResults, dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResultType.SERIAL_NUMBER);

            if (referencesByDeviceTypes.Count == 1)
            {
                return CreateSingleItem(serialNumber, referencesByDeviceTypes);
            }
            else
            {
                // The returned index refers to the Keys list built here. The dictionary is not
                // modified in between, so ElementAt yields the same key. A negative index means
                // the user cancelled.
                var chosenIndex = await AskForDeviceType(referencesByDeviceTypes.Keys.ToList());
                if (chosenIndex >= 0)
                {
                    var deviceType = referencesByDeviceTypes.Keys.ElementAt(chosenIndex);
                    return CreateFromMultipleResponses(serialNumber, searchProperties, referencesByDeviceTypes[deviceType], deviceType);
                }
                else
                {
                    ShowToast(GetLabel("mobile.view.AssetDetectionAssessment.NoItemAdded"));
                    UpdateStatus(AssetDetectionStatus.Error);
                    return null;
                }
            }
        }

        private AssetDetectionItem CreateSingleItem(string serialNumber, Dictionary<string, List<string>> referencesByDeviceTypes)
        {
            // With one device type, its first reference is used even when the catalog returned
            // two.
            var deviceTypeCode = referencesByDeviceTypes.First().Key;
            var reference = referencesByDeviceTypes[deviceTypeCode].First();
            var catalogProperties = catalogService.GetDevicePropertiesByRef(deviceTypeCode, reference);
            var properties = GetPropertiesToSave(catalogProperties, deviceTypeCode);
            return new AssetDetectionItem(deviceTypeCode, reference, properties, serialNumber);
        }

        private AssetDetectionItem CreateFromMultipleResponses(string serialNumber, List<SearchProperty> searchProperties, List<string> references, string deviceTypeCode)
        {
            var reference = references.First();
            var catalogProperties = catalogService.GetDevicePropertiesByRef(deviceTypeCode, reference);
            if (references.Count == 1)
            {
                var properties = GetPropertiesToSave(catalogProperties, deviceTypeCode);
                return new AssetDetectionItem(deviceTypeCode, reference, properties, serialNumber);
            }
            else
            {
                // With two matching references no reference is chosen. The item gets, for each
                // searched property code, the matching property of the first reference, or a null
                // entry if that reference has none.
                var properties = searchProperties.Select(p => catalogProperties.FirstOrDefault(property => property.PropertyDefcode == p.PropertyCode)).ToList();

                return new AssetDetectionItem(deviceTypeCode, null, properties, serialNumber);
            }

        }

        private List<CatalogueItem> GetPropertiesToSave(List<CatalogueItem> properties, string deviceTypeCode)
        {
            var result = new List<CatalogueItem>();
            // Keeps only catalog properties that the expertise defines for this device type, in
            // the expertise's order, and drops the others.
            var expDeviceTypeCode = expertiseService.Expertise.GetDeviceTypeCode(deviceTypeCode);
            foreach (var propertyDef in expDeviceTypeCode.PropertyDefCodes)
            {
                var matchingProperty = properties.FirstOrDefault(p => p.PropertyDefcode == propertyDef.Code);
                if (matchingProperty != null)
                {
                    result.Add(matchingProperty);
                }
            }
            return result;
        }

        protected override async Task CloseExecute()
        {
            // Closing with a null result tells the caller that nothing was detected.
            await navigationService.Close(this, null as AssetDetectionItem);
        }

        private async Task<int> AskForDeviceType(IList<string> deviceTypeCodes)
        {
            // The dialog runs on the main thread whatever thread calls this. Options are the
            // device type codes translated through the expertise labels, so the chosen index
            // matches the order of deviceTypeCodes.
            return await MainThread.InvokeOnMainThreadAsync(async () => await ShowMultipleChoicesDialog(GetLabel("mobile.view.AssetDetection.ChooseDeviceType"), deviceTypeCodes.Select(deviceType => expertiseLabelsService.GetString(deviceType)).ToList(), GetLabel("mobile.dialog.cancel")));
        }

        private void AddToSearchProperties(List<SearchProperty> searchProperties, ExpPropertyDefType propertyType, string value)
        {
            // Null, empty or whitespace values add nothing, so missing detections never become
            // empty search criteria.
            if (string.IsNullOrWhiteSpace(value)) return;
            searchProperties.Add(
                            new SearchProperty
                            {
                                PropertyCode = expertiseService.Expertise.GetPropertyDefCodeByType(propertyType),
                                Value = value
                            }
                        );
        }


        /// <summary>
        /// Returns the code of the first result of the given type, or null when no result has that
        /// type.
        /// </summary>
        static string GetDetectedPropertyCodeByType(List<dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResult> productInformationResults, dorvefen.crossplatform.core.AssetInformationReader.RegexModels.ProductInformationResultType type)
        {
            return productInformationResults
                            .FirstOrDefault(v => v.Type == type)?.Code;
        }
    }
}
