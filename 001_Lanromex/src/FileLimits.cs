namespace Lanromex;

/// <summary>
/// How much of the shares a question may cost: a file system is as big as someone chose to make
/// it, and a find over one is refused when it would turn into an hour-long walk.
/// </summary>
public sealed record FileLimits
{
    /// <summary>
    /// Each default stands unless an initializer sets it; being init-only, limits change only
    /// through a new record.
    /// </summary>
    public int MaxListed { get; init; } = 2000;

    public int MaxFound { get; init; } = 200;

    public int MaxScanned { get; init; } = 50000;

    public int MaxDepth { get; init; } = 12;

    public int MaxPathChars { get; init; } = 1_000_000;

    public TimeSpan FindBudget { get; init; } = TimeSpan.FromSeconds(20);
}
