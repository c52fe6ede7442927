/*
 * Persists two JSON files in a ZalreFen folder under the user's local application data: the app
 * settings and the enrolled device identity. Every load and save in this process passes through
 * one shared semaphore, so a load waits for a save in progress and two saves never interleave. A
 * missing settings file yields default settings, while a missing device file yields null.
 */
using System.IO;
using System.Text.Json;
using ZalreFen.Models;

namespace ZalreFen.Services
{
    /// <summary>
    /// settings.json and device.json under LocalApplicationData/ZalreFen.
    /// </summary>
    public static class LocalStorage
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        // Several handlers save settings without waiting for each other; writes go one at a time.
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The folder is created only when saving; a load from a missing folder simply finds no
        /// file.
        /// </summary>
        internal static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalreFen");

        private static string SettingsPath => Path.Combine(Folder, "settings.json");
        private static string DevicePath => Path.Combine(Folder, "device.json");

        public static async Task<AppSettings> LoadSettingsAsync()
            => await LoadAsync<AppSettings>(SettingsPath) ?? new AppSettings();

        public static Task SaveSettingsAsync(AppSettings settings) => SaveAsync(SettingsPath, settings);

        public static Task<DeviceIdentity?> LoadDeviceAsync() => LoadAsync<DeviceIdentity>(DevicePath);

        public static Task SaveDeviceAsync(DeviceIdentity device) => SaveAsync(DevicePath, device);

        public static void ClearDevice()
        {
            // Runs without the gate and logs even when there was no file to delete.
            if (File.Exists(DevicePath))
                File.Delete(DevicePath);
            Logger.Info("Device identity cleared");
        }

        private static async Task<T?> LoadAsync<T>(string path) where T : class
        {
            await Gate.WaitAsync();
            try
            {
                if (!File.Exists(path)) return null;
                await using var stream = File.OpenRead(path);
                // A file holding the JSON literal null yields null, which LoadSettingsAsync turns
                // into defaults; malformed JSON throws JsonException to the caller.
                return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions);
            }
            finally { Gate.Release(); }
        }

        private static async Task SaveAsync<T>(string path, T value)
        {
            await Gate.WaitAsync();
            try
            {
                Directory.CreateDirectory(Folder);
                // Serializes first, then writes the whole file, replacing any earlier content.
                await File.WriteAllTextAsync(path, JsonSerializer.Serialize(value, JsonOptions));
            }
            finally { Gate.Release(); }
        }
    }
}
