/*
 * Settings holding three last-update or last-download dates, each stored as a string.
 */
namespace dorvefen.crossplatform.core.Settings
{
    public class GlobalSettingsModel : ISettings
    {
        public string PhysicalQuantityLastUpdateDate { get; set; }
        public string CatalogueLastDownload { get; set; }
        public string BfsCatalogLastDownload { get; set; }
    }
}
