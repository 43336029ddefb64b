/*
 * Reads a Task Scheduler snapshot of the package's install task as the state of one install
 * attempt, and computes the trigger window that schedules it. Both depend on StartGrace: a task
 * that shows no run yet counts as running until an hour after the attempt's start, and the window
 * closes at that point.
 */
namespace Lanromex;

/// <summary>What the Task Scheduler task that runs an install by the package says about the attempt it ran.</summary>
public static class LastAttempt
{
    /// <summary>The last result of an install that ran to the end.</summary>
    public const int Installed = 0;

    /// <summary>The last result of an install that ran to the end and wants a restart.</summary>
    public const int InstalledRestartWanted = 3010;

    /// <summary>The last result of an install that did not run because another installation was running.</summary>
    public const int AnotherInstallationRuns = 1618;

    /// <summary>From the two moments, the later one rounded up to a whole second as the start, and the end of the start
    /// grace after <paramref name="startsAt"/> rounded down to a whole second as the end.</summary>
    /// <returns>The pair, or <see langword="null"/> when the start is not before the end.</returns>
    public static (DateTimeOffset Start, DateTimeOffset End)? Trigger(DateTimeOffset startsAt, DateTimeOffset earliest)
    {
        var begins = earliest > startsAt ? earliest : startsAt;
        // Adding one second less a tick before flooring rounds up: 10:00:02.3 becomes 10:00:03,
        // while 10:00:02.0 stays 10:00:02.
        var start = WholeSeconds(begins.AddTicks(TimeSpan.TicksPerSecond - 1));
        var end = WholeSeconds(startsAt + StartGrace);
        // Example: startsAt 10:00:00.5 and earliest 10:00:02.3 give the window 10:00:03 to
        // 11:00:00; any earliest later than 10:59:59 gives null.
        return start < end ? (start, end) : null;
    }

    /// <summary>The floor of <paramref name="moment"/>'s whole second.</summary>
    private static DateTimeOffset WholeSeconds(DateTimeOffset moment)
        => moment.AddTicks(-(moment.Ticks % TimeSpan.TicksPerSecond));

    /// <summary>The attempt a snapshot of the update task describes, for the install of <paramref name="package"/> that
    /// began at <paramref name="startsAt"/>, with the task's run time from before the attempt as
    /// <paramref name="lastRunBefore"/> and the clock as <paramref name="now"/>.</summary>
    public static AttemptOutcome Of(TaskFacts? task, string package, DateTime? lastRunBefore, DateTimeOffset startsAt, DateTimeOffset now)
    {
        // A missing task, or one whose arguments are not this package's install arguments, says
        // nothing about this attempt.
        if (task is null || GatewayTasks.Arguments(task.Definition) != GatewayTasks.InstallArguments(package)) return AttemptOutcome.NeverBegan;

        // Queued (2) or running (4), or a last result of SCHED_S_TASK_RUNNING.
        if (task.State is GatewayTasks.Queued or GatewayTasks.Running || task.LastResult == GatewayTasks.StillRunning) return AttemptOutcome.Running;
        // Never run (SCHED_S_TASK_HAS_NOT_RUN), or not run since the run recorded before the attempt.
        if (task.LastResult == GatewayTasks.HasNotRun || task.LastRun == lastRunBefore)
        {
            // No run since the attempt was set up: within the grace the run may still be about to
            // start, and after it the attempt counts as never begun.
            if (now < startsAt + StartGrace) return AttemptOutcome.Running;
            return AttemptOutcome.NeverBegan;
        }

        // A finished run is judged by its exit code: 0 and 3010 are done, 1618 means it never ran,
        // and any other code is a failure.
        return task.LastResult switch
        {
            Installed or InstalledRestartWanted => AttemptOutcome.Done,
            AnotherInstallationRuns => AttemptOutcome.NeverBegan,
            _ => AttemptOutcome.Failed,
        };
    }

    /// <summary>How long after its start an attempt that shows no run yet still counts as running.</summary>
    public static readonly TimeSpan StartGrace = TimeSpan.FromHours(1);
}
