/*
 * Holds the fixed set of game profiles as static instances and exposes them in All for lookup by
 * Id. Each profile fills all three platform blocks with an executable name, folder indicators and
 * a launch method. The macOS blocks use MacOSOpen, so GameProfile.GetExecutablePath expects a
 * directory there. Any single existing indicator folder is enough for
 * GameProfile.IsValidGameDirectory to accept a path, which matters where a block lists several.
 * GetById searches All with ordinal equality on Id and falls back to the first profile.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Реестр поддерживаемых игровых профилей.
    /// </summary>
    public static class GameProfileRegistry
    {
        /// <summary>
        /// This is the default profile: GetById and LauncherConfig.GetGamePathForSelectedProfile
        /// both fall back to it when no id matches or none is set. Its TelegramUrl is empty, so
        /// code reading that field must handle the empty case.
        /// </summary>
        public static readonly GameProfile PelbelixGG = new GameProfile
        {
            Id = "pelbelix_gg",
            Name = "PELBELIX.GG",
            LogoPath = "avares://Pelbelix-Launcher/Assets/logo_pelbelix_gg.png",
            BrandingImagePath = "avares://Pelbelix-Launcher/Assets/branding_pelbelix_gg.png",
            BackgroundImagePath = "avares://Pelbelix-Launcher/Assets/background_pelbelix_gg.webp",
            AccentColor = "#FF872020",
            NewsApiUrl = "https://pelbelix.example/api/news",
            PlayersApiUrl = "https://pelbelix.example/api/players",
            UpdateServerUrl = "https://updates.pelbelix.example",
            NewsTitleFontFamilyKey = "Font.BebasNeueCyrillic",
            TabNameFontFamilyKey = "Font.BebasNeueCyrillic",
            WebsiteUrl = "https://pelbelix.example/",
            DiscordUrl = "https://discord.gg/exampleinvite",
            TelegramUrl = "",
            SteamFolderName = "7 Days To Die",
            Windows = new GameInstallInfo
            {
                ExecutableName = "7DaysToDie.exe",
                ValidationIndicators = new[] { "7DaysToDie_Data" },
                LaunchMethod = LaunchMethod.Direct
            },
            Linux = new GameInstallInfo
            {
                ExecutableName = "7DaysToDie.x86_64",
                ValidationIndicators = new[] { "7DaysToDie_Data" },
                LaunchMethod = LaunchMethod.Direct
            },
            MacOS = new GameInstallInfo
            {
                ExecutableName = "7DaysToDie_EAC.app",
                ValidationIndicators = new[] { "7DaysToDie.app", "7DaysToDie_EAC.app", "Data" },
                LaunchMethod = LaunchMethod.MacOSOpen
            }
        };

        /// <summary>
        /// The Windows and Linux blocks set RequiresDotNetRuntime and leave
        /// RequiredDotNetMajorVersion at the default 8. The Linux block also sets LdPreload to a
        /// library name. The macOS block sets neither, so there both keep their defaults of false
        /// and null.
        /// </summary>
        public static readonly GameProfile Alvevo = new GameProfile
        {
            Id = "alvevo",
            Name = "Alvevo",
            LogoPath = "avares://Pelbelix-Launcher/Assets/logo_alvevo.png",
            BrandingImagePath = "avares://Pelbelix-Launcher/Assets/branding_alvevo.png",
            BackgroundImagePath = "avares://Pelbelix-Launcher/Assets/background_telsato.webp",
            AccentColor = "#FFD36452",
            NewsApiUrl = "https://alvevo.example/api/news",
            PlayersApiUrl = "https://alvevo.example/api/players",
            UpdateServerUrl = "https://updates.alvevo.example",
            NewsTitleFontFamilyKey = "Font.GilroyExtraBold",
            TabNameFontFamilyKey = "Font.Righteous",
            WebsiteUrl = "https://alvevo.example/",
            DiscordUrl = "https://discord.gg/alvevo",
            TelegramUrl = "https://t.me/AlveVo",
            SteamFolderName = "Megabonk",
            Windows = new GameInstallInfo
            {
                ExecutableName = "Megabonk.exe",
                ValidationIndicators = new[] { "Megabonk_Data" },
                LaunchMethod = LaunchMethod.Direct,
                RequiresDotNetRuntime = true
            },
            Linux = new GameInstallInfo
            {
                ExecutableName = "Megabonk.x86_64",
                ValidationIndicators = new[] { "Megabonk_Data" },
                LaunchMethod = LaunchMethod.Direct,
                LdPreload = "version.so",
                RequiresDotNetRuntime = true
            },
            MacOS = new GameInstallInfo
            {
                ExecutableName = "Megabonk.app",
                ValidationIndicators = new[] { "Megabonk.app" },
                LaunchMethod = LaunchMethod.MacOSOpen
            }
        };

        /// <summary>
        /// The order here is the search order for GetById. If two profiles shared an Id, the later
        /// one could never be returned, because FirstOrDefault stops at the first match.
        /// </summary>
        public static readonly IReadOnlyList<GameProfile> All = new[] { PelbelixGG, Alvevo };

        /// <summary>
        /// Возвращает профиль по идентификатору; при отсутствии — профиль по умолчанию.
        /// </summary>
        public static GameProfile GetById(string id)
        {
            // An unknown, null or empty id returns PelbelixGG and never null, so a stale
            // selectedGameId in the config still loads a profile.
            return All.FirstOrDefault(p => p.Id == id) ?? PelbelixGG;
        }
    }
}
