/*
 * Computes reconnection pauses: each Next call scales the current step by a factor from chance and
 * counts one more failure, and Reset goes back to the first step.
 */
namespace Lanromex;

/// <summary>A reconnection pause that grows: one second at first, doubling each consecutive failure up to <see cref="Longest"/>, and
/// taken anywhere in [0.8, 1.2] of the step, so hosts restarting together do not retry in step. Reset when the work gets through
/// once. No timer fires; Next just names how long to wait for.</summary>
public sealed class Backoff(Func<double> chance)
{
    /// <summary>Pauses as [0.8, 1.2] of the step from one second to five minutes.</summary>
    public static readonly TimeSpan First = TimeSpan.FromSeconds(1), Longest = TimeSpan.FromMinutes(5);

    private int failures;

    /// <summary>Called once the endpoint has been reached and has answered, back to the first, shortest step.</summary>
    public void Reset() => failures = 0;

    public TimeSpan Next()
    {
        // One second shifted left by the failure count gives 1, 2, 4 up to 256 seconds; from the
        // ninth failure on, 512 would pass the cap, so the step is five minutes. Capping the count
        // at 9 stops the shift from growing.
        var steps = failures >= 9 ? Longest : TimeSpan.FromTicks(Math.Min(Longest.Ticks, First.Ticks << failures));
        failures = Math.Min(failures + 1, 9);
        return steps * (0.8 + 0.4 * chance());
    }
}
