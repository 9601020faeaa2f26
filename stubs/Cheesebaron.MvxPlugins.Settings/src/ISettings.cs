// Stand-in for Cheesebaron.MvxPlugins.Settings' ISettings (not served by any registry): the members the services call.
namespace Cheesebaron.MvxPlugins.Settings
{
    public interface ISettings
    {
        /// <summary>
        /// The value stored under the key, or defaultValue when there is none.
        /// </summary>
        T GetValue<T>(string key, T defaultValue = default);

        void AddOrUpdateValue<T>(string key, T value);

        void ClearAllValues();
    }
}
