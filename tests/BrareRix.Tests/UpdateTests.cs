using System.IO.Compression;

namespace BrareRix.Tests;

public class UpdateTests
{
    private static readonly Dictionary<string, string> Build1 = new()
    {
        ["MuMono.exe"] = "exe1", ["data/a.txt"] = "a1", ["old.txt"] = "old", ["user.cfg"] = "default",
    };

    private static async Task<TestSite> Installed(bool withIni = true)
    {
        var site = new TestSite(withIni);
        site.Publish("1", Build1, published: "2026-03-01T12:00:00Z", userFiles: new[] { "user.cfg" });
        site.Serve();
        Assert.Equal(0, await site.Run());
        return site;
    }

    [Fact]
    public async Task Fresh_install_places_every_file_and_launches_with_game_arguments()
    {
        using var site = new TestSite();
        site.Publish("1", new() { ["MuMono.exe"] = "exe", ["a.txt"] = "same", ["b.txt"] = "same", ["sub/c.txt"] = "c" });
        site.Serve();
        Assert.Equal(0, await site.Run(o => o.GameArgs.AddRange(new[] { "-x", "y z" })));
        Assert.Equal(("same", "same", "c", "exe"), (site.Read("a.txt"), site.Read("b.txt"), site.Read("sub/c.txt"), site.Read("MuMono.exe")));
        Assert.Contains("\"build\": \"1\"", site.Read("installed.json"));
        var launch = Assert.Single(site.Launches);
        Assert.Equal(Path.Combine(site.Install, "MuMono.exe"), launch.Exe);
        Assert.Equal(new[] { "-x", "y z" }, launch.Args);
    }

    [Fact]
    public async Task Update_downloads_only_changes_and_rollback_restores_the_previous_build()
    {
        using var site = await Installed();
        File.WriteAllText(Path.Combine(site.Install, "user.cfg"), "mine");
        site.Publish("2", new() { ["MuMono.exe"] = "exe1", ["data/a.txt"] = "a2", ["new.txt"] = "new", ["user.cfg"] = "default2" },
            published: "2026-04-01T12:00:00Z", userFiles: new[] { "user.cfg" });
        Assert.Equal(0, await site.Run());
        Assert.Equal(2, site.Last!.Report.FilesDownloaded);
        Assert.Equal(1, site.Last.Report.FilesRemoved);
        Assert.Equal(("a2", "new", "mine"), (site.Read("data/a.txt"), site.Read("new.txt"), site.Read("user.cfg")));
        Assert.False(site.Has("old.txt"));
        Assert.True(File.Exists(Path.Combine(site.Install, ".update", "backup", "1", "backup.json")));

        Assert.Equal(0, await site.Run(o => o.Rollback = true));
        Assert.Equal(("a1", "old", "mine"), (site.Read("data/a.txt"), site.Read("old.txt"), site.Read("user.cfg")));
        Assert.False(site.Has("new.txt"));
        Assert.Contains("\"build\": \"1\"", site.Read("installed.json"));
    }

    [Fact]
    public async Task Verify_repairs_a_file_altered_with_its_size_kept()
    {
        using var site = await Installed();
        File.WriteAllText(Path.Combine(site.Install, "data/a.txt"), "zz");
        Assert.Equal(0, await site.Run(o => o.Verify = true));
        Assert.Equal("a1", site.Read("data/a.txt"));
        Assert.Equal(1, site.Last!.Report.FilesDownloaded);
    }

    [Fact]
    public async Task Offline_launches_the_installed_build_or_exits_10()
    {
        using var site = await Installed();
        site.Stop();
        site.Launches.Clear();
        Assert.Equal(0, await site.Run());
        Assert.True(site.Last!.Report.Offline);
        Assert.Single(site.Launches);

        using var empty = new TestSite(withIni: false);
        empty.Publish("1", Build1);
        Assert.Equal(10, await empty.Run());
        Assert.Empty(empty.Launches);
    }

    [Fact]
    public async Task Downgrade_is_refused_unless_allowed()
    {
        using var site = await Installed();
        site.Publish("0", new() { ["MuMono.exe"] = "exe0" }, published: "2026-01-01T00:00:00Z");
        Assert.Equal(0, await site.Run());
        Assert.True(site.Last!.Report.DowngradeRefused);
        Assert.Equal(("exe1", "a1"), (site.Read("MuMono.exe"), site.Read("data/a.txt")));

        Assert.Equal(0, await site.Run(o => o.AllowDowngrade = true));
        Assert.Equal("exe0", site.Read("MuMono.exe"));
        Assert.False(site.Has("data/a.txt"));
    }

    [Fact]
    public async Task Tampered_manifest_bad_object_and_old_updater_are_refused()
    {
        using (var site = new TestSite())
        {
            site.Publish("1", Build1);
            File.AppendAllText(Path.Combine(site.CdnDir, "manifests", "1.json"), " ");
            site.Serve();
            Assert.Equal(11, await site.Run());
            Assert.False(site.Has("MuMono.exe") || site.Has("installed.json"));
        }

        using (var site = await Installed())
        {
            site.Publish("2", new() { ["MuMono.exe"] = "exe2" });
            var obj = Path.Combine(site.CdnDir, "objects", Rules.Sha256Hex("exe2"u8.ToArray()) + ".gz");
            using (var z = new GZipStream(File.Create(obj), CompressionMode.Compress)) z.Write("exe3"u8);
            Assert.Equal(12, await site.Run());
            Assert.Equal(("exe1", "a1"), (site.Read("MuMono.exe"), site.Read("data/a.txt")));
            Assert.Contains("\"build\": \"1\"", site.Read("installed.json"));

            site.Publish("3", Build1, minUpdater: "99.0");
            Assert.Equal(17, await site.Run());
        }
    }

    [Fact]
    public async Task Running_game_blocks_apply_or_is_waited_for()
    {
        using var site = await Installed();
        site.Publish("2", new() { ["MuMono.exe"] = "exe2" });
        Assert.Equal(14, await site.Run(o => o.IsGameRunning = _ => true));
        Assert.Equal("exe1", site.Read("MuMono.exe"));

        var polls = 0;
        Assert.Equal(0, await site.Run(o => { o.Wait = true; o.WaitPoll = TimeSpan.FromMilliseconds(10); o.IsGameRunning = _ => ++polls < 4; }));
        Assert.True(polls >= 4);
        Assert.Equal("exe2", site.Read("MuMono.exe"));
    }

    [Fact]
    public async Task Self_update_renames_the_running_updater_to_old_and_removes_it_next_run()
    {
        using var site = new TestSite();
        site.Publish("1", new() { ["MuMono.exe"] = "exe", ["BrareRix.exe"] = "upd1" });
        site.Serve();
        Assert.Equal(0, await site.Run());
        site.Publish("2", new() { ["MuMono.exe"] = "exe", ["BrareRix.exe"] = "upd2" });
        Assert.Equal(0, await site.Run());
        Assert.Equal(("upd2", "upd1"), (site.Read("BrareRix.exe"), site.Read("BrareRix.exe.old")));
        Assert.Equal(0, await site.Run());
        Assert.False(site.Has("BrareRix.exe.old"));
    }

    [Fact]
    public async Task Second_updater_on_a_locked_folder_exits_1()
    {
        using var site = new TestSite();
        site.Publish("1", Build1);
        Directory.CreateDirectory(Path.Combine(site.Install, ".update"));
        using (new FileStream(Path.Combine(site.Install, ".update", "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(1, await site.Run());
    }
}
