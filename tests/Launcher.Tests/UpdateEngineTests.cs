/*
 * Runs UpdateEngine end to end against a local update server built by UpdateServerData, installing
 * into a "game" folder in the harness's temporary directory. Each test describes the manifest, may
 * seed the game folder, calls UpdateAsync or EvaluateGameFilesIntegrityAsync, and inspects the
 * files left behind. Together the tests cover merging into unmanaged folders, moving extra files
 * from managed folders into .launcher_backup, and flattening archives wrapped in their own folder.
 * They also cover verify-only components, hash mismatches, folders that escape the game folder,
 * duplicate slugs and recovery from an interrupted swap.
 */
using LanriNor.Launcher.Models;
using Newtonsoft.Json;

namespace Launcher.Tests;

public class UpdateEngineTests
{
    /// <summary>
    /// The "v2" contents let a test tell freshly installed files from seeded older copies such as
    /// "game v1".
    /// </summary>
    private static readonly Dictionary<string, string> GameFiles = new()
    {
        ["game.txt"] = "game v2",
        ["Data/level.txt"] = "level v2"
    };

    private static async Task<(Harness Harness, UpdateServerData Data, TestServer Server, UpdateEngineContext Context)> StartAsync(Action<UpdateServerData> manifest)
    {
        var harness = new Harness();
        await harness.Config.LoadConfigAsync();
        var data = new UpdateServerData();
        manifest(data);
        var server = await TestServer.StartAsync(data.Map);
        // The install folder starts empty, so tests seed only what they need.
        Directory.CreateDirectory(harness.Dir["game"]);
        var context = new UpdateEngineContext { ProfileId = "pelbelix_gg", UpdateServerUrl = server.Url, GameInstallDirectory = harness.Dir["game"] };
        return (harness, data, server, context);
    }

