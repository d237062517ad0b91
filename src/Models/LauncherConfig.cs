/*
 * Models the launcher settings persisted as JSON through Newtonsoft attributes. One root groups
 * per-profile install data with the game, update, window, logging and network settings. The static
 * helpers take a config instance and work on its GameProfiles map, which is keyed by profile id.
 * GetOrCreateGameProfileEntry adds a missing entry, SetInstallPathForProfile goes through it to
 * change a path, and the read helpers never create entries. Clone makes a copy by a JSON round
 * trip, so only serialized members survive it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Настройки лаунчера, сохраняемые в launcher.json.
    /// </summary>
    public class LauncherConfig
    {
        /// <summary>
        /// FormatVersion stays nullable, so a file lacking the field deserializes to null instead
        /// of 0.
        /// </summary>
        public const int CurrentFormatVersion = 1;

        /// <summary>
        /// Install paths compare case-insensitively on Windows and macOS and case-sensitively
        /// elsewhere. For example, C:\Games and c:\games count as the same path on Windows, so
        /// SetInstallPathForProfile keeps the stored version data.
        /// </summary>
        public static readonly StringComparison InstallPathComparison =
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

        [JsonProperty("formatVersion")]
        public int? FormatVersion { get; set; }

        [JsonProperty("selectedGameId")]
        public string? SelectedGameId { get; set; }

        /// <summary>
        /// A fresh GUID is generated for each new instance; when the JSON supplies clientId, the
        /// deserialized value replaces it.
        /// </summary>
        [JsonProperty("clientId")]
        public string ClientId { get; set; } = Guid.NewGuid().ToString();

        [JsonProperty("language")]
        public string Language { get; set; } = "ru";

        /// <summary>
        /// A JSON null sets this map to null, which is why the static helpers check for it.
        /// </summary>
        [JsonProperty("gameProfiles")]
        public Dictionary<string, GameProfileConfigEntry> GameProfiles { get; set; } = new(StringComparer.Ordinal);

        [JsonProperty("gameSettings")]
        public GameSettings GameSettings { get; set; } = new GameSettings();

        [JsonProperty("updateSettings")]
        public UpdateSettings UpdateSettings { get; set; } = new UpdateSettings();

        [JsonProperty("windowSettings")]
        public WindowSettings WindowSettings { get; set; } = new WindowSettings();

        [JsonProperty("loggingSettings")]
        public LoggingSettings LoggingSettings { get; set; } = new LoggingSettings();

        [JsonProperty("network")]
        public NetworkSettings Network { get; set; } = new NetworkSettings();

        /// <summary>
        /// Both timestamps default to the UTC time at construction and are overwritten by any
        /// values read from JSON.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        [JsonProperty("lastModified")]
        public DateTime LastModified { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Serializing and deserializing copies every JsonProperty member, and the nested settings
        /// objects become new instances. A null deserialization result falls back to a default
        /// instance.
        /// </summary>
        public LauncherConfig Clone()
        {
            return JsonConvert.DeserializeObject<LauncherConfig>(JsonConvert.SerializeObject(this)) ?? new LauncherConfig();
        }

        /// <summary>
        /// Recreates a null GameProfiles map before the lookup, then inserts a new empty entry
        /// under profileId if none exists. The returned entry is therefore always stored in the
        /// config.
        /// </summary>
        public static GameProfileConfigEntry GetOrCreateGameProfileEntry(LauncherConfig config, string profileId)
        {
            config.GameProfiles ??= new Dictionary<string, GameProfileConfigEntry>(StringComparer.Ordinal);

            if (!config.GameProfiles.TryGetValue(profileId, out var entry))
            {
                entry = new GameProfileConfigEntry();
                config.GameProfiles[profileId] = entry;
            }

            return entry;
        }

        /// <summary>
        /// Задаёт путь установки для профиля; при смене пути сбрасывает сведения об установленной версии.
        /// </summary>
        public static void SetInstallPathForProfile(LauncherConfig config, string profileId, string newPath)
        {
            var entry = GetOrCreateGameProfileEntry(config, profileId);
            // A null path is stored as empty, so passing null and passing an empty string behave
            // the same.
            var path = newPath ?? string.Empty;

            // Only a real change resets GameVersion, LastUpdate and LastIntegrityCheck. Setting
            // the same path, or on Windows or macOS one that differs only in case, keeps them.
            if (!string.Equals(entry.InstallPath, path, InstallPathComparison))
            {
                entry.InstallPath = path;
                entry.GameVersion = string.Empty;
                entry.LastUpdate = null;
                entry.LastIntegrityCheck = null;
            }
        }

        /// <summary>
        /// This lookup is read-only: a missing map, a missing entry or a blank path all return
        /// empty, and no entry is created.
        /// </summary>
        public static string GetGamePathForProfile(LauncherConfig config, string profileId)
        {
            if (config.GameProfiles != null
                && config.GameProfiles.TryGetValue(profileId, out var entry)
                && !string.IsNullOrWhiteSpace(entry.InstallPath))
            {
                return entry.InstallPath;
            }

            return string.Empty;
        }

        public static string GetGamePathForSelectedProfile(LauncherConfig config)
        {
            // A blank SelectedGameId falls back to the default profile's id, matching
            // GameProfileRegistry.GetById.
            var profileId = string.IsNullOrWhiteSpace(config.SelectedGameId)
                ? GameProfileRegistry.PelbelixGG.Id
                : config.SelectedGameId;
            return GetGamePathForProfile(config, profileId);
        }
    }

    public class GameProfileConfigEntry
    {
        [JsonProperty("lastUpdate")]
        public DateTime? LastUpdate { get; set; }

        [JsonProperty("lastIntegrityCheck")]
        public DateTime? LastIntegrityCheck { get; set; }

        [JsonProperty("installPath")]
        public string InstallPath { get; set; } = string.Empty;

        [JsonProperty("gameVersion")]
        public string GameVersion { get; set; } = string.Empty;
    }

    public class GameSettings
    {
        [JsonProperty("useCustomPath")]
        public bool UseCustomPath { get; set; }

        [JsonProperty("launchThroughSteam")]
        public bool LaunchThroughSteam { get; set; }

        [JsonProperty("autoDetectGame")]
        public bool AutoDetectGame { get; set; } = true;

        [JsonProperty("autoDetectSteamPath")]
        public bool AutoDetectSteamPath { get; set; } = true;
    }

    public class UpdateSettings
    {
        [JsonProperty("autoDownloadGame")]
        public bool AutoDownloadGame { get; set; }

        [JsonProperty("autoDownloadLauncher")]
        public bool AutoDownloadLauncher { get; set; }

        [JsonProperty("maxDownloadSpeed")]
        public int MaxDownloadSpeedKbps { get; set; }

        [JsonProperty("autoCheck")]
        public bool AutoCheck { get; set; } = true;

        [JsonProperty("checkLauncherUpdates")]
        public bool CheckLauncherUpdates { get; set; } = true;

        [JsonProperty("verifyFiles")]
        public bool VerifyFiles { get; set; } = true;

        [JsonProperty("useDifferentialUpdates")]
        public bool UseDifferentialUpdates { get; set; } = true;
    }

    public class NetworkSettings
    {
        [JsonProperty("useProxy")]
        public bool UseProxy { get; set; }

        [JsonProperty("timeout")]
        public int Timeout { get; set; } = 30000;

        [JsonProperty("retryCount")]
        public int RetryCount { get; set; } = 3;

        [JsonProperty("useSSL")]
        public bool UseSSL { get; set; } = true;

        [JsonProperty("proxyAddress")]
        public string ProxyAddress { get; set; } = string.Empty;

        [JsonProperty("proxyPort")]
        public int ProxyPort { get; set; } = 8080;

        [JsonProperty("proxyUsername")]
        public string ProxyUsername { get; set; } = string.Empty;

        [JsonProperty("proxyPassword")]
        public string ProxyPassword { get; set; } = string.Empty;
    }

    public class WindowSettings
    {
        [JsonProperty("alwaysOnTop")]
        public bool AlwaysOnTop { get; set; }

        [JsonProperty("minimizeToTray")]
        public bool MinimizeToTray { get; set; }

        /// <summary>
        /// Window position and size are nullable, so an absent value can be told apart from zero.
        /// </summary>
        [JsonProperty("positionX")]
        public double? PositionX { get; set; }

        [JsonProperty("positionY")]
        public double? PositionY { get; set; }

        [JsonProperty("width")]
        public double? Width { get; set; }

        [JsonProperty("height")]
        public double? Height { get; set; }

        [JsonProperty("rememberPosition")]
        public bool RememberPosition { get; set; } = true;
    }

    public class LoggingSettings
    {
        [JsonProperty("saveToFile")]
        public bool SaveToFile { get; set; } = true;

        [JsonProperty("clearOldLogs")]
        public bool ClearOldLogs { get; set; } = true;

        [JsonProperty("maxFileSizeMB")]
        public int MaxFileSizeMB { get; set; } = 10;

        [JsonProperty("retentionDays")]
        public int RetentionDays { get; set; } = 30;
    }
}
