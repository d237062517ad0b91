/*
 * An update contract that covers both the launcher and the game files. CheckLauncherUpdateAsync
 * returns a handle that is then passed to ApplyLauncherUpdateAsync. Game files can be updated in
 * one call with UpdateAsync, or step by step: load a manifest, build a plan from it (the manifest
 * may be null), then apply the plan. Every step shares one UpdateEngineContext.
 */
using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.Interfaces;

public interface IUpdateEngine
{
    event EventHandler<FileAccessErrorEventArgs>? FileAccessErrorOccurred;

    Task<LauncherUpdateHandle?> CheckLauncherUpdateAsync();
    Task<bool> ApplyLauncherUpdateAsync(LauncherUpdateHandle handle, Action<int>? progressCallback = null);

    Task<UpdateOutcome> UpdateAsync(UpdateEngineContext context, Action<UpdateProgress>? progressCallback = null, Func<bool>? canApplyChanges = null);

    Task<Manifest?> LoadManifestAsync(UpdateEngineContext context);
    /// <summary>
    /// updateConfig defaults to true, and the result can report that the config was repaired.
    /// </summary>
    Task<GameFilesIntegrityResult> EvaluateGameFilesIntegrityAsync(UpdateEngineContext context, bool updateConfig = true);
    Task<UpdatePlan> BuildUpdatePlanAsync(UpdateEngineContext context, Manifest? manifest);
    Task<bool> ApplyUpdatePlanAsync(UpdateEngineContext context, UpdatePlan updatePlan, Action<UpdateProgress>? progressCallback = null);

    Task<bool> CheckDiskSpaceAsync(UpdateEngineContext context, long requiredBytes);
}
