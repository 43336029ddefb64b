/*
 * Runs the commands that arrive on one gateway socket without holding up the reader. Start takes a
 * slot from the account's shared CommandSlots and runs the command in the background, or sends a
 * refusal when no slot is free. Every answer and refusal goes through SendAsync, whose semaphore
 * keeps frames whole and one at a time. Running and refusing tasks are tracked in sets under one
 * lock. EndAsync cancels the shared token, waits for those tasks within a patience and counts the
 * commands left, and Dispose frees the token source once that cancellation has run.
 */
using System.Diagnostics;

namespace Lanromex;

/// <summary>The part of a link connection that concerns its commands: it runs them within the account's slots, refuses
/// those it has no slot for, and sends the answers one at a time.</summary>
internal sealed class LinkConnection : IDisposable
{
    /// <summary>
    /// Once this many refusals are still being sent, a command with no slot gets no answer at all.
    /// </summary>
    public const int MaxRefusalsWaiting = 8;

    private readonly IGatewaySocket socket;
    private readonly Func<CommandFrame, long, CancellationToken, Task<ResultFrame>> run;
    private readonly CommandSlots slots;
    private readonly CancellationToken ended;
    private readonly CancellationTokenSource endedSource = new();
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly Lock gate = new();
    private readonly HashSet<Task> answering = [];
    private readonly HashSet<Task> refusing = [];
    private Task cancelling = Task.CompletedTask;

    public LinkConnection(IGatewaySocket socket, Func<CommandFrame, long, CancellationToken, Task<ResultFrame>> run, CommandSlots slots)
    {
        this.socket = socket;
        this.run = run;
        this.slots = slots;
        this.ended = endedSource.Token;
    }

    /// <summary>Takes the command up when the account has a slot for it, answers it with the bound's refusal when it has
    /// none (up to <see cref="MaxRefusalsWaiting"/> such answers), and lets the reading go on at once. The frame's
    /// arrival is stamped now.</summary>
    public void Start(CommandFrame command)
    {
        // Stamped before the lock is entered, so time spent waiting on the gate is part of what
        // run is given.
        var received = Stopwatch.GetTimestamp();
        using var _ = gate.EnterScope();
        if (slots.TryTake()) Track(answering, AnswerAsync(command, received));
        else if (refusing.Count < MaxRefusalsWaiting) Track(refusing, TrySendAsync(ResultFrame.Unavailable(command.Id)));
    }

    /// <summary>Cancels the running commands, then gives them and the pending answers the patience to end.</summary>
    /// <returns>How many commands are still running when the patience runs out.</returns>
    public async Task<int> EndAsync(TimeSpan patience)
    {
        // Cancelling first lets running commands and pending sends see the token before the wait
        // begins; the task is kept so Dispose can wait for it.
        cancelling = endedSource.CancelAsync();
        Task[] commands;
        Task[] through;
        using (gate.EnterScope())
        { commands = [.. answering]; through = [cancelling, .. answering, .. refusing]; }
        // On timeout, or when a command ended cancelled or failed, only unfinished commands are
        // counted; refusals still pending are waited for but not reported.
        try { await Task.WhenAll(through).WaitAsync(patience).ConfigureAwait(false); return 0; }
        catch (Exception) { return commands.Count(command => !command.IsCompleted); }
    }

    /// <summary>Disposes the cancellation source once its cancellation has run.</summary>
    public void Dispose()
        => cancelling.ContinueWith(_ => endedSource.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>Sends one whole frame, one at a time with the connection's other sends.</summary>
    public async Task SendAsync(string frame, CancellationToken cancellationToken)
    {
        await sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await socket.SendAsync(frame, cancellationToken).ConfigureAwait(false); }
        finally { sending.Release(); }
    }

    /// <summary>Adds the task to a set until it has finished, under the gate.</summary>
    private void Track(HashSet<Task> set, Task task)
    {
        // Added before the continuation is attached, so a task that has already finished is still
        // removed when its continuation runs.
        set.Add(task);
        task.ContinueWith(
            finished => { using var _ = gate.EnterScope(); set.Remove(finished); },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>Yields before the command runs, so that the reading loop is not held for the length of the command, and
    /// gives the slot back when the answer is done.</summary>
    private async Task AnswerAsync(CommandFrame command, long received)
    {
        // The slot is given back in the finally, so a command that throws or is cancelled still
        // frees it.
        try
        {
            await Task.Yield();
            await TrySendAsync(await run(command, received, ended).ConfigureAwait(false)).ConfigureAwait(false);
        }
        finally { slots.Release(); }
    }

    /// <summary>Sends an answer or a refusal; one that cannot be sent is let go.</summary>
    private async Task TrySendAsync(ResultFrame result)
    {
        // Send failures are swallowed, cancellation by EndAsync among them, so an answer that
        // cannot be sent does not fault the tracked task.
        try { await SendAsync(Wire.Write("result", result), ended).ConfigureAwait(false); }
        catch (Exception) { }
    }
}

/// <summary>One account's concurrency slots across all of its connections.</summary>
internal sealed class CommandSlots(int count)
{
    private readonly int size = count;
    private readonly Lock gate = new();
    private int taken;

    /// <summary>Takes a slot when one is free.</summary>
    public bool TryTake()
    {
        using var _ = gate.EnterScope();
        // Each TryTake that returns true needs one Release; with a count of 0 every command is
        // refused.
        if (taken == size) return false;
        taken++;
        return true;
    }

    /// <summary>Gives the slot back, when a running command or its answer is done.</summary>
    public void Release()
    {
        using var _ = gate.EnterScope();
        taken--;
    }
}
