namespace Lanromex;

/// <summary>
/// The outcome of checking a token: a <see cref="TokenVerdict"/> either carries a resolved
/// <see cref="Caller"/> or the reason validation failed.
/// </summary>
public sealed record TokenVerdict(Caller? Caller, Exception? Failure)
{
    /// <summary>
    /// Through these factories, exactly one of Caller and Failure is non-null.
    /// </summary>
    public static TokenVerdict Accepted(Caller caller) => new(caller, null);

    public static TokenVerdict Rejected(Exception failure) => new(null, failure);
}
