using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Catalog;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using SQLite;
using Xunit;

namespace dorvefen.Tests.Helpers
{
    [Collection("Global")]
    public class DevicesHelperTests
    {
        [Theory]
        [InlineData("https://qr.example/ref%3DLV429630/sn%3DSN0042", "Acme", "SN0042")]
        [InlineData("https://qr.example/ref=UNKNOWN/sn=SN7", null, "SN7")]
        [InlineData("https://qr.example/sn=SN9", null, "SN9")]
        [InlineData("https://qr.example/ref=LV429630", "Acme", null)]
        public async Task QrCodeValue_GivesSerialNumberAndTheCatalogueItemOfItsReference(string value, string brand, string serial)
        {
            using var env = new HelperEnvironment();
            env.Store.EnsureFolderExists("Catalog");
            using (var catalog = new SQLiteConnection(env.Store.NativePath("Catalog/ib2diag.CB.sql")))
            {
                catalog.CreateTable<CatalogueItem>();
                catalog.Insert(new CatalogueItem { Reference = "LV429630", PropertyDefcode = "REF", Value = "LV429630" });
                catalog.Insert(new CatalogueItem { Reference = "LV429630", PropertyDefcode = "MARQUE", Value = "Acme" });
            }

            var result = await env.Get<IDevicesHelper>().GetPropertiesForQRCoreValue("CB", value);

            Assert.Equal(serial, result.SerialNumberValue);
            Assert.Equal(brand, result.PropertyValues.FirstOrDefault(p => p.PropertyDefcode == "MARQUE")?.Value);
        }

        [Theory]
        [InlineData("UNKNOWN", "REF=a,SN=b", "", false, DeviceTXRStatus.Default)]
        [InlineData("CB", "REF=a,SN=b", "", false, DeviceTXRStatus.FullyFilled)]
        [InlineData("CB", "REF=a,SN= ", "", false, DeviceTXRStatus.MediumFilled)]
        [InlineData("CB", "REF=a", "", false, DeviceTXRStatus.MediumFilled)]
        [InlineData("CB", "", "", false, DeviceTXRStatus.LowFilled)]
        [InlineData("CB", "REF=a,SN=b", "mobile.site.device.visualstate", false, DeviceTXRStatus.MediumFilled)]
        [InlineData("CB", "REF=a", "", true, DeviceTXRStatus.Error)]
        public void TxrStatus_CountsMissingTxrPropertiesVisualStateAndMandatoryOnes(string type, string values, string right, bool snMandatory, DeviceTXRStatus expected)
        {
            using var env = new HelperEnvironment(e =>
            {
                if (snMandatory)
                    e.MandatoryRules.Add(new ExpMandatoryRule { PropertyDefCode = "SN", SourceType = MandatoryRuleSourceTypeFlag.Arbitrary });
            }, right);
            var device = new Device { Id = 5, DeviceTypeCode = type };
            var properties = values.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='));
            env.Get<IDevicePropertyValuesService>().InsertAll(properties.Select(p => new DevicePropertyValue { DeviceId = 5, PropertyDefCode = p[0], Value = p[1] }).ToList());

            var helper = env.Get<IDevicesHelper>();

            Assert.Equal((int)expected, helper.ComputeDeviceTXRStatus(device));
            if (expected == DeviceTXRStatus.Error)
                Assert.Equal((int)DeviceTXRStatus.MediumFilled, helper.ComputeDeviceTXRStatus(device, true));
        }

        [Fact]
        public async Task MoveDevice_ShiftsSiblingsAndTakesTheNewParentsSubstation()
        {
            using var env = new HelperEnvironment();
            var sites = env.Get<ISitesHelper>();
            var devices = env.Get<IDevicesService>();
            var root = devices.GetByDiagnostic(env.Get<IDiagnosticsService>().GetBySite(sites.CreateTemporarySite()).Id).Single();
            var poste = await sites.CreateDevice(root, "POSTE", "P1", 1);
            var first = await sites.CreateDevice(poste, "CB", "A", 1);
            var second = await sites.CreateDevice(poste, "CB", "B", 2);
            var moved = await sites.CreateDevice(root, "CB", "C", 2);

            await env.Get<IDevicesHelper>().MoveDevice(moved.Id, first.Id, false);

            Assert.Equal(new[] { ("C", 1), ("A", 2), ("B", 3) },
                devices.GetChildren(poste.Id).OrderBy(d => d.Ordre).Select(d => (d.Name, d.Ordre)));
            Assert.Equal(poste.Id, devices.GetById(moved.Id).PosteId);
        }
    }
}
