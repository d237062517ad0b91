/*
 * Describes one game the launcher can serve: branding assets, service endpoints, font resource
 * keys, social links and per-platform install settings held in GameInstallInfo. GetInstall maps a
 * Platform to one of the three install blocks. CurrentInstall passes it
 * PlatformConfig.CurrentPlatform, so IsValidGameDirectory and GetExecutablePath read the settings
 * for the OS the process runs on. Both methods touch the file system on every call and cache no
 * result.
 */
using System;
using System.IO;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Профиль игры: оформление, адреса сервисов и параметры установки по платформам.
    /// </summary>
    public class GameProfile
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string LogoPath { get; set; } = string.Empty;

        public string BrandingImagePath { get; set; } = string.Empty;

        public string BackgroundImagePath { get; set; } = string.Empty;

        public string AccentColor { get; set; } = "#FFD54036";

        public string NewsApiUrl { get; set; } = string.Empty;

        public string PlayersApiUrl { get; set; } = string.Empty;

        public string UpdateServerUrl { get; set; } = string.Empty;

        public string NewsTitleFontFamilyKey { get; set; } = "Font.BebasNeueCyrillic";

        public string TabNameFontFamilyKey { get; set; } = "Font.Gilroy";

        public string WebsiteUrl { get; set; } = string.Empty;

        public string DiscordUrl { get; set; } = string.Empty;

        public string TelegramUrl { get; set; } = string.Empty;

        public string SteamFolderName { get; set; } = string.Empty;

        public GameInstallInfo Windows { get; set; } = new GameInstallInfo();

        public GameInstallInfo MacOS { get; set; } = new GameInstallInfo();

        public GameInstallInfo Linux { get; set; } = new GameInstallInfo();

        /// <summary>
        /// Only Windows, MacOS and Linux map to a block; any other value, including
        /// Platform.Unknown from PlatformConfig, throws PlatformNotSupportedException.
        /// </summary>
        public GameInstallInfo GetInstall(Platform platform)
        {
            return platform switch
            {
                Platform.Windows => Windows,
                Platform.MacOS => MacOS,
                Platform.Linux => Linux,
                _ => throw new PlatformNotSupportedException($"Платформа {platform} не поддерживается")
            };
        }

        /// <summary>
        /// This is evaluated on each access, so on an unrecognised OS the exception from GetInstall
        /// surfaces here.
        /// </summary>
        public GameInstallInfo CurrentInstall => GetInstall(PlatformConfig.CurrentPlatform);

        /// <summary>
        /// A folder counts as a game directory when it exists and at least one indicator names an
        /// existing subdirectory inside it. An empty indicator list therefore always yields false.
        /// </summary>
        public bool IsValidGameDirectory(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return false;
            }

            foreach (var indicator in CurrentInstall.ValidationIndicators)
            {
                if (Directory.Exists(Path.Combine(path, indicator)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the combined path only when the target exists on disk, otherwise null. A missing
        /// game path or an empty ExecutableName also gives null.
        /// </summary>
        public string? GetExecutablePath(string gamePath)
        {
            if (string.IsNullOrEmpty(gamePath))
            {
                return null;
            }

            var install = CurrentInstall;
            if (string.IsNullOrEmpty(install.ExecutableName))
            {
                return null;
            }

            var executablePath = Path.Combine(gamePath, install.ExecutableName);

            // На macOS исполняемый файл — это каталог .app.
            if (install.LaunchMethod == LaunchMethod.MacOSOpen)
            {
                return Directory.Exists(executablePath) ? executablePath : null;
            }

            return File.Exists(executablePath) ? executablePath : null;
        }
    }

    /// <summary>
    /// Параметры установки игры для одной платформы.
    /// </summary>
    public class GameInstallInfo
    {
        public LaunchMethod LaunchMethod { get; set; }

        public string? LdPreload { get; set; }

        public bool RequiresDotNetRuntime { get; set; }

        public string ExecutableName { get; set; } = string.Empty;

        public string[] ValidationIndicators { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Defaults to major version 8 when a profile does not set it.
        /// </summary>
        public int RequiredDotNetMajorVersion { get; set; } = 8;
    }
}
