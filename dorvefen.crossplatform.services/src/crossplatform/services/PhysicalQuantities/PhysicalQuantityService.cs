/*
 * Keeps a unit-conversion catalogue downloaded from a REST endpoint in local file storage, loads
 * it into a static container shared by every instance, and converts values with the formulas and
 * scales it holds. IsUpToDate compares the locally recorded update date with the web app's date.
 * Download replaces the file and records the web app's date only on success. Init must succeed
 * before conversions see downloaded data; until then they use a default-constructed container.
 * Convert applies the quantity's formula and then divides by the scale's power of ten, while
 * ConvertBack multiplies by that power first and then applies the reverse formula.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces.PhysicalQuantities;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.PhysicalQuantities;
using dorvefen.crossplatform.core.@extension.PhysicalQuantities;
using MvvmCross.Plugin.File;
using Newtonsoft.Json;
using org.mariuszgromada.math.mxparser;

namespace dorvefen.crossplatform.services.PhysicalQuantities
{
    public class PhysicalQuantityService : IPhysicalQuantityService
    {
        private const string ApiName = "api/PhysicalQuantity";
        private const string FolderPath = "PhysicalQuantity";
        private const string FileName = "PhysicalQuantity.json";
        /// <summary>
        /// Relative path; each storage call turns it into a native path through NativePath first.
        /// </summary>
        private static readonly string FilePath = Path.Combine(FolderPath, FileName);

        private readonly IHttpRestService restService;
        private readonly ISettingsService settingsService;
        private readonly IMvxFileStore storageService;

        /// <summary>
        /// Static, so every instance reads whatever the last successful Init loaded.
        /// </summary>
        private static PhysicalQuantityContainer physicalQuantityContainer = new PhysicalQuantityContainer();

        public PhysicalQuantityService(IHttpRestService restService, ISettingsService settingsService, IMvxFileStore storageService)
        {
            this.restService = restService;
            this.settingsService = settingsService;
            this.storageService = storageService;
        }

        public bool IsUpToDate()
        {
            // A missing folder counts as out of date even when the dates match, so a wiped store
            // leads to a new download.
            var folderPath = storageService.NativePath(FolderPath);
            if (!storageService.FolderExists(folderPath))
            {
                return false;
            }

            var localGlobalSettings = settingsService.GetGlobalSettings();
            var webAppSettings = settingsService.GetWebAppSettings();
            // Both dates must be present and equal; any null means a download is needed.
            return localGlobalSettings != null &&
                   localGlobalSettings.PhysicalQuantityLastUpdateDate != null &&
                   webAppSettings != null &&
                   webAppSettings.PhysicalQuantityLastUpdateDate != null &&
                   localGlobalSettings.PhysicalQuantityLastUpdateDate == webAppSettings.PhysicalQuantityLastUpdateDate;
        }

        public async Task<bool> Download()
        {
            var savedFilePath = storageService.NativePath(FilePath);

            // The old file is deleted before the request, so it is gone even if the download then
            // fails.
            if (storageService.Exists(savedFilePath))
            {
                storageService.DeleteFile(savedFilePath);
            }

            // The folder has to exist before the REST service can write the file into it.
            storageService.EnsureFolderExists(storageService.NativePath(FolderPath));

            var downloadResult = await restService.DownloadFile(ApiName, savedFilePath, true);
            if (!downloadResult)
            {
                return false;
            }

            // Reached only after a successful download, so a failed one leaves IsUpToDate
            // returning false.
            var globalSettings = settingsService.GetGlobalSettings();
            var webAppSettings = settingsService.GetWebAppSettings();

            // Copying the web app's date makes both dates equal, which is what IsUpToDate checks.
            globalSettings.PhysicalQuantityLastUpdateDate = webAppSettings.PhysicalQuantityLastUpdateDate;
            settingsService.SetGlobalSettings(globalSettings);

            return downloadResult;
        }

        /// <summary>
        /// Replaces the shared container with the file's content. A missing, unreadable, empty or
        /// null file returns false and keeps the previous container.
        /// </summary>
        public bool Init()
        {
            var savedPath = storageService.NativePath(FilePath);
            
            if (!storageService.Exists(savedPath))
            {
                return false;
            }

            var fileContent = string.Empty;
            if (!storageService.TryReadTextFile(savedPath, out fileContent))
            {
                return false;
            }

            try
            {
                var container = JsonConvert.DeserializeObject<PhysicalQuantityContainer>(fileContent);
                if (container == null)
                {
                    return false;
                }

                physicalQuantityContainer = container;
                return true;
            }
            catch (Exception ex)
            {
                // The raw file text is attached to the tracked error so the unparsable content can
                // be inspected.
                ex.Create().WithAttachment("PhysicalQuantities.json", fileContent).Track();
                return false;
            }
        }

        public string GetDisplaySuffix(PhysicalQuantityTypes? type, string physicalQuantityCode, string scaleCode)
        {
            var physicalQuantity = physicalQuantityContainer.GetPhysicalQuantity(type, physicalQuantityCode);
            var scale = physicalQuantityContainer.GetScale(scaleCode);
            // Null-conditionals leave out any unknown part: prefix "k" with unit "m" gives "km",
            // and an unknown scale gives just "m".
            return $"{scale?.Prefix}{physicalQuantity?.UnitCode}";
        }

        public double Convert(PhysicalQuantityTypes? type, string code, double value, string scale)
        {
            var physicalQuantity = physicalQuantityContainer.GetPhysicalQuantity(type, code);
            if (physicalQuantity == null)
            {
                // An unknown quantity returns the value unchanged, and the scale is skipped too.
                return value;
            }

            var result = Compute(physicalQuantity, physicalQuantity.ConvertFormula, value);
            // Scaling comes after the formula: a formula result of 5000 with scale exponent 3
            // becomes 5000 / 1000 = 5.
            return ComputeScale(result, scale, false);
        }

        public double ConvertBack(PhysicalQuantityTypes? type, string code, double value, string scale)
        {
            var physicalQuantity = physicalQuantityContainer.GetPhysicalQuantity(type, code);
            if (physicalQuantity == null)
            {
                return value;
            }

            // Reverse order of Convert: 5 with exponent 3 becomes 5000 before ConvertBackFormula
            // runs.
            var result = ComputeScale(value, scale, true);
            return Compute(physicalQuantity, physicalQuantity.ConvertBackFormula, result);
        }

        private static double Compute(PhysicalQuantityDef physicalQuantity, string formula, double value)
        {
            try
            {
                // The formula is a composite format string with the value put in at {0}, formatted
                // in invariant culture so mXparser always sees a '.' decimal point; "{0}*1.8+32"
                // with 10 becomes "10*1.8+32", which gives 50.
                var expression = new Expression(string.Format(CultureInfo.InvariantCulture, formula, value));
                var result = expression.calculate();

                // mXparser yields NaN for an expression it cannot evaluate, so the input value is
                // returned instead.
                if(double.IsNaN(result))
                {
                    return value;
                }

                return result;
            }
            catch (Exception ex)
            {
                var physicalQuantityContainerJson = string.Empty;
                // The container is serialized in its own try block, so a failure there cannot hide
                // the original error; the attachment is then left empty.
                try
                {
                    physicalQuantityContainerJson = JsonConvert.SerializeObject(physicalQuantityContainer);
                }
                catch
                {
                }

                ex.Create()
                  .WithParameter("Physical quantity type", (int)physicalQuantity.Type)
                  .WithParameter("Physical quantity unit", physicalQuantity.Unit)
                  .WithParameter("Convert formula", formula)
                  .WithParameter("Value to convert", value)
                  .WithAttachment("PhysicalQuantities.json", physicalQuantityContainerJson)
                  .Track();
                // On any exception the conversion falls back to the unconverted value.
                return value;
            }
        }

        private double ComputeScale(double baseValue, string code, bool convertBack)
        {
            var scale = physicalQuantityContainer.GetScale(code);
            if (scale == null)
            {
                return baseValue;
            }

            // A negative exponent gives a fraction: -3 makes the factor 0.001, so dividing by it
            // multiplies by 1000.
            var factor = Math.Pow(10, scale.Exponent);
            if (convertBack)
            {
                return baseValue * factor;
            }
            else
            {
                return baseValue / factor;
            }
        }
    }
}
