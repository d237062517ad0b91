/*
 * Wraps a Velopack update manager and the update it found, and exposes only the target release
 * version as text. The manager and update info stay internal to the assembly.
 */
using Velopack;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Найденное обновление лаунчера, готовое к загрузке и применению.
    /// </summary>
    public sealed class LauncherUpdateHandle
    {
        internal UpdateManager Manager { get; }

        internal UpdateInfo Info { get; }

        public string Version { get; }

        internal LauncherUpdateHandle(UpdateManager manager, UpdateInfo info)
        {
            Manager = manager;
            Info = info;
            Version = info.TargetFullRelease.Version.ToString();
        }
    }
}
