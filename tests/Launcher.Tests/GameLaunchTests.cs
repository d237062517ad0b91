/*
 * Launches shell-script games from a temporary folder through the launcher core and checks both
 * the returned GameLaunchResult and CurrentState. The results cover success, a repeat launch, a
 * different game while one runs, a game started outside the launcher, missing files, a missing
 * .NET runtime, LD_PRELOAD and a blank folder. MakeGame builds the folder. RunsUntilStopped keeps
 * the process alive until the test writes a "stop" file, so each test decides when the game exits.
 * The last test swaps in a game manager that reports the exit inside the launch call, checking
 * that the later launch result does not overwrite Ready.
 */
using System.Diagnostics;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;
using LanriNor.Launcher.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.Tests;

public class GameLaunchTests
{
    /// <summary>
    /// A game folder with the validation folder and a script under the Linux executable name.
    /// </summary>
    public static string MakeGame(TempDir dir, GameProfile profile, string script)
    {
        // Only the first validation indicator is created, as a folder.
        var folder = dir["game"];
        Directory.CreateDirectory(Path.Combine(folder, profile.Linux.ValidationIndicators[0]));
        var executable = dir.Write(Path.Combine("game", profile.Linux.ExecutableName), "#!/bin/sh\n" + script + "\n");
        // Read, write and execute for the owner only; without the execute bit the shebang script
        // could not be started.
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }

    /// <summary>
    /// The game runs until the test creates the file "stop" in its folder.
    /// </summary>
    public const string RunsUntilStopped = "while [ ! -f stop ]; do sleep 0.05; done";

    /// <summary>
    /// The profile gets the id "test_game" and a Linux install entry; the caller's action adjusts
    /// that entry before it is returned.
    /// </summary>
    private static GameProfile TestProfile(Action<GameInstallInfo> install)
    {
        var profile = new GameProfile
        {
            Id = "test_game",
            Linux = new GameInstallInfo { ExecutableName = "TestGame.x86_64", ValidationIndicators = ["TestGame_Data"] }
        };
        install(profile.Linux);
        return profile;
    }

    [Fact]
    public async Task The_game_runs_is_refused_a_second_launch_and_its_exit_brings_Ready()
    {
        using var harness = new Harness();
        var profile = GameProfileRegistry.PelbelixGG;
        var folder = MakeGame(harness.Dir, profile, RunsUntilStopped);

        Assert.Equal(GameLaunchResult.Success, await harness.Core.LaunchGameAsync(profile, folder));
        Assert.Equal((LauncherStatus.GameRunning, "pelbelix_gg"), (harness.Core.CurrentState.Status, harness.Core.CurrentState.ProfileId));
        Assert.True(harness.Core.IsAnyTrackedGameRunning());
        // A second launch of the same profile gives AlreadyRunning, and any other profile gives
        // AnotherGameRunning, even with the same folder.
        Assert.Equal(GameLaunchResult.AlreadyRunning, await harness.Core.LaunchGameAsync(profile, folder));
        Assert.Equal(GameLaunchResult.AnotherGameRunning, await harness.Core.LaunchGameAsync(GameProfileRegistry.Alvevo, folder));

        File.WriteAllText(Path.Combine(folder, "stop"), "");
        // The "stop" file ends the script's loop; the status returns to Ready but ProfileId still
        // names the game that ran.
        await Wait.Until(() => harness.Core.CurrentState.Status == LauncherStatus.Ready, "the game to exit");
        Assert.Equal("pelbelix_gg", harness.Core.CurrentState.ProfileId);
        Assert.False(harness.Core.IsGameRunning(profile));
    }

    [Fact]
    public async Task A_game_started_outside_the_launcher_refuses_a_launch()
    {
        using var harness = new Harness();
        var profile = TestProfile(i => i.ExecutableName = "Game.x86_64");
        var folder = MakeGame(harness.Dir, profile, RunsUntilStopped);
        // The process is started directly, not by the launcher, yet the launch is refused, so
        // running-game detection also covers processes the launcher did not start. The finally
        // block stops it so no process outlives the test.
        using var game = Process.Start(new ProcessStartInfo(Path.Combine(folder, "Game.x86_64")) { WorkingDirectory = folder })!;
        try
        {
            Assert.Equal(GameLaunchResult.AlreadyRunning, await harness.Core.LaunchGameAsync(profile, folder));
        }
        finally
        {
            File.WriteAllText(Path.Combine(folder, "stop"), "");
            game.WaitForExit();
        }
    }

