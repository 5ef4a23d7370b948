/*
 * Saves and loads a SerialBridgeConfig as indented JSON under a per-user application-data folder.
 * Every path helper goes through GetAppFolder, so that folder exists before any file in it is
 * touched. Both a successful save and a successful load write the profile's path into a pointer
 * file. TryGetLastProfilePath reads that pointer back so the last profile can be reopened.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SerialBridgeSniffer
{
    public static class ProfileStore
    {
        /// <summary>
        /// Enums are written as their names, so Parity.None is stored as "None" rather than 0.
        /// Reading uses the same converter, which is why one options instance serves both
        /// directions.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so this can be called on
        /// every path lookup.
        /// </summary>
        public static string GetAppFolder()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var folder = Path.Combine(appData, "SerialBridgeSniffer");
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetDefaultProfilePath()
            => Path.Combine(GetAppFolder(), "profile.json");

        public static string GetLastProfilePointerPath()
            => Path.Combine(GetAppFolder(), "last_profile.txt");

        /// <summary>
        /// The pointer is updated only after the write returns; a failed write throws before it,
        /// leaving the previous last-profile path in place.
        /// </summary>
        public static void SaveProfile(string path, SerialBridgeConfig cfg)
        {
            var json = JsonSerializer.Serialize(cfg, JsonOptions);
            File.WriteAllText(path, json);
            SetLastProfilePath(path);
        }

        public static SerialBridgeConfig LoadProfile(string path)
        {
            // The pointer is left untouched here.
            if (!File.Exists(path))
                return null; // <- 여기로 들어오면: 경로는 잡혔는데 파일이 없음

            var json = File.ReadAllText(path);
            var cfg = JsonSerializer.Deserialize<SerialBridgeConfig>(json, JsonOptions);
            // This catches a file whose JSON is the literal null. The pointer is updated only for
            // a profile that actually loaded.
            if (cfg == null) return null;
            SetLastProfilePath(path);
            return cfg;
        }

        public static void SetLastProfilePath(string path)
            => File.WriteAllText(GetLastProfilePointerPath(), path);

        public static string TryGetLastProfilePath()
        {
            var pointer = GetLastProfilePointerPath();
            if (!File.Exists(pointer)) return null;

            // Trim drops trailing whitespace or a newline. The path returned may name a file that
            // no longer exists, and LoadProfile then returns null.
            var p = File.ReadAllText(pointer).Trim();
            if (string.IsNullOrWhiteSpace(p)) return null;

            return p;
        }
    }
}
