/*
 * Reads and writes AppSettings as indented JSON in a single file beside the program.
 */
using System;
using System.IO;
using System.Text.Json;

namespace F40Shared
{
    internal static class SettingsManager
    {
        // One settings file beside the program
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "F40Demo.settings.json");

        public static AppSettings Load()
        {
            if (!File.Exists(FilePath))
                return new AppSettings();

            // A missing file or a literal null yields defaults, while malformed JSON throws
            // JsonException. Keys match property names case-sensitively.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
