/*
 * Carries the outcome of a game-file check: success and update flags, an optional update plan and
 * manifest, error text and kind, and the manifest version string.
 */
namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Результат проверки целостности файлов игры.
    /// </summary>
    public partial class GameFilesIntegrityResult
    {
        public bool VerificationSucceeded { get; set; }

        public bool RequiresUpdate { get; set; }

        public bool IsValid { get; set; }

        public UpdatePlan? UpdatePlan { get; set; }

        public Manifest? Manifest { get; set; }

        public string? ErrorMessage { get; set; }

        public GameFilesErrorKind ErrorKind { get; set; }

        public string ManifestVersion { get; set; } = string.Empty;
    }
}
