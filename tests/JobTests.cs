/*
 * Runs each launcher job end to end against a Fixture that publishes game folders to a local site:
 * install, update, repair, refusing a tampered manifest, offline checks, play, realm polling, news
 * and uninstall. Most tests publish and then run the command line through f.Run, reading its exit
 * code, printed output and JSON result. A few tests drive Engine, Realm or Installer directly.
 * Each test gets its own Fixture, which is disposed afterwards.
 */
using System.Runtime.Versioning;
using RenriDex;
using RenriDex.Patch;
using Xunit;

/// <summary>Each job of the launcher, once, through the project's own code.</summary>
public sealed class JobTests : IDisposable
{
    readonly Fixture f = new();
    public void Dispose() => f.Dispose();

    string Installed(string install, string path) => Path.Combine(f.Dir(install), path);

    /// <summary>
    /// Inverts every bit of the sixth byte, so the file keeps its length but no longer matches its
    /// recorded hash; the file must be at least six bytes long.
    /// </summary>
    static void Flip(string path)
    {
        var b = File.ReadAllBytes(path);
        b[5] ^= 0xff;
        File.WriteAllBytes(path, b);
    }

    [Fact]
    public async Task Install_fetches_unpacks_and_records_the_build()
    {
        f.PublishFirst();
        var r = await f.Run(f.Dir("install"));
        Assert.Equal(0, r.Code);
        Assert.Equal("Ready", r.Result.State());
        foreach (var path in new[] { "a.pak", "b.pak", "TallevelOnline.exe" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(f.Dir("game"), path)), File.ReadAllBytes(Installed("install", path)));
        // The local manifest in the hidden folder is what later runs compare the installed files
        // against.
        var local = Manifest.Parse(File.ReadAllBytes(Installed("install", ".tallevel/local-manifest.json")));
        Assert.Equal("1", local.Build);
        // b.pak's two chunks are one chunk, fetched once.
        Assert.Equal(5, r.Result.Int("ChunksFetched"));
    }

    [Fact]
    public async Task Update_fetches_only_new_chunks_and_removes_old_files()
    {
        f.PublishFirst();
        await f.Run(f.Dir("install"));
        var a = Fixture.Bytes(1, 3 * Fixture.ChunkSize);
        // a.pak becomes three chunks with only the middle one new, b.pak goes and c.pak arrives;
        // the asserts below expect two chunks fetched and two taken from files already installed.
        Fixture.Bytes(3, Fixture.ChunkSize).CopyTo(a, Fixture.ChunkSize);
        f.Put("a.pak", a);
        File.Delete(Path.Combine(f.Dir("game"), "b.pak"));
        f.Put("c.pak", Fixture.Bytes(4, 100));
        f.Publish("2");

        // The same folder given with a trailing separator.
        var r = await f.Run(f.Dir("install") + Path.DirectorySeparatorChar);
        Assert.Equal(0, r.Code);
        // A file that is absent from the new build is deleted from the install.
        Assert.False(File.Exists(Installed("install", "b.pak")));
        Assert.Equal(a, File.ReadAllBytes(Installed("install", "a.pak")));
        Assert.Equal(2, r.Result.Int("ChunksFetched"));
        Assert.Equal(2, r.Result.Int("ChunksFromLocalFiles"));
    }

    [Fact]
    public async Task Repair_rebuilds_a_damaged_file()
    {
        f.PublishFirst();
        await f.Run(f.Dir("install"));
        Flip(Installed("install", "a.pak"));

        var r = await f.Run(f.Dir("install"), null, "--repair");
        Assert.Equal(0, r.Code);
        // Repaired lists exactly the damaged file, and that file's bytes match the published copy
        // again.
        Assert.Equal("a.pak", Assert.Single(r.Result.GetProperty("Repaired").EnumerateArray()).GetString());
        Assert.Equal(File.ReadAllBytes(Path.Combine(f.Dir("game"), "a.pak")), File.ReadAllBytes(Installed("install", "a.pak")));
    }

    [Fact]
    public async Task Refused_manifest_changes_nothing_and_keeps_an_intact_install_playable()
    {
        f.PublishFirst();
        await f.Run(f.Dir("install"));
        var manifest = Path.Combine(f.Dir("site"), "manifest.json");
        // Editing the build after publishing leaves a served manifest that no longer matches what
        // was published, which every run must refuse.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"build\":\"1\"", "\"build\":\"9\""));

        var fresh = await f.Run(f.Dir("fresh"));
        Assert.Equal((1, "Refused"), (fresh.Code, fresh.Result.State()));
        // A refused fresh install writes nothing, not even the local manifest.
        Assert.Empty(Directory.EnumerateFiles(f.Dir("fresh")));
        Assert.False(File.Exists(Installed("fresh", ".tallevel/local-manifest.json")));

        var over = await f.Run(f.Dir("install"));
        Assert.Equal("Refused", over.Result.State());
        // An install that is still intact stays playable after a refusal.
        Assert.True(over.Result.Bool("PlayLive"));
    }

