namespace RenriDex.Patch;

/// <summary>What one run of the engine came to, with its counts and timings.</summary>
public sealed class RunResult
{
    public State State { get; set; }
    public string? Error { get; set; }
    public bool PlayLive { get; set; }
    public string? LocalBuild { get; set; }
    public string? LatestBuild { get; set; }

    public int FilesTotal { get; set; }
    public int FilesTouched { get; set; }
    public int FilesVerified { get; set; }

    public int ChunksToFetch { get; set; }
    public long BytesToFetch { get; set; }
    public int ChunksFromCache { get; set; }
    public int ChunksFromLocalFiles { get; set; }
    public int ChunksFetched { get; set; }
    public long BytesFetched { get; set; }
    /// <summary>Compressed bytes as they came over the wire.</summary>
    public long WireBytes { get; set; }
    /// <summary>How many chunk requests the host refused with 429 or 503.</summary>
    public int Throttled { get; set; }

    /// <summary>The paths a repair rewrote.</summary>
    public List<string> Repaired { get; set; } = [];

    public double Seconds { get; set; }
    public double CheckSeconds { get; set; }
    public double FetchSeconds { get; set; }
}
