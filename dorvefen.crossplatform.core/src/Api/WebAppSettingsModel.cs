using dorvefen.crossplatform.core.Settings;

namespace dorvefen.crossplatform.core.Api
{
    /// <summary>
    /// Settings the web API gives the app; times are in milliseconds unless named otherwise.
    /// </summary>
    public class WebAppSettingsModel : ISettings
    {
        public string CatalogueLastUpdateDate { get; set; }
        public bool IsBfsCatalog { get; set; }
        /// <summary>
        /// -1 when no expertise is available.
        /// </summary>
        public int ExpertiseVersion { get; set; } = -1;
        public string PhysicalQuantityLastUpdateDate { get; set; }
        public int DeviceNameplateMinYear { get; set; }
        public int DeviceNameplateMaxYear { get; set; }
        public int RestrictScopeLimit { get; set; }
        public int SessionValidityTime { get; set; }
        public int SiteDeviceBulkInsertMaxQuantity { get; set; }
        public int SitesListTimerSyncCount { get; set; }
        /// <summary>
        /// How long the app waits for the web API before offering to work offline; before the
        /// first download of these settings the app waits 5 seconds.
        /// </summary>
        public int StartOfflineModeTimer { get; set; } = 5000;
        public int WebTokenValiditySeconds { get; set; }
        public string TXRColorError { get; set; }
        public string TXRColorFullyFilled { get; set; }
        public string TXRColorMediumFilled { get; set; }
        public string TXRColorLowFilled { get; set; }
        public string TXRColorLevelDefault { get; set; }
    }
}