    [Fact]
    public async Task A_folder_without_the_validation_folder_or_the_executable_is_refused()
    {
        using var harness = new Harness();
        var profile = GameProfileRegistry.PelbelixGG;
        var folder = MakeGame(harness.Dir, profile, "exit 0");

        File.Delete(Path.Combine(folder, profile.Linux.ExecutableName));
        // The executable is removed first while the validation folder still exists, which gives
        // ExecutableNotFound. Once the validation folder is deleted too, InvalidInstallation wins
        // with both missing.
        Assert.Equal(GameLaunchResult.ExecutableNotFound, await harness.Core.LaunchGameAsync(profile, folder));

        Directory.Delete(Path.Combine(folder, "7DaysToDie_Data"));
        Assert.Equal(GameLaunchResult.InvalidInstallation, await harness.Core.LaunchGameAsync(profile, folder));
    }

    [Fact]
    public async Task A_required_NET_runtime_that_is_not_installed_stops_the_launch()
    {
        using var harness = new Harness();
        // Major version 99 is one the test expects no machine to have installed.
        var profile = TestProfile(i => { i.RequiresDotNetRuntime = true; i.RequiredDotNetMajorVersion = 99; });
        var folder = MakeGame(harness.Dir, profile, "exit 0");

        Assert.Equal(GameLaunchResult.DotNetRuntimeMissing, await harness.Core.LaunchGameAsync(profile, folder));
        // The missing runtime shows up both in the return value and in the status.
        Assert.Equal(LauncherStatus.DotNetRuntimeMissing, harness.Core.CurrentState.Status);
    }

    [Fact]
    public async Task LdPreload_reaches_the_game_environment()
    {
        using var harness = new Harness();
        var profile = TestProfile(i => i.LdPreload = "version.so");
        var folder = MakeGame(harness.Dir, profile, "echo \"$LD_PRELOAD\" > preload.txt");

        Assert.Equal(GameLaunchResult.Success, await harness.Core.LaunchGameAsync(profile, folder));
        // The script writes preload.txt before it exits, so the file is read only after Ready.
        await Wait.Until(() => harness.Core.CurrentState.Status == LauncherStatus.Ready, "the game to exit");

        // The relative "version.so" reaches the game expanded to a path inside the game folder.
        Assert.Equal(Path.Combine(folder, "version.so"), File.ReadAllText(Path.Combine(folder, "preload.txt")).Trim());
        // The test process's own environment is left without LD_PRELOAD.
        Assert.Null(Environment.GetEnvironmentVariable("LD_PRELOAD"));
    }

    [Fact]
    public async Task A_blank_folder_leaves_the_state_as_it_was()
    {
        using var harness = new Harness();
        var before = harness.Core.CurrentState;
        var raised = 0;
        harness.Core.StateChanged += _ => raised++;

        // A whitespace-only folder is refused with InvalidInstallation.
        Assert.Equal(GameLaunchResult.InvalidInstallation, await harness.Core.LaunchGameAsync(GameProfileRegistry.PelbelixGG, " "));

        // Assert.Same checks that the state object was not replaced, and the counter checks that
        // StateChanged never fired.
        Assert.Same(before, harness.Core.CurrentState);
        Assert.Equal(0, raised);
    }

    [Fact]
    public async Task A_launch_result_after_the_game_already_exited_does_not_overwrite_Ready()
    {
        using var harness = new Harness();
        // The core is built with the harness's config and engine but with the fake game manager
        // below.
        var core = new LauncherCore(harness.Config, harness.Engine, new ExitsBeforeReturning(), NullLogger<LauncherCore>.Instance);

        Assert.Equal(GameLaunchResult.Success, await core.LaunchGameAsync(GameProfileRegistry.PelbelixGG, "/games/x"));

        // The exit was reported before Success came back, so the final Ready shows that handling
        // the launch result does not set GameRunning afterwards.
        Assert.Equal(LauncherStatus.Ready, core.CurrentState.Status);
    }

    /// <summary>
    /// A game manager whose game has exited before the launch call returns.
    /// </summary>
    private sealed class ExitsBeforeReturning : IGameManager
    {
        public event Action<string>? GameExited;

        public Task<GameLaunchResult> LaunchGameAsync(GameProfile profile, string gameInstallDirectory)
        {
            // GameExited is raised synchronously, before the task with Success is returned.
            GameExited?.Invoke(profile.Id);
            return Task.FromResult(GameLaunchResult.Success);
        }

        /// <summary>
        /// Both queries report nothing running, so the launch is never refused as already running.
        /// </summary>
        public bool IsGameRunning(GameProfile profile) => false;

        public bool IsAnyTrackedGameRunning() => false;
    }
}
