namespace Lanromex;

/// <summary>
/// What became of an install attempt run by a scheduled task, read off the task's state and last
/// result, and the exit codes that say it.
/// </summary>
public static class LastAttempt
{
    /// <summary>
    /// How long after the start an attempt that has not yet shown in the task's record is still
    /// taken to be on its way.
    /// </summary>
    public static readonly TimeSpan StartGrace = TimeSpan.FromHours(1);

    /// <summary>
    /// When the one-shot task is to fire: the later of <paramref name="startsAt"/> and
    /// <paramref name="earliest"/>, rounded up to a whole second, and the whole second an
    /// attempt must have begun before. None where the first does not come before the second.
    /// </summary>
    public static (DateTimeOffset TriggersAt, DateTimeOffset StartsBefore)? Trigger(
        DateTimeOffset startsAt, DateTimeOffset earliest)
    {
        var triggersAt = earliest > startsAt ? earliest : startsAt;
        // Adding one tick short of a second and then truncating rounds up: 10:00:00.2 becomes
        // 10:00:01, while 10:00:00.0 stays.
        var triggerAt = WholeSeconds(triggersAt.AddTicks(9_999_999));
        // The deadline is truncated down: a start at 10:00:00.5 gives 11:00:00.
        var deadline = WholeSeconds(startsAt + StartGrace);
        // There is no trigger when the earliest allowed moment, rounded up, reaches the end of the
        // grace.
        if (triggerAt >= deadline)
        {
            return null;
        }

        return (triggerAt, deadline);
    }

    /// <summary>
    /// What the install task's record says of the attempt: running while the task is queued or
    /// running; once a run other than <paramref name="lastRunBefore"/> is recorded, what its
    /// last result says; otherwise running until <see cref="StartGrace"/> has passed since
    /// <paramref name="startsAt"/>, and never begun after that.
    /// </summary>
    public static AttemptOutcome Of(
        TaskFacts task, string package,
        DateTime? lastRunBefore, DateTimeOffset startsAt, DateTimeOffset now)
    {
        // A missing task, or one set to install another package, has no attempt of this one to
        // report.
        if (task is null || GatewayTasks.Arguments(task.Definition) != GatewayTasks.InstallArguments(package))
        {
            return AttemptOutcome.NeverBegan;
        }

        switch (task.State)
        {
            case TaskState.Queued:
            case TaskState.Running:
                return AttemptOutcome.Running;
        }
        if (task.LastResult == TaskRunning)
        {
            return AttemptOutcome.Running;
        }

        // A last-run time unchanged from lastRunBefore means this attempt has not yet shown in the
        // record.
        if (task.LastResult == TaskHasNotRun || task.LastRun == lastRunBefore)
        {
            return now < startsAt + StartGrace ? AttemptOutcome.Running : AttemptOutcome.NeverBegan;
        }

        return task.LastResult switch
        {
            Installed => AttemptOutcome.Done,
            AnotherInstallationRuns => AttemptOutcome.NeverBegan,
            InstalledRestartWanted => AttemptOutcome.Done,
            _ => AttemptOutcome.Failed,
        };
    }

    /// <summary>Cuts a moment down to the whole second it falls in.</summary>
    private static DateTimeOffset WholeSeconds(DateTimeOffset moment) => moment.AddTicks(-(moment.Ticks % TimeSpan.TicksPerSecond));

    public const int Installed = 0;
    public const int InstalledRestartWanted = 3010;
    /// <summary>
    /// Another installation in progress kept this one from starting, so it counts as never begun,
    /// not failed.
    /// </summary>
    public const int AnotherInstallationRuns = 1618;

    /// <summary>
    /// These are Task Scheduler status codes read from the last result, not installer exit codes.
    /// </summary>
    private const int TaskRunning = 0x41301;
    private const int TaskHasNotRun = 0x41303;
}
