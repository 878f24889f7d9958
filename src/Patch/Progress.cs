namespace RenriDex.Patch;

/// <summary>One report of what the engine is doing, as the window and the CLI show it.</summary>
public sealed class Progress
{
    public State State { get; init; }
    /// <summary>The main line under the headline.</summary>
    public string Line { get; init; } = "";
    /// <summary>The smaller line under it: speed, time left, files done.</summary>
    public string Clause { get; init; } = "";
    /// <summary>How far the bar is filled, 0 to 1.</summary>
    public double Fraction { get; init; }
    public bool PlayLive { get; init; }
    public string PlayLabel { get; init; } = "";
    /// <summary>The line is shown in red.</summary>
    public bool Red { get; init; }
    public string? LocalBuild { get; init; }
    public string? LatestBuild { get; init; }
}
