/*
 * Tests that PhysicalQuantityService loads unit definitions from
 * PhysicalQuantity/PhysicalQuantity.json in a temporary file store, converts values with each
 * unit's formula and a prefix scale, and builds display suffixes. The constructor writes the JSON,
 * and each test calls Init before it converts anything. Each test gets its own temporary folder,
 * which Dispose deletes.
 */
using System.IO;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.PhysicalQuantities;
using dorvefen.crossplatform.services.PhysicalQuantities;
using Xunit;

namespace dorvefen.Tests.Services
{
    /// <summary>
    /// The loaded units are shared by every PhysicalQuantityService instance.
    /// </summary>
    [Collection("Global")]
    public class PhysicalQuantityServiceTests : System.IDisposable
    {
        /// <summary>
        /// Three units and one scale: {0} stands for the value, each second formula inverts the
        /// first, and the last unit's formula names x, which cannot be computed.
        /// </summary>
        private const string Units = @"{
  ""PhysicalQuantities"": [
    { ""Type"": 0, ""Unit"": ""Fahrenheit"", ""UnitCode"": ""°F"", ""ConvertFormula"": ""{0}*9/5+32"", ""ConvertBackFormula"": ""({0}-32)*5/9"" },
    { ""Type"": 11, ""Unit"": ""Watt"", ""UnitCode"": ""W"", ""ConvertFormula"": ""{0}"", ""ConvertBackFormula"": ""{0}"" },
    { ""Type"": 17, ""Unit"": ""Broken"", ""UnitCode"": ""?"", ""ConvertFormula"": ""{0}*x"", ""ConvertBackFormula"": ""{0}"" }
  ],
  ""Scales"": [ { ""Prefix"": ""k"", ""Exponent"": 3 } ]
}";

        private readonly TempStore temp = new TempStore();
        private readonly PhysicalQuantityService service;

        public PhysicalQuantityServiceTests()
        {
            service = new PhysicalQuantityService(null, temp.NewSettings(), temp.Store);
            WriteUnits(Units);
        }

        public void Dispose()
        {
            temp.Dispose();
        }

        private void WriteUnits(string json)
        {
            // The store root is a fresh folder, so the PhysicalQuantity subfolder must exist
            // before the file can be written.
            Directory.CreateDirectory(temp.Store.NativePath("PhysicalQuantity"));
            File.WriteAllText(temp.Store.NativePath("PhysicalQuantity/PhysicalQuantity.json"), json);
        }

        [Fact]
        public void ConvertAppliesTheFormulaThenTheScaleAndConvertBackUndoesIt()
        {
            Assert.True(service.Init());

            // 100 * 9/5 + 32 = 212, and back (212 - 32) * 5/9 = 100; the final 6 is the decimal
            // precision of the comparison.
            Assert.Equal(212, service.Convert(PhysicalQuantityTypes.Temperature, "Fahrenheit", 100, null), 6);
            Assert.Equal(100, service.ConvertBack(PhysicalQuantityTypes.Temperature, "Fahrenheit", 212, null), 6);
            // Watt's formula keeps 2500, then prefix k with exponent 3 gives 2500 / 10^3 = 2.5;
            // ConvertBack multiplies by 1000, and the suffix joins the prefix with UnitCode.
            Assert.Equal(2.5, service.Convert(PhysicalQuantityTypes.Power, "Watt", 2500, "k"), 6);
            Assert.Equal(2500, service.ConvertBack(PhysicalQuantityTypes.Power, "Watt", 2.5, "k"), 6);
            Assert.Equal("kW", service.GetDisplaySuffix(PhysicalQuantityTypes.Power, "Watt", "k"));
        }

        [Fact]
        public void UnknownUnitsAndUncomputableFormulasKeepTheValue()
        {
            Assert.True(service.Init());

            // An unknown unit, a null type and a formula that cannot be evaluated each return the
            // input unchanged.
            Assert.Equal(2500, service.Convert(PhysicalQuantityTypes.Power, "Horsepower", 2500, "k"));
            Assert.Equal(2500, service.Convert(null, "Watt", 2500, "k"));
            Assert.Equal(7, service.Convert(PhysicalQuantityTypes.Percent, "Broken", 7, null));
            // An unknown unit gives an empty suffix, even with a prefix M that the file does not
            // define.
            Assert.Equal(string.Empty, service.GetDisplaySuffix(PhysicalQuantityTypes.Power, "Horsepower", "M"));
        }

        [Fact]
        public void InitFailsOnAMissingMalformedOrEmptyFileAndKeepsTheLoadedUnits()
        {
            Assert.True(service.Init());
            // Malformed JSON, a JSON null and an empty file each make Init return false, while the
            // units from the first Init stay usable.
            foreach (var json in new[] { "{ not json", "null", "" })
            {
                WriteUnits(json);
                Assert.False(service.Init());
                Assert.Equal(2.5, service.Convert(PhysicalQuantityTypes.Power, "Watt", 2500, "k"), 6);
            }

            File.Delete(temp.Store.NativePath("PhysicalQuantity/PhysicalQuantity.json"));
            Assert.False(service.Init());
        }

        [Fact]
        public void UpToDateOnlyWhenBothUpdateDatesAreSetAndEqual()
        {
            var settings = temp.NewSettings();
            var local = new PhysicalQuantityService(null, settings, temp.Store);
            // IsUpToDate compares the date in web app settings with the one in global settings:
            // false while both are missing, false with only one set, and true once both hold the
            // same value.
            Assert.False(local.IsUpToDate());

            // The service was built before these values were set and still sees them, so it reads
            // settings on each call.
            settings.SetWebAppSettings(new WebAppSettingsModel { PhysicalQuantityLastUpdateDate = "2024-01-01" });
            Assert.False(local.IsUpToDate());
            settings.SetGlobalSettings(new GlobalSettingsModel { PhysicalQuantityLastUpdateDate = "2024-01-01" });
            Assert.True(local.IsUpToDate());
        }
    }
}
