/*
 * Detects the running OS and derives from it the per-user settings folder, the config file path
 * and the logs folder. GetConfigFilePath creates the folder as a side effect, while
 * GetLogsDirectory only builds a path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Определение текущей платформы и путей к конфигурации лаунчера.
    /// </summary>
    public static class PlatformConfig
    {
        /// <summary>
        /// Checks run in the order Windows, macOS, Linux. Any other OS gives Unknown, which
        /// GetConfigDirectory and GameProfile.GetInstall reject with PlatformNotSupportedException.
        /// </summary>
        public static Platform CurrentPlatform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Platform.Windows;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return Platform.MacOS;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    return Platform.Linux;
                }

                return Platform.Unknown;
            }
        }

        /// <summary>
        /// Uses the roaming application data folder on Windows, Library/Application Support under
        /// the home folder on macOS, and .config under the home folder on Linux.
        /// </summary>
        public static string GetConfigDirectory()
        {
            return CurrentPlatform switch
            {
                Platform.Windows => Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelbelix-Launcher"),
                Platform.MacOS => Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Pelbelix-Launcher"),
                Platform.Linux => Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "Pelbelix-Launcher"),
                _ => throw new PlatformNotSupportedException($"Платформа {CurrentPlatform} не поддерживается")
            };
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so calling this repeatedly
        /// is harmless.
        /// </summary>
        public static string GetConfigFilePath()
        {
            var configDirectory = GetConfigDirectory();
            Directory.CreateDirectory(configDirectory);
            return Path.Combine(configDirectory, "launcher.json");
        }

        public static string GetLogsDirectory()
        {
            return Path.Combine(GetConfigDirectory(), "Logs");
        }
    }
}
