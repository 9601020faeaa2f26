namespace dorvefen.crossplatform.core.Settings
{
    /// <summary>
    /// Marks a model that SettingsService stores as one settings entry.
    /// </summary>
    public interface ISettings
    {
    }
}
