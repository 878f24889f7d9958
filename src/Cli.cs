using System.Text.Json;
using System.Text.Json.Serialization;
using RenriDex.Patch;

namespace RenriDex;

/// <summary>The headless run: progress lines on the console, the result as one line of JSON.</summary>
public static class Cli
{
    static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>The engine as the options and settings make it; the window makes it the same way.</summary>
    public static Engine NewEngine(Options o, Settings settings) =>
        new(o.InstallDir ?? settings.InstallDir ?? Installer.Home, o.ManifestUrl ?? PatchKeys.ManifestUrl, settings)
        {
            RestartArgs = o.Args,
            KillAtPercent = o.KillAtPercent,
            AllowSelfUpdate = !o.Fixture,
        };

    /// <summary>0 when the run ends Ready, else 1.</summary>
    public static async Task<int> RunAsync(Options o)
    {
        var engine = NewEngine(o, Settings.Load());
        engine.Interactive = false;
        string last = "";
        engine.Progress += p =>
        {
            var line = $"{p.State}: {p.Line}" + (p.Clause == "" ? "" : " · " + p.Clause);
            // The ticker repeats a line while nothing moves; only a new one is written.
            if (line == last) return;
            last = line;
            Console.WriteLine(line);
        };
        var res = await engine.RunAsync(o.Repair, CancellationToken.None);
        Console.WriteLine(JsonSerializer.Serialize(res, Json));
        return res.State == State.Ready ? 0 : 1;
    }
}
