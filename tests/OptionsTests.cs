/*
 * Checks Options.Parse: every flag sets its field, the array passed in is kept as it is, and
 * missing or out-of-range values throw.
 */
using RenriDex;
using RenriDex.Patch;
using Xunit;

public class OptionsTests
{
    [Fact]
    public void Parse_reads_every_flag_and_keeps_the_args()
    {
        string[] args = ["--cli", "--repair", "--install-dir", "D", "--manifest", "M", "--status", "S",
                         "--no-install", "--fixture", "--screenshot", "noroom", "--kill-at", "40"];
        var o = Options.Parse(args);
        Assert.True(o.Cli && o.Repair && o.NoInstall && o.Fixture);
        Assert.Equal(("D", "M", "S"), (o.InstallDir, o.ManifestUrl, o.StatusUrl));
        // The state name matches without regard to case, so "noroom" gives NoRoom.
        Assert.Equal(State.NoRoom, o.ScreenshotState);
        Assert.Equal(40, o.KillAtPercent);
        // The same array instance, not a copy.
        Assert.Same(args, o.Args);
        Assert.False(o.Uninstall);
        // -1 means no kill-at percentage was given.
        Assert.Equal(-1, Options.Parse([]).KillAtPercent);
    }

    [Fact]
    public void Uninstall_profile_implies_uninstall()
    {
        var o = Options.Parse(["--uninstall-profile"]);
        Assert.True(o.Uninstall && o.UninstallProfile);
        Assert.False(Options.Parse(["--uninstall"]).UninstallProfile);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--install-dir")]
    [InlineData("--kill-at", "101")]
    [InlineData("--screenshot", "Sleeping")]
    public void Parse_throws_on_bad_input(params string[] args) =>
        Assert.ThrowsAny<ArgumentException>(() => Options.Parse(args));
}
