/*
 * Checks the device helper against a HelperEnvironment: parsing QR codes, computing the TXR fill
 * status, moving a device among siblings and filling properties from a catalogue file. Tests may
 * change the environment's expertise through a callback before it is built. Data is put in through
 * the environment's services and read back through them after the helper call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Application;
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
        [Fact]
        public async Task QrCodeValue_WithoutAReferenceGivesTheSerialNumberAlone()
        {
            using var env = new HelperEnvironment();

            // The serial number is taken after "sn=" in the URL. The value gives no reference, so
            // no properties come back.
            var result = await env.Get<IDevicesHelper>().GetPropertiesForQRCodeValue("CB", "https://qr.example/sn=SN-0042");

            Assert.Equal("SN-0042", result.SerialNumberValue);
            Assert.Empty(result.PropertyValues);
        }

        /// <summary>
        /// UNKNOWN gives Default. With REF and SN both filled the status is FullyFilled, and a
        /// blank or missing SN gives MediumFilled. No values give LowFilled, and the visual-state
        /// right turns a full device into MediumFilled. When SN is made mandatory and is missing,
        /// the status is Error.
        /// </summary>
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
            // "REF=a,SN=b" gives two pairs, an empty string gives none, and "SN= " stores a single
            // space.
            var properties = values.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='));
            env.Get<IDevicePropertyValuesService>().InsertAll(properties.Select(p => new DevicePropertyValue { DeviceId = 5, PropertyDefCode = p[0], Value = p[1] }).ToList());

            var helper = env.Get<IDevicesHelper>();

            Assert.Equal((int)expected, helper.ComputeDeviceTXRStatus(device));
            // Recomputed with the second argument true, the Error case comes out as MediumFilled.
            if (expected == DeviceTXRStatus.Error)
                Assert.Equal((int)DeviceTXRStatus.MediumFilled, helper.ComputeDeviceTXRStatus(device, true));
        }

        [Fact]
        public async Task MoveDevice_ShiftsSiblingsAndTakesTheNewParentsSubstation()
        {
            using var env = new HelperEnvironment();
            var sites = env.Get<ISitesHelper>();
            var devices = env.Get<IDevicesService>();
            // The temporary site's diagnostic holds a single root device, which becomes the parent
            // of the tree built below.
            var root = devices.GetByDiagnostic(env.Get<IDiagnosticsService>().GetBySite(sites.CreateTemporarySite()).Id).Single();
            var poste = await sites.CreateDevice(root, "POSTE", "P1", 1);
            var first = await sites.CreateDevice(poste, "CB", "A", 1);
            var second = await sites.CreateDevice(poste, "CB", "B", 2);
            var moved = await sites.CreateDevice(root, "CB", "C", 2);

            // C, at Ordre 2 under the root, moves before A: it takes A's Ordre 1 and the siblings
            // from there shift up by one.
            await env.Get<IDevicesHelper>().MoveDevice(moved.Id, first.Id, false);

            Assert.Equal(new[] { ("C", 1), ("A", 2), ("B", 3) },
                devices.GetChildren(poste.Id).OrderBy(d => d.Ordre).Select(d => (d.Name, d.Ordre)));
            // The moved device also takes its new parent's id as its PosteId.
            Assert.Equal(poste.Id, devices.GetById(moved.Id).PosteId);
        }

        /// <summary>
        /// A downloaded device names its brand and reference and has an empty rating: the catalogue
        /// fills that row and adds the range.
        /// </summary>
        [Fact]
        public async Task UpdateCatalogProperties_FillsAnEmptyStoredValueAndAddsTheMissingOnes()
        {
            // Adds four plain properties to the CB type so that the catalogue values have
            // definitions to fill.
            using var env = new HelperEnvironment(e => e.DeviceTypeCodes.Single(d => d.DeviceTypeCode == "CB").PropertyDefCodes
                .AddRange(new[] { "MARQUE", "REF", "RATING", "RANGE" }.Select(code => new ExpProperty { Code = code })));
            // The folder is created before SQLite opens the file, and the using block closes the
            // connection before the helper reads it.
            Directory.CreateDirectory(env.Store.NativePath("Catalog"));
            using (var catalog = new SQLiteConnection(env.Store.NativePath("Catalog/ib2diag.CB.sql")))
            {
                catalog.CreateTable<CatalogueItem>();
                catalog.InsertAll(new[] { ("MARQUE", "VOLTA"), ("REF", "CX100"), ("RATING", "100"), ("RANGE", "CX") }
                    .Select(p => new CatalogueItem { Reference = "CX100", PropertyDefcode = p.Item1, Value = p.Item2 }));
            }
            var values = env.Get<IDevicePropertyValuesService>();
            // MARQUE and REF already match the catalogue, while RATING is stored empty.
            values.InsertAll(new[] { ("MARQUE", "VOLTA"), ("REF", "CX100"), ("RATING", "") }
                .Select(p => new DevicePropertyValue { DeviceId = 5, PropertyDefCode = p.Item1, Value = p.Item2 }).ToList());

            await env.Get<IDevicesHelper>().UpdateCatalogProperties(new List<Device> { new Device { Id = 5, DeviceTypeCode = "CB" } }, new Progress<SyncProgress>());

            // RATING is filled to 100 and RANGE is added, with no duplicate rows; the values are
            // sorted so the comparison does not depend on storage order.
            Assert.Equal(new[] { "MARQUE=VOLTA", "RANGE=CX", "RATING=100", "REF=CX100" },
                values.Get(5).Select(p => p.PropertyDefCode + "=" + p.Value).OrderBy(p => p));
        }
    }
}
