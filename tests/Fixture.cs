using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RenriDex;
using Stubs;
using Xunit;

// The CLI writes to the console and Installer.Home follows the environment: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared set-up: a temporary folder holding a game folder, a site the stand-in host serves on a
/// free port of 127.0.0.1, and install folders. Installer.Home points inside it through XDG_DATA_HOME.
/// </summary>
sealed class Fixture : IDisposable
{
    public const int ChunkSize = 4096;
    public readonly string Root = Directory.CreateTempSubdirectory("renridex-").FullName;
    public readonly int Port = FreePort();
    readonly IDisposable _host;

    public Fixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("home"));
        _host = UpdateHost.Serve(Dir("site"), Port);
    }

    public string Dir(string name) => Path.Combine(Root, name);
    public string ManifestUrl => $"http://127.0.0.1:{Port}/manifest.json";
    public static string DeadUrl => $"http://127.0.0.1:{FreePort()}/manifest.json";

    /// <summary>Bytes that repeat nowhere else, the same for the same seed.</summary>
    public static byte[] Bytes(int seed, int length)
    {
        var b = new byte[length];
        new Random(seed).NextBytes(b);
        return b;
    }

    public void Put(string path, byte[] data)
    {
        Directory.CreateDirectory(Dir("game"));
        File.WriteAllBytes(Path.Combine(Dir("game"), path), data);
    }

    /// <summary>Build 1: a.pak over three chunks, b.pak one chunk twice, and the game's exe.</summary>
    public void PublishFirst()
    {
        Put("a.pak", Bytes(1, 3 * ChunkSize));
        Put("b.pak", [.. Bytes(2, ChunkSize), .. Bytes(2, ChunkSize)]);
        Put("TallevelOnline.exe", "#!/bin/sh\necho \"$@\" > launched.txt\n"u8.ToArray());
        Publish("1");
    }

    public void Publish(string build) => UpdateHost.Publish(Dir("game"), Dir("site"), build, ChunkSize, ["--realm", "eu"]);

    /// <summary>A CLI run as App starts it: exit code, console output and the JSON result.</summary>
    public static async Task<(int Code, string Out, JsonElement Result)> Cli(params string[] args)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        int code;
        try { code = await RenriDex.Cli.RunAsync(Options.Parse(args)); }
        finally { Console.SetOut(console); }
        var text = output.ToString();
        return (code, text, JsonDocument.Parse(text.TrimEnd().Split('\n')[^1]).RootElement);
    }

    public Task<(int Code, string Out, JsonElement Result)> Run(string install, string? url = null, params string[] more) =>
        Cli(["--cli", "--install-dir", install, "--manifest", url ?? ManifestUrl, .. more]);

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        _host.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }
}

static class ResultExtensions
{
    public static string State(this JsonElement r) => r.GetProperty("State").GetString()!;
    public static int Int(this JsonElement r, string name) => r.GetProperty(name).GetInt32();
    public static bool Bool(this JsonElement r, string name) => r.GetProperty(name).GetBoolean();
}
