/*
 * Settings object with one integer ExpertiseVersion, which is zero by default.
 */
namespace dorvefen.crossplatform.core.Settings
{
    public class LocalSettingsModel : ISettings
    {
        public int ExpertiseVersion { get; set; }
    }
}
