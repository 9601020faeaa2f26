// Stand-in for Cheesebaron.MvxPlugins.Settings' device settings (not served by any registry): kept in a JSON file.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cheesebaron.MvxPlugins.Settings
{
    /// <summary>
    /// Settings kept in one JSON file (key to JSON value), written on each change, so they survive a restart.
    /// </summary>
    public class FileSettings : ISettings
    {
        private readonly string filePath;
        private readonly Dictionary<string, JsonElement> values;
        // One lock for every instance: a run started again over the same file never reads it half written.
        private static readonly object sync = new object();

        public FileSettings(string filePath)
        {
            this.filePath = filePath;
            lock (sync)
            {
                values = File.Exists(filePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(filePath))
                    : new Dictionary<string, JsonElement>();
            }
        }

        public T GetValue<T>(string key, T defaultValue = default)
        {
            lock (sync)
            {
                return values.TryGetValue(key, out var value) ? value.Deserialize<T>() : defaultValue;
            }
        }

        public void AddOrUpdateValue<T>(string key, T value)
        {
            lock (sync)
            {
                values[key] = JsonSerializer.SerializeToElement(value);
                Save();
            }
        }

        public void ClearAllValues()
        {
            lock (sync)
            {
                values.Clear();
                Save();
            }
        }

        private void Save()
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(folder);
            File.WriteAllText(filePath, JsonSerializer.Serialize(values));
        }
    }
}
