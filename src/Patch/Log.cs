using System.IO;

namespace RenriDex.Patch;

/// <summary>The engine's notes, appended to <c>.tallevel/patcher.log</c> in the install.</summary>
public sealed class Log
{
    readonly string _path;
    readonly object _lock = new();

    public Log(string installDir) => _path = Path.Combine(installDir, ".tallevel", "patcher.log");

    /// <summary>Parallel chunk tasks write here, so one line is written at a time. A failed write
    /// is swallowed: a note can never stop a run.</summary>
    public void Write(string line)
    {
        lock (_lock)
        {
            try { File.AppendAllText(_path, $"{DateTime.UtcNow:u}  {line}{Environment.NewLine}"); }
            catch { }
        }
    }
}
