/*
 * Filter visibility settings: Displayed and the nameplate filter default to true, and the
 * reference filter defaults to false.
 */
namespace dorvefen.crossplatform.core.Settings
{
    public class DeviceFilterSetting : ISettings
    {
        public bool Displayed { get; set; } = true;
        public bool DisplayedReferenceFilter { get; set; }
        public bool DisplayedNameplateFilter { get; set; } = true;
    }
}
