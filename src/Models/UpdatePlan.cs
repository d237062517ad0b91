/*
 * Collects what an update run must do: components to download or reconcile, folders to back up,
 * verify-only failures and protected paths, plus a separate progress record for reporting. The
 * derived properties are recomputed from the lists on each read, so they stay in step with later
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// План обновления: компоненты к загрузке и согласованию, папки для резервного копирования.
    /// </summary>
    public class UpdatePlan
    {
        public List<Component> ComponentsToDownload { get; set; } = new List<Component>();

        public List<Component> ComponentsToReconcile { get; set; } = new List<Component>();

        public List<string> FoldersToBackup { get; set; } = new List<string>();

        public List<string> VerifyOnlyFailures { get; set; } = new List<string>();

        public List<string> ProtectedRootPaths { get; set; } = new List<string>();

        /// <summary>
        /// Both protected sets compare case-insensitively, so two casings of one path count as one
        /// entry.
        /// </summary>
        public HashSet<string> RootScopeProtectedFiles { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> RootScopeProtectedDirectories { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sums the archive sizes of components to download, with a missing archive adding 0. For
        /// example, archives of 100 and 250 plus one component without an archive give 350.
        /// </summary>
        public long TotalDownloadSize => ComponentsToDownload.Sum(c => c.Archive?.Size ?? 0L);

        public int ComponentsToDownloadCount => ComponentsToDownload.Count;

        public int ComponentsToReconcileCount => ComponentsToReconcile.Count;

        public int FoldersToBackupCount => FoldersToBackup.Count;

        public int VerifyOnlyFailuresCount => VerifyOnlyFailures.Count;

        /// <summary>
        /// VerifyOnlyFailures and the protected paths do not count as changes.
        /// </summary>
        public bool HasChanges => ComponentsToDownloadCount > 0 || ComponentsToReconcileCount > 0 || FoldersToBackupCount > 0;
    }

    /// <summary>
    /// Прогресс выполнения обновления.
    /// </summary>
    public class UpdateProgress
    {
        public int OverallProgress { get; set; }

        public int CurrentComponentProgress { get; set; }

        public int ProcessedComponents { get; set; }

        public int TotalComponents { get; set; }

        public long DownloadedBytes { get; set; }

        public long TotalBytes { get; set; }

        public double BytesPerSecond { get; set; }

        public TimeSpan? EstimatedTimeRemaining { get; set; }

        public string CurrentComponent { get; set; } = string.Empty;
    }
}
