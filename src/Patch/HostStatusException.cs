namespace RenriDex.Patch;

/// <summary>The update host answered, but not with success.</summary>
public sealed class HostStatusException : Exception
{
    /// <summary>The HTTP status code, such as 404 or 429.</summary>
    public int Status { get; }

    /// <summary>How long the host asked us to wait, when it said.</summary>
    public TimeSpan? RetryAfter { get; }

    public HostStatusException(int status, TimeSpan? retryAfter, string message) : base(message)
    {
        Status = status;
        RetryAfter = retryAfter;
    }
}