    [Fact]
    public async Task Offline_verifies_what_is_installed()
    {
        var fresh = await f.Run(f.Dir("fresh"), Fixture.DeadUrl);
        // With no site reachable and nothing installed there is nothing to play, and the exit code
        // is 1.
        Assert.Equal((1, "Offline", false), (fresh.Code, fresh.Result.State(), fresh.Result.Bool("PlayLive")));

        f.PublishFirst();
        await f.Run(f.Dir("install"));
        var intact = await f.Run(f.Dir("install"), Fixture.DeadUrl);
        Assert.Equal(("Offline", true), (intact.Result.State(), intact.Result.Bool("PlayLive")));

        Flip(Installed("install", "a.pak"));
        var damaged = await f.Run(f.Dir("install"), Fixture.DeadUrl);
        // Offline, the installed files are still hashed, so damage shows up as VerifyFailed and
        // turns PLAY off.
        Assert.Contains("VerifyFailed: ", damaged.Out);
        Assert.False(damaged.Result.Bool("PlayLive"));
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public async Task Play_starts_the_installed_exe_with_the_launch_args()
    {
        f.PublishFirst();
        var engine = new Engine(f.Dir("install"), f.ManifestUrl, new Settings());
        Assert.Equal(State.Ready, (await engine.RunAsync(false, default)).State);
        // Read and execute permissions let the installed exe start; the loop below then waits up
        // to 100 × 50 ms = 5 s for launched.txt to appear.
        File.SetUnixFileMode(engine.ExePath, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        Assert.True(engine.Play(out var error), error);
        var launched = Installed("install", "launched.txt");
        for (int i = 0; i < 100 && !File.Exists(launched); i++) await Task.Delay(50);
        // The test expects launched.txt to hold the launch arguments the engine passed.
        Assert.Equal("--realm eu", File.ReadAllText(launched).Trim());
    }

    [Fact]
    public async Task Realm_reads_up_only_from_a_literal_true()
    {
        Directory.CreateDirectory(f.Dir("site"));
        var health = Path.Combine(f.Dir("site"), "health");
        var url = $"http://127.0.0.1:{f.Port}/health";
        // The health file is written into the site folder, which the URL on the fixture's port
        // reads.
        File.WriteAllText(health, """{"ok":true,"players":12}""");
        var up = await Realm.PollAsync(url, default);
        Assert.Equal((true, 12), (up.Up, up.Players));

        // The string "true" is not the literal true, so the realm reads as down; an unreachable
        // URL reads as down too.
        File.WriteAllText(health, """{"ok":"true"}""");
        Assert.False((await Realm.PollAsync(url, default)).Up);
        Assert.False((await Realm.PollAsync(Fixture.DeadUrl, default)).Up);
    }

    [Fact]
    public async Task News_beside_the_manifest_reaches_the_engine_and_a_bad_feed_is_ignored()
    {
        f.PublishFirst();
        var news = Path.Combine(f.Dir("site"), "news.json");
        File.WriteAllText(news, """[{"date":"2026-12-01","title":"Winter realm","body":"Snow.","build":"1"}]""");
        var engine = new Engine(f.Dir("install"), f.ManifestUrl, new Settings());
        await engine.RunAsync(false, default);
        Assert.Equal("Winter realm", Assert.Single(engine.News).Title);

        // A malformed news feed must not stop the run from reaching Ready.
        File.WriteAllText(news, "{ not json");
        var r = await f.Run(f.Dir("install"));
        Assert.Equal("Ready", r.Result.State());
    }

    [Fact]
    public void Uninstall_keeps_settings_and_logs_unless_the_profile_goes_too()
    {
        var home = Installer.Home;
        Directory.CreateDirectory(Path.Combine(home, "data"));
        File.WriteAllText(Path.Combine(home, "data", "a.pak"), "a");
        File.WriteAllText(Path.Combine(home, "TallevelOnline.exe"), "exe");
        Directory.CreateDirectory(Path.GetDirectoryName(Settings.PathOf)!);
        File.WriteAllText(Settings.PathOf, "{}");

        // Off Windows the registry step fails, which Uninstall notes and counts: the files are checked, not its code.
#pragma warning disable CA1416
        Installer.Uninstall(false, _ => { });
        // Without the profile flag, the data and the exe go and only the Patcher entry remains;
        // the settings file checked next lives beneath it.
        Assert.Equal(Path.Combine(home, "Patcher"), Assert.Single(Directory.EnumerateFileSystemEntries(home)));
        Assert.True(File.Exists(Settings.PathOf));

        Installer.Uninstall(true, _ => { });
#pragma warning restore CA1416
        // With the profile flag, the Patcher entry goes as well, along with its settings and logs.
        Assert.Empty(Directory.EnumerateFileSystemEntries(home));
    }
}