    private static string[] Snapshot(string folder) =>
        Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(folder, p)).Order().ToArray();

    [Fact]
    public async Task An_unmanaged_component_merges_and_keeps_the_files_it_does_not_list()
    {
        var (harness, _, server, context) = await StartAsync(d => d.Add("extra", "Mods/Extra", GameFiles, managed: false));
        using var _h = harness;
        await using var _s = server;
        // user.txt is not in the manifest, and game.txt is an outdated copy.
        harness.Dir.Write("game/Mods/Extra/user.txt", "mine");
        harness.Dir.Write("game/Mods/Extra/game.txt", "game v1");

        Assert.Equal(UpdateOutcome.Success, await harness.Engine.UpdateAsync(context));

        Assert.Equal("game v2", File.ReadAllText(harness.Dir["game/Mods/Extra/game.txt"]));
        Assert.Equal("level v2", File.ReadAllText(harness.Dir["game/Mods/Extra/Data/level.txt"]));
        Assert.Equal("mine", File.ReadAllText(harness.Dir["game/Mods/Extra/user.txt"]));
        // An unmanaged folder that holds an unlisted file still counts as valid.
        Assert.True((await harness.Engine.EvaluateGameFilesIntegrityAsync(context)).IsValid);
    }

    [Fact]
    public async Task A_managed_component_moves_extra_files_and_folders_to_backup_and_spares_sibling_components()
    {
        var (harness, data, server, context) = await StartAsync(d =>
        {
            d.Add("maps", "Mods/Maps", new() { ["maps.txt"] = "maps" });
            d.Add("ui", "Mods/Ui", new() { ["ui.txt"] = "ui" });
        });
        using var _h = harness;
        await using var _s = server;
        // Installing the manifest's files first leaves only the seeded extras as differences.
        data.InstallInto(context.GameInstallDirectory!);
        harness.Dir.Write("game/Mods/Maps/stale.dat", "old");
        // No component lists Mods/Old. The test expects it to move to backup while Mods/Ui is
        // kept.
        harness.Dir.Write("game/Mods/Old/old.txt", "old mod");

        var check = await harness.Engine.EvaluateGameFilesIntegrityAsync(context);
        Assert.True(check.RequiresUpdate);
        Assert.Equal(UpdateOutcome.Success, await harness.Engine.UpdateAsync(context));

        Assert.False(File.Exists(harness.Dir["game/Mods/Maps/stale.dat"]));
        Assert.False(Directory.Exists(harness.Dir["game/Mods/Old"]));
        // Backup entries are matched by suffix, so the test does not depend on the backup's inner
        // layout.
        var backup = Snapshot(harness.Dir["game/.launcher_backup"]);
        Assert.Contains(backup, p => p.EndsWith("stale.dat"));
        Assert.Contains(backup, p => p.EndsWith(Path.Combine("Old", "old.txt")));
        Assert.Equal("ui", File.ReadAllText(harness.Dir["game/Mods/Ui/ui.txt"]));
        Assert.Equal("maps", File.ReadAllText(harness.Dir["game/Mods/Maps/maps.txt"]));
    }

    [Fact]
    public async Task A_managed_archive_wrapped_in_its_folder_is_flattened_also_when_it_holds_a_folder_of_that_name()
    {
        var (harness, _, server, context) = await StartAsync(d =>
        {
            // The archive is built with a top-level "Maps" folder, and another "Maps" folder
            // inside it.
            var maps = d.Add("maps", "Mods/Maps", new() { ["Maps/top.txt"] = "top", ["Maps/Maps/inner.txt"] = "inner" });
            // Each manifest path drops the leading "Maps/", so "Maps/Maps/inner.txt" becomes
            // "Maps/inner.txt". The engine must remove exactly one level of wrapping and keep the
            // inner Maps folder.
            maps.Files.ForEach(f => f.Path = f.Path["Maps/".Length..]);
        });
        using var _h = harness;
        await using var _s = server;

        Assert.Equal(UpdateOutcome.Success, await harness.Engine.UpdateAsync(context));

        Assert.Equal("top", File.ReadAllText(harness.Dir["game/Mods/Maps/top.txt"]));
        Assert.Equal("inner", File.ReadAllText(harness.Dir["game/Mods/Maps/Maps/inner.txt"]));
    }

    [Fact]
    public async Task A_failing_verify_only_component_blocks_the_update_and_changes_nothing()
    {
        var (harness, _, server, context) = await StartAsync(d =>
        {
            d.Add("game", "Game", GameFiles);
            // Without an archive, the engine can check ac.bin but cannot replace it.
            d.Add("anticheat", "AntiCheat", new() { ["ac.bin"] = "signed" }, withArchive: false);
        });
        using var _h = harness;
        await using var _s = server;
        harness.Dir.Write("game/AntiCheat/ac.bin", "tampered");
        // Taken before the check and update, to prove the failing component also stops the game
        // component from installing.
        var before = Snapshot(context.GameInstallDirectory!);

        var check = await harness.Engine.EvaluateGameFilesIntegrityAsync(context);
        Assert.Equal(GameFilesErrorKind.Verification, check.ErrorKind);
        Assert.Equal(UpdateOutcome.Failure, await harness.Engine.UpdateAsync(context));

        Assert.Equal(before, Snapshot(context.GameInstallDirectory!));
    }

    [Fact]
    public async Task An_archive_whose_hash_does_not_match_fails_without_touching_the_game_folder()
    {
        var (harness, _, server, context) = await StartAsync(d =>
            d.Add("game", ".", GameFiles).Archive!.Hash = UpdateServerData.Hash([1, 2, 3]));
        using var _h = harness;
        await using var _s = server;
        harness.Dir.Write("game/game.txt", "game v1");

        Assert.NotEqual(UpdateOutcome.Success, await harness.Engine.UpdateAsync(context));

        // Backup entries are left out, so only the visible game folder has to be unchanged.
        Assert.Equal(["game.txt"], Snapshot(context.GameInstallDirectory!).Where(p => !p.StartsWith(".launcher_backup")));
        Assert.Equal("game v1", File.ReadAllText(harness.Dir["game/game.txt"]));
    }

    [Theory]
    [InlineData("../Outside")]
    [InlineData("Mods/../../Outside")]
    public async Task A_component_folder_that_climbs_out_of_the_game_folder_is_refused(string folder)
    {
        var (harness, _, server, context) = await StartAsync(d => d.Add("evil", folder, GameFiles));
        using var _h = harness;
        await using var _s = server;

        Assert.Equal(UpdateOutcome.Failure, await harness.Engine.UpdateAsync(context));

        // "../Outside" resolves to the harness root's Outside folder, which must not exist after
        // the refused update.
        Assert.False(Directory.Exists(harness.Dir["Outside"]));
    }

    [Fact]
    public async Task Two_components_with_one_slug_are_refused()
    {
        var (harness, _, server, context) = await StartAsync(d =>
        {
            d.Add("game", "A", GameFiles);
            // The slug differs only in case, and the test expects it to count as a duplicate. The
            // update fails before anything is written.
            d.Manifest.Components.Add(new Component { Slug = "GAME", Name = "again", Folder = "B" });
        });
        using var _h = harness;
        await using var _s = server;

        Assert.Equal(UpdateOutcome.Failure, await harness.Engine.UpdateAsync(context));
        Assert.Empty(Snapshot(context.GameInstallDirectory!));
    }

    [Fact]
    public async Task A_swap_left_by_a_crash_is_restored_on_the_next_apply()
    {
        var (harness, _, server, context) = await StartAsync(d => d.Add("maps", "Mods/Maps", GameFiles));
        using var _h = harness;
        await using var _s = server;
        var original = harness.Dir["game/Saves"];
        // A swap folder plus a json record of its OriginalPath models an interrupted swap; the
        // Saves folder does not exist yet. The update must move the contents back to Saves and
        // delete both the folder and the record.
        harness.Dir.Write("game/.launcher_backup/_swap_crashed/save1.txt", "progress");
        harness.Dir.Write("game/.launcher_backup/_swap_crashed.json", JsonConvert.SerializeObject(new { OriginalPath = original }));

        Assert.Equal(UpdateOutcome.Success, await harness.Engine.UpdateAsync(context));

        Assert.Equal("progress", File.ReadAllText(Path.Combine(original, "save1.txt")));
        Assert.False(File.Exists(harness.Dir["game/.launcher_backup/_swap_crashed.json"]));
        Assert.False(Directory.Exists(harness.Dir["game/.launcher_backup/_swap_crashed"]));
    }
}
