/*
 * Checks the smaller rules the jobs depend on. These are which manifests Parse refuses, how
 * settings are clamped, how signatures and hosts fail, case-insensitive hash comparison, and the
 * formatting helpers.
 */
using System.IO;
using System.Text.RegularExpressions;
using RenriDex.Patch;
using Xunit;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RuleTests : IDisposable
{
    readonly Fixture f = new();
    public void Dispose() => f.Dispose();

    [Theory]
    [InlineData("""{"schema":2,"build":"1"}""")]
    [InlineData("""{"schema":1}""")]
    [InlineData("""{"build":"1","files":[{"path":"../x"}]}""")]
    [InlineData("""{"build":"1","files":[{"path":"/etc/x"}]}""")]
    [InlineData("""{"build":"1","files":[{"path":"C:x"}]}""")]
    public void Manifest_parse_refuses_what_the_patcher_must_not_act_on(string json) =>
        Assert.Throws<InvalidDataException>(() => Manifest.Parse(System.Text.Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void Settings_load_clamps_connections_and_falls_back_to_defaults()
    {
        Assert.Equal(Settings.ParallelDefault, Settings.Load().Parallel);
        Directory.CreateDirectory(Path.GetDirectoryName(Settings.PathOf)!);
        File.WriteAllText(Settings.PathOf, """{"Connections":200}""");
        // Connections is clamped into Parallel's range of 2 to 64; unreadable JSON falls back to
        // the default, just as a missing file does.
        Assert.Equal(64, Settings.Load().Parallel);
        File.WriteAllText(Settings.PathOf, """{"Connections":0}""");
        Assert.Equal(2, Settings.Load().Parallel);
        File.WriteAllText(Settings.PathOf, "{ not json");
        Assert.Equal(Settings.ParallelDefault, Settings.Load().Parallel);
    }

    [Fact]
    public void Verify_signature_fails_a_short_or_garbled_signature()
    {
        // Both cases return false rather than throw: 63 bytes is too short, and the second string
        // is not base64.
        Assert.False(Engine.VerifySignature([1, 2, 3], Convert.ToBase64String(new byte[63])));
        Assert.False(Engine.VerifySignature([1, 2, 3], "not base64!"));
    }

    [Fact]
    public async Task Host_reports_the_status_it_was_answered_with()
    {
        using var host = new Host(0);
        var ex = await Assert.ThrowsAsync<HostStatusException>(() => host.GetAsync($"http://127.0.0.1:{f.Port}/missing", default));
        Assert.Equal(404, ex.Status);
    }

    [Fact]
    public async Task Offline_verify_ignores_the_case_of_recorded_hashes()
    {
        f.PublishFirst();
        await f.Run(f.Dir("install"));
        var local = Path.Combine(f.Dir("install"), ".tallevel", "local-manifest.json");
        // Upper-casing every 64-digit hex hash in the local record must not count as a mismatch.
        File.WriteAllText(local, Regex.Replace(File.ReadAllText(local), "[0-9a-f]{64}", m => m.Value.ToUpperInvariant()));
        // A new stat with the same bytes: the file is hashed and compared with the record.
        File.SetLastWriteTimeUtc(Path.Combine(f.Dir("install"), "a.pak"), DateTime.UtcNow.AddMinutes(-5));

        var r = await f.Run(f.Dir("install"), Fixture.DeadUrl);
        Assert.Equal(("Offline", true), (r.Result.State(), r.Result.Bool("PlayLive")));
    }

    [Fact]
    public void Formatting_gives_the_documented_examples()
    {
        // 1,610,612,736 bytes is 1.5 × 1024³, so a GB here means 1024³ bytes.
        Assert.Equal("1.5 GB", Engine.Fmt(1_610_612_736));
        Assert.Equal("about 25 s", Engine.Words(23));
        Assert.Equal("about 2 min", Engine.Words(61));
        Assert.Equal("231", Manifest.Short("2024-07-231"));
        // Short keeps what follows the last dash, gives the whole string back when nothing follows
        // it, and gives "?" for an empty string.
        Assert.Equal("abc-", Manifest.Short("abc-"));
        Assert.Equal("?", Manifest.Short(""));
    }
}
