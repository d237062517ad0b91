/*
 * Holds launcher status, a readiness flag, optional error text, integer progress and the optional
 * active profile id.
 */
namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Текущее состояние лаунчера.
    /// </summary>
    public class LauncherState
    {
        public LauncherStatus Status { get; set; }

        public bool IsReady { get; set; }

        public string? ErrorMessage { get; set; }

        public int Progress { get; set; }

        public string? ProfileId { get; set; }
    }
}
