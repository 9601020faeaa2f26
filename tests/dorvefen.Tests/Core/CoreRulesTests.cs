/*
 * Checks the core's domain rules on plain in-memory objects, with no storage or services. The
 * tests cover device and diagnostic photo slots, mapping to and from API models, site paths and
 * temporary codes, and findings, risks and maintenances. They also cover date trimming, list
 * chunking, expertise lookups, user settings and error reports. Each test builds its own objects.
 * Expertise tests call a builder that returns a fresh, fixed expertise, so no test can change
 * another's data. Results are mostly compared as tuples, so one assertion covers several fields at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.extension.Expertise;
using dorvefen.crossplatform.core.extensions;
using dorvefen.crossplatform.core.extensions.Customers;
using dorvefen.crossplatform.core.extensions.Expertise;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.extensions.List;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Settings;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.Synchronization.Photo;
using Xunit;

namespace dorvefen.Tests.Core
{
    /// <summary>
    /// A device has three photo slots (main, technical, imminent danger), each with a file name, an
    /// is-new flag and a server photo id.
    /// </summary>
    public class DeviceRulesTests
    {
        [Fact]
        public void ANewPhotoPathHasNoServerIdAndIsNew()
        {
            // The server ids start out set so the test can show that a locally taken file clears
            // them.
            var device = new Device { PhotoId = 4, TechnicalPhotoId = 5, ImminentDangerPhotoId = 6 };
            // The one-argument overloads record a file taken on the device, which is therefore new
            // and has no server id yet.
            device.SetImageFilePath("a.jpg");
            device.SetTechnicalImageFilePath("b.jpg");
            device.SetImminentDangerImageFilePath("c.jpg");

            Assert.Equal(("a.jpg", true, (int?)null), (device.LocalImageName, device.LocalImageIsNew, device.PhotoId));
            Assert.Equal(("b.jpg", true, (int?)null), (device.TechnicalImageName, device.TechnicalImageIsNew, device.TechnicalPhotoId));
            Assert.Equal(("c.jpg", true, (int?)null), (device.ImminentDangerImageName, device.ImminentDangerImageIsNew, device.ImminentDangerPhotoId));
        }

        [Fact]
        public void ADownloadedPhotoKeepsItsIdAndDeleteClearsEverySlot()
        {
            var device = new Device();
            // The overload with an id and false records a downloaded photo, so the id is kept and
            // the file is not new.
            device.SetImageFilePath("a.jpg", 7, false);
            Assert.Equal(("a.jpg", false, (int?)7), (device.LocalImageName, device.LocalImageIsNew, device.PhotoId));

            // These two slots are set as new so the test can show that deleting also clears the
            // is-new flag.
            device.SetTechnicalImageFilePath("b.jpg", 8, true);
            device.SetImminentDangerImageFilePath("c.jpg", 9, true);
            device.DeleteImage();
            device.DeleteTechnicalImage();
            device.DeleteImminentDangerImage();
            Assert.All(new object[] { device.LocalImageName, device.PhotoId, device.TechnicalImageName, device.TechnicalPhotoId, device.ImminentDangerImageName, device.ImminentDangerPhotoId }, Assert.Null);
            Assert.False(device.LocalImageIsNew || device.TechnicalImageIsNew || device.ImminentDangerImageIsNew);
        }

        /// <summary>
        /// Zero is stored as null, meaning no photo; null stays null and 12 is kept. The diagnostic
        /// keeps its id in SitePhotoId.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData(0, null)]
        [InlineData(12, 12)]
        public void ZeroPhotoIdMeansNoPhoto(int? given, int? stored)
        {
            var device = new Device();
            var diagnostic = new Diagnostic();
            var finding = new DeviceFinding();
            device.SetPhotoId(given);
            device.SetTechnicalPhotoId(given);
            device.SetImminentDangerPhotoId(given);
            diagnostic.SetPhotoId(given);
            finding.SetPhotoId(given);
            Assert.All(new[] { device.PhotoId, device.TechnicalPhotoId, device.ImminentDangerPhotoId, diagnostic.SitePhotoId, finding.PhotoId }, id => Assert.Equal(stored, id));
        }

        /// <summary>
        /// A photo is being downloaded when its slot has an id but a null or blank file name, as in
        /// the " " row. Finding and Site asked of a device answer false even with id 1 and no file.
        /// </summary>
        [Theory]
        [InlineData(SyncPhotoType.Device, 1, null, true)]
        [InlineData(SyncPhotoType.Device, 1, "a.jpg", false)]
        [InlineData(SyncPhotoType.Device, null, null, false)]
        [InlineData(SyncPhotoType.Technical, 1, " ", true)]
        [InlineData(SyncPhotoType.Danger, 1, null, true)]
        [InlineData(SyncPhotoType.Finding, 1, null, false)]
        [InlineData(SyncPhotoType.Site, 1, null, false)]
        public void APhotoIsBeingDownloadedWhenItHasAnIdButNoFile(SyncPhotoType type, int? photoId, string file, bool expected)
        {
            var device = new Device();
            // Technical and Danger fill their own slots; every other type, Finding and Site
            // included, fills the main slot.
            switch (type)
            {
                case SyncPhotoType.Technical: device.TechnicalPhotoId = photoId; device.TechnicalImageName = file; break;
                case SyncPhotoType.Danger: device.ImminentDangerPhotoId = photoId; device.ImminentDangerImageName = file; break;
                default: device.PhotoId = photoId; device.LocalImageName = file; break;
            }

            Assert.Equal(expected, device.HasAPhotoBeingDownloaded(type));
            // HasAnyPhotoBeingDownloaded looks across the slots, so the Finding row gives false
            // above but true here, because the main slot has id 1 and no file.
            Assert.Equal(photoId != null && string.IsNullOrWhiteSpace(file), device.HasAnyPhotoBeingDownloaded());
        }

        /// <summary>
        /// ToApiModel is given rows for devices 1 and 2 and keeps only those of device Id 1. The
        /// only risk row belongs to device 2, so Risques ends up empty.
        /// </summary>
        [Fact]
        public void TheApiModelTakesOnlyTheRowsOfItsDeviceAndTheAppModelDropsTheParent()
        {
            var device = new Device { Id = 1, DeviceParentId = 9, Name = "D", ProductRefCode = "REF1" };
            var model = device.ToApiModel(
                new[] { new DevicePropertyValue { DeviceId = 1, PropertyDefCode = "P", Value = "v" }, new DevicePropertyValue { DeviceId = 2 } },
                new[] { new DeviceFinding(1, null, true, "F", null, null, 3, null), new DeviceFinding { DeviceId = 2 } },
                new[] { new DeviceRisque(2, null, "R", null, null, 3, true, false) },
                new[] { new DeviceRecommandation(1, null, "C", null, null, 3, true) },
                new[] { new DeviceMaintenance(1, "M", null, "2024", 10) });

            Assert.Equal(("P", "v"), (model.DevicePropertyValues.Single().PropertyDefCode, model.DevicePropertyValues.Single().Value));
            Assert.Equal("F", model.Constats.Single().ConstatCode);
            Assert.Empty(model.Risques);
            Assert.Equal("C", model.Recommandations.Single().RecommandationCode);
            Assert.Equal(10, model.Maintenances.Single().Frequence);

            // Coming back from the API, the device gets the given diagnostic id 5 and Id 0, loses
            // its parent, and keeps its name and reference.
            var back = model.ToAppModel(5);
            Assert.Equal((0, (int?)null, 5, "D", "REF1"), (back.Id, back.DeviceParentId, back.DiagnosticId, back.Name, back.ProductRefCode));
        }
    }

    public class SiteAndDiagnosticRulesTests
    {
        /// <summary>
        /// A site is temporary only when TemporaryCode is neither null nor blank.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("", false)]
        [InlineData("  ", false)]
        [InlineData("T-1", true)]
        public void ASiteIsTemporaryWhenItHasATemporaryCode(string code, bool expected)
        {
            Assert.Equal(expected, new Site { TemporaryCode = code }.IsTemporarySite());
        }

        [Fact]
        public void FilePathsLiveInTheSiteFolderAndAreNewEachTime()
        {
            var site = new Site { Id = 42 };
            Assert.Equal("Site_42", site.GetFolderPath());
            // Images sit under "Site_{Id}/Photos" and reports under "Site_{Id}/Reports", named
            // with a 36-character lowercase GUID.
            Assert.Matches(@"^Site_42/Photos/[0-9a-f-]{36}\.jpg$", site.GetNewImageFilePath());
            Assert.Matches(@"^Site_42/Reports/Report-[0-9a-f-]{36}\.pdf$", site.GetNewReportFilePath());
            // Each call makes a new GUID, so two paths never repeat.
            Assert.NotEqual(site.GetNewImageFilePath(), site.GetNewImageFilePath());
        }

        [Fact]
        public void ADownloadedSiteIsNotTemporaryAndStartsAtTheDefaultStatus()
        {
            // The customer id, sync site id and country text passed in are used; "given" wins over
            // the model's "model". The model's TemporaryCode does not make the result temporary.
            var site = new SiteModel { Name = "S", TemporaryCode = "T", CountryFree = "model" }.ToAppModel(3, 77, "given");
            Assert.False(site.IsTemporarySite());
            Assert.Equal((int)SiteStatus.Default, site.SiteStatus);
            Assert.Equal((3, (int?)77, "given"), (site.CustomerId, site.SyncSiteId, site.CountryFree));
        }

        [Fact]
        public void TheDiagnosticPhotoFollowsTheSameRules()
        {
            // The diagnostic's single photo keeps its server id in SitePhotoId and follows the
            // same set and delete rules as a device slot.
            var diagnostic = new Diagnostic { SitePhotoId = 3 };
            diagnostic.SetImageFilePath("new.jpg");
            Assert.Equal(("new.jpg", true, (int?)null), (diagnostic.LocalImageName, diagnostic.LocalImageIsNew, diagnostic.SitePhotoId));
            diagnostic.SetImageFilePath("dl.jpg", 4, false);
            Assert.Equal(("dl.jpg", false, (int?)4), (diagnostic.LocalImageName, diagnostic.LocalImageIsNew, diagnostic.SitePhotoId));
            diagnostic.DeleteImage();
            Assert.Equal((null, false, (int?)null), (diagnostic.LocalImageName, diagnostic.LocalImageIsNew, diagnostic.SitePhotoId));
        }
    }

    public class FindingAndMaintenanceRulesTests
    {
        /// <summary>
        /// IsCustom is true only for a non-blank CustomKey, the same for findings, risks and
        /// recommendations.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData(" ", false)]
        [InlineData("key", true)]
        public void AFindingIsCustomWhenItHasACustomKey(string key, bool expected)
        {
            Assert.Equal(expected, new DeviceFinding { CustomKey = key }.IsCustom());
            Assert.Equal(expected, new DeviceRisque { CustomKey = key }.IsCustom());
            Assert.Equal(expected, new DeviceRecommandation { CustomKey = key }.IsCustom());
        }

        [Fact]
        public void ImportedRisksAndRecommendationsAreChecked()
        {
            // Imported risks and recommendations take the device id given, 8, and come in checked.
            var risk = new RisqueModel { RisqueCode = "R", RisqueType = 2, PersonalRisk = true, MaintenanceCode = "M" }.ToAppModel(8);
            var reco = new RecommandationModel { RecommandationCode = "C", RecommandationType = 2 }.ToAppModel(8);
            Assert.True(risk.Checked && reco.Checked);
            Assert.Equal((8, "R", true, "M"), (risk.DeviceId, risk.RisqueCode, risk.PersonalRisk, risk.MaintenanceCode));
            Assert.Equal((8, "C", 2), (reco.DeviceId, reco.RecommandationCode, reco.RecommandationType));
            // The maintenance code survives the way back to the API model.
            Assert.Equal("M", risk.ToApiModel().MaintenanceCode);
        }

        [Fact]
        public void AMaintenanceRoundTripsThroughTheApiModel()
        {
            // The frequency enum goes in as its int value, which the assertion below shows is 10.
            var maintenance = new DeviceMaintenance(1, "M", "C", "2024-05-17", (int)MaintenanceFrequence.TXR10Years);
            var back = maintenance.ToApiModel().ToAppModel(6);
            // Auteur was never set, so it comes back null.
            Assert.Equal((6, "M", "C", "2024-05-17", 10, (string)null), (back.DeviceId, back.MaintenanceCode, back.ConstatCode, back.Date, back.Frequence, back.Auteur));
        }

        /// <summary>
        /// Only the last four characters are kept: "2024-05-17" gives "5-17" and "12345" gives
        /// "2345". Values of four characters or fewer, blanks and null come back unchanged.
        /// </summary>
        [Theory]
        [InlineData("2024-05-17", "5-17")]
        [InlineData("12345", "2345")]
        [InlineData("2024", "2024")]
        [InlineData(" ", " ")]
        [InlineData(null, null)]
        public void AFormattedDateKeepsTheLastFourCharacters(string value, string expected)
        {
            Assert.Equal(expected, value.GetFormattedDate());
        }

        /// <summary>
        /// Chunks keep their order and the last one holds the remainder: 5 items by 2 give 2, 2, 1.
        /// An empty list gives no chunks.
        /// </summary>
        [Theory]
        [InlineData(5, 2, new[] { 2, 2, 1 })]
        [InlineData(4, 2, new[] { 2, 2 })]
        [InlineData(0, 3, new int[0])]
        public void AListSplitsIntoChunks(int count, int size, int[] sizes)
        {
            Assert.Equal(sizes, Enumerable.Range(0, count).ToList().Split(size).Select(c => c.Count).ToArray());
        }
    }

    public class ExpertiseRulesTests
    {
        /// <summary>
        /// Fixture: SITE, SUB and ST are site, sub-site and substation types. ST passes BRAND, YEAR
        /// and visual state to child type CB. CB has TXR maintenances M1 and M2, with M2 limited to
        /// audit type 2, plus the non-TXR M3. It has visual findings V1 and V2 (V2 for audit type 2
        /// only) and security finding S1. Its properties are A (1), B (2), X (0, audit type 2 only)
        /// and the secondary S. Two property definitions exist: BRAND of the BRAND type and FIND of
        /// the CareLevel type.
        /// </summary>
        private static ExpertiseModel Expertise()
        {
            var site = new ExpDeviceTypeCode { DeviceTypeCode = "SITE", DeviceType = (int)ExpDeviceType.Site };
            var sub = new ExpDeviceTypeCode { DeviceTypeCode = "SUB", DeviceType = (int)ExpDeviceType.SubSite };
            var station = new ExpDeviceTypeCode { DeviceTypeCode = "ST", DeviceType = (int)ExpDeviceType.Substation, DeviceTypeImageName = "st" };
            station.Inherits.Add(new ExpInheritComponent { DevicetypeCodeChild = "CB", PropertyDefCode = "BRAND" });
            station.Inherits.Add(new ExpInheritComponent { DevicetypeCodeChild = "CB", PropertyDefCode = "YEAR" });
            station.InheritsVisualState.Add(new ExpInheritVisualState { DevicetypeCodeChild = "CB" });
            var breaker = new ExpDeviceTypeCode { DeviceTypeCode = "CB" };
            breaker.TXRMaintenances.AddRange(new[] { "M1", "M2" });
            breaker.Maintenances.Add(new ExpMaintenance { MaintenanceCode = "M1" });
            breaker.Maintenances.Add(new ExpMaintenance { MaintenanceCode = "M2", AuditTypeCodes = { 2 } });
            breaker.Maintenances.Add(new ExpMaintenance { MaintenanceCode = "M3" });
            breaker.Constats.Add(new ExpConstat { Code = "V1", ExpConstatRecType = (int)ExpConstatRecType.VisualAppreciation });
            breaker.Constats.Add(new ExpConstat { Code = "V2", ExpConstatRecType = (int)ExpConstatRecType.VisualAppreciation, AuditTypeCodes = { 2 } });
            breaker.Constats.Add(new ExpConstat { Code = "S1", ExpConstatRecType = (int)ExpConstatRecType.FindingTypeSecurity });
            breaker.PropertyDefCodes.Add(new ExpProperty { Code = "B", Ordre = 2 });
            breaker.PropertyDefCodes.Add(new ExpProperty { Code = "A", Ordre = 1 });
            breaker.PropertyDefCodes.Add(new ExpProperty { Code = "S", IsInSecondaryGroup = true });
            breaker.PropertyDefCodes.Add(new ExpProperty { Code = "X", Ordre = 0, AuditTypeCodes = { 2 } });
            var expertise = new ExpertiseModel { DeviceTypeCodes = { site, sub, station, breaker } };
            expertise.PropertyDefs.Add(new ExpPropertyDef { PropertyDefCode = "BRAND", ExpPropertyDefType = (int)ExpPropertyDefType.BRAND });
            expertise.PropertyDefs.Add(new ExpPropertyDef { PropertyDefCode = "FIND", ExpPropertyDefType = (int)ExpPropertyDefType.CareLevel });
            return expertise;
        }

        /// <summary>
        /// Only the pair ST to CB gives properties. The reversed pair, an unknown parent or child
        /// and a blank child all give none, and both Can* checks are true exactly when the list is
        /// non-empty.
        /// </summary>
        [Theory]
        [InlineData("ST", "CB", new[] { "BRAND", "YEAR" })]
        [InlineData("ST", "OTHER", new string[0])]
        [InlineData("ST", " ", new string[0])]
        [InlineData("CB", "ST", new string[0])]
        [InlineData("NONE", "CB", new string[0])]
        public void AChildInheritsOnlyThePropertiesItsParentGivesIt(string parent, string child, string[] expected)
        {
            var expertise = Expertise();
            Assert.Equal(expected, expertise.GetInheritsProperties(parent, child));
            Assert.Equal(expected.Any(), expertise.CanInheritsProperties(parent, child));
            Assert.Equal(expected.Any(), expertise.CanInheritsVisualState(parent, child));
        }

        /// <summary>
        /// Mandatory maintenances are CB's TXR codes filtered by audit type: audit 1 drops M2 and
        /// keeps M1. M3 is not TXR, so it never appears, and a null type gives an empty list.
        /// </summary>
        [Theory]
        [InlineData("CB", 1, new[] { "M1" })]
        [InlineData("CB", 2, new[] { "M1", "M2" })]
        [InlineData("ST", 2, new string[0])]
        [InlineData(null, 2, new string[0])]
        public void MandatoryMaintenancesAreTheTxrOnesOfTheAuditType(string deviceType, int auditType, string[] expected)
        {
            var expertise = Expertise();
            Assert.Equal(expected, expertise.GetMaintenancesMandatoryForTXR(deviceType, auditType).Select(m => m.MaintenanceCode));
            // HasMandatoryMaintenance ignores the audit type and is true only for CB.
            Assert.Equal(deviceType == "CB", expertise.HasMandatoryMaintenance(deviceType));
        }

        [Theory]
        [InlineData("SITE", true, false, false)]
        [InlineData("SUB", false, true, false)]
        [InlineData("ST", false, false, true)]
        [InlineData("CB", false, false, false)]
        [InlineData("", false, false, false)]
        public void DeviceTypesAreSitesSubSitesOrSubstations(string code, bool isSite, bool isSubSite, bool isSubstation)
        {
            var expertise = Expertise();
            // Each answer comes from the type's DeviceType value; CB and an empty code are none of
            // the three.
            Assert.Equal((isSite, isSubSite, isSubstation), (expertise.IsSiteDeviceTypeCode(code), expertise.IsSubSiteDeviceTypeCode(code), expertise.IsSubstationDeviceTypeCode(code)));
        }

        [Fact]
        public void FindingsAreFilteredByTypeAndAuditType()
        {
            var expertise = Expertise();
            var visual = (int)ExpConstatRecType.VisualAppreciation;
            // Findings are filtered by record type and audit type: V2 only shows for audit type 2,
            // and S1 never shows because it is a security finding.
            Assert.Equal(new[] { "V1" }, expertise.GetFindings("CB", visual, 1).Select(f => f.Code));
            Assert.Equal(new[] { "V1", "V2" }, expertise.GetFindings("CB", visual, 2).Select(f => f.Code));
            Assert.False(expertise.HasFindings("ST", visual, 1));
            // Only CB has a security finding, so it is the only type listed.
            Assert.Equal(new[] { "CB" }, expertise.GetDeviceTypeCodeByFindingRecType(ExpConstatRecType.FindingTypeSecurity));
        }

        [Fact]
        public void PropertyDefsAreOrderedAndFilteredByGroupAndAuditType()
        {
            var expertise = Expertise();
            // Non-secondary codes are sorted by Ordre: A (1) then B (2). Audit type 2 adds X,
            // which comes first with Ordre 0.
            Assert.Equal(new[] { "A", "B" }, expertise.GetDevicePropertyDefs("CB", false, 1));
            Assert.Equal(new[] { "X", "A", "B" }, expertise.GetDevicePropertyDefs("CB", false, 2));
            Assert.Equal(new[] { "S" }, expertise.GetDevicePropertyDefs("CB", true, 1));
            Assert.Empty(expertise.GetDevicePropertyDefs("NONE", false, 1));
        }

        [Fact]
        public void PropertyCodesAreFoundByTypeAndProductIdentifiersByKind()
        {
            var expertise = Expertise();
            // Lookup by type gives the code of the definition with that type, or null when no
            // definition has it.
            Assert.Equal("BRAND", expertise.GetPropertyDefCodeByType(ExpPropertyDefType.BRAND));
            Assert.Null(expertise.GetPropertyDefCodeByType(ExpPropertyDefType.SerialNumber));
            // Types with no definition are skipped, so the SerialNumber entry adds nothing.
            Assert.Equal(new[] { "BRAND" }, expertise.GetPropertyDefs(new[] { ExpPropertyDefType.SerialNumber, ExpPropertyDefType.BRAND }));
            Assert.Equal(new[] { "BRAND" }, expertise.GetProductIdentifiers().Select(p => p.PropertyDefCode));
            Assert.True(expertise.IsPropertyProductIdentifier("BRAND"));
            // FIND is of the CareLevel type, so it is not a product identifier.
            Assert.False(expertise.IsPropertyProductIdentifier("FIND"));
        }

        [Fact]
        public void TheImagePathOfADeviceTypeDependsOnTheCountry()
        {
            var expertise = Expertise();
            // The path is built as
            // "RessourcesExpertises-{country}/images/{DeviceTypeImageName}.png"; a type that is
            // not found gives an empty string.
            Assert.Equal("RessourcesExpertises-33/images/st.png", expertise.GetLocalImagePath("ST", 33));
            Assert.Equal(string.Empty, expertise.GetLocalImagePath("NONE", 33));
        }
    }

    public class UserAndTrackingRulesTests
    {
        /// <summary>
        /// The row marked default wins, otherwise the lowest code is used: 7, 3, 9 give 3. With no
        /// audit types the answer is 0. A defaultCode of -1 marks no row.
        /// </summary>
        [Theory]
        [InlineData(new[] { 7, 3, 9 }, -1, 3)]
        [InlineData(new[] { 7, 3, 9 }, 9, 9)]
        [InlineData(new int[0], -1, 0)]
        public void TheDefaultAuditTypeIsTheMarkedOneElseTheLowest(int[] codes, int defaultCode, int expected)
        {
            var user = new LoguedUserSettings { AuditTypes = codes.Select(c => new AuditTypeModel { AuditTypeCode = c, IsDefault = c == defaultCode }).ToList() };
            Assert.Equal(expected, user.DefaultAuditType());
        }

        [Theory]
        [InlineData("mobile.site", true)]
        [InlineData("mobile.other", false)]
        [InlineData(" ", false)]
        public void AUserHasOnlyTheRightsGivenToIt(string right, bool expected)
        {
            // A right must match a listed one exactly, and a user with no rights list has none.
            Assert.Equal(expected, new LoguedUserSettings { Rights = new List<string> { "mobile.site" } }.HasRight(right));
            Assert.False(new LoguedUserSettings().HasRight("mobile.site"));
        }

        [Fact]
        public void AnErrorKeepsTheFirstValueOfANameAndAtMostTwentyParameters()
        {
            // Create wraps the exception in an error report whose builder calls chain; the 30
            // extra names push the count past the limit of 20.
            var error = new InvalidOperationException("x").Create()
                .WithParameter("a", 1).WithParameter("a", 2).WithParameter(" ", 3)
                .WithParameters(Enumerable.Range(0, 30).Select(i => new KeyValuePair<string, string>("p" + i, null)))
                .WithAttachment("log", "text").WithAttachment("log", "other");
            // The first value given for "a" is kept, stored as text.
            Assert.Equal("1", error.Parameters["a"]);
            Assert.Equal(20, error.Parameters.Count);
            // Attachments also keep the first value given for a name.
            Assert.Equal("text", error.Attachments["log"]);
            Assert.IsType<InvalidOperationException>(Error.Create(error.Exception).Exception);

            var binary = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x00, 0xFF };
            // Byte attachments are stored as base64 text and decode back to the same bytes,
            // including 0x00 and 0xFF.
            Assert.Equal(binary, Convert.FromBase64String(error.WithAttachment("image.png", binary).Attachments["image.png"]));
        }
    }
}
