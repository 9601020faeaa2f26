/*
 * Mirrors the web API's shape of a site: one diagnostic and a list of root-item entries. The
 * diagnostic holds the devices. Each device carries its property values, findings, risks,
 * recommendations and maintenances as nested lists. None of the lists has an initializer, so each
 * is null until assigned, and code reading them must allow for that.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Api
{
    /// <summary>
    /// A site with its diagnostic and devices, as the web API sends and receives it.
    /// </summary>
    public class SiteModel
    {
        public string Name { get; set; }
        public string AccountName { get; set; }
        public string AccountShortName { get; set; }
        public string SEAccountId { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string StateProvince { get; set; }
        public string CountryFree { get; set; }
        /// <summary>
        /// A plain int id, next to the free-text country above.
        /// </summary>
        public int CountryId { get; set; }
        public string GPS { get; set; }
        public string TemporaryCode { get; set; }
        public string TemporaryBFOAccountName { get; set; }
        public DiagnosticModel Diagnostic { get; set; }
        /// <summary>
        /// Each entry names a device by its int id, with a ManageAll flag.
        /// </summary>
        public List<SiteRootItemModel> SiteRootItems { get; set; }
    }

    public class SiteRootItemModel
    {
        public int DeviceId { get; set; }
        public bool ManageAll { get; set; }
    }

    public class DiagnosticModel
    {
        /// <summary>
        /// Nullable ids: null when no attachment or photo is set.
        /// </summary>
        public int? AttachementId { get; set; }
        public int? SitePhotoId { get; set; }
        public string ContactName { get; set; }
        public string ContactPhone { get; set; }
        public string ContactEmail { get; set; }
        public string WorkorderContactName { get; set; }
        /// <summary>
        /// Plain int codes, not enums, so no range is checked here.
        /// </summary>
        public int ProfilType { get; set; }
        public int DiagnosticState { get; set; }
        public List<DeviceModel> Devices { get; set; }
    }

    public class DeviceModel
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a device can carry no parent id.
        /// </summary>
        public int? DeviceParentId { get; set; }
        public string DeviceTypeCode { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Int position value, also carried by TreeViewDevice.
        /// </summary>
        public int Ordre { get; set; }
        public int Quantite { get; set; }
        public string ProductRefCode { get; set; }
        public string VisualStateCode { get; set; }
        public string ObsolescenceCode { get; set; }
        public string NextRecommendedMaintenanceCode { get; set; }
        public string NextRecommendedMaintenanceValue { get; set; }
        /// <summary>
        /// A second pair of ids, held as strings beside the int Id and DeviceParentId.
        /// </summary>
        public string SyncDeviceId { get; set; }
        public string SyncParentDeviceId { get; set; }
        public int? PhotoId { get; set; }
        public int? TechnicalPhotoId { get; set; }
        /// <summary>
        /// The flag goes with the photo id and the three texts that follow.
        /// </summary>
        public bool IsImminentDanger { get; set; }
        public int? ImminentDangerPhotoId { get; set; }
        public string ImminentDangerObservation { get; set; }
        public string ImminentDangerRisk { get; set; }
        public string ImminentDangerReco { get; set; }
        /// <summary>
        /// Property values pair a PropertyDefCode with a text value, whatever the property's
        /// format.
        /// </summary>
        public List<DevicePropertyValueModel> DevicePropertyValues { get; set; }
        public List<ConstatModel> Constats { get; set; }
        public List<RisqueModel> Risques { get; set; }
        public List<RecommandationModel> Recommandations { get; set; }
        public List<MaintenanceModel> Maintenances { get; set; }
    }

    public class DevicePropertyValueModel
    {
        public string PropertyDefCode { get; set; }
        public string Value { get; set; }
    }

    public class ConstatModel
    {
        public string ConstatCode { get; set; }
        public bool Checked { get; set; }
        public int? PhotoId { get; set; }
        public string CustomKey { get; set; }
        public string CustomValue { get; set; }
        /// <summary>
        /// Int code of the finding's kind; ExpConstatRecType lists such kinds.
        /// </summary>
        public int ConstatType { get; set; }
        public string Comment { get; set; }
    }

    public class RisqueModel
    {
        public string RisqueCode { get; set; }
        public int? PhotoId { get; set; }
        public string CustomKey { get; set; }
        public string CustomValue { get; set; }
        public int RisqueType { get; set; }
        public bool PersonalRisk { get; set; }
        public string MaintenanceCode { get; set; }
    }

    public class RecommandationModel
    {
        public string RecommandationCode { get; set; }
        public int? PhotoId { get; set; }
        public string CustomKey { get; set; }
        public string CustomValue { get; set; }
        public int RecommandationType { get; set; }
        public string MaintenanceCode { get; set; }
    }

    public class MaintenanceModel
    {
        public string MaintenanceCode { get; set; }
        public string ConstatCode { get; set; }
        /// <summary>
        /// Carried as text, not a DateTime, so no date format is enforced here.
        /// </summary>
        public string Date { get; set; }
        /// <summary>
        /// Plain int, with no check against any list of frequencies.
        /// </summary>
        public int Frequence { get; set; }
        public string Commentaire { get; set; }
        public string Auteur { get; set; }
    }
}
