namespace Lanromex;

/// <summary>
/// One connection's share of the link: the gate that lets only one frame go out at a time - a
/// result frame is one text message, and two sends at once on one WebSocket are a fatal error
/// whatever they carry - and the refusals still owed to the administration, answers of their own,
/// so that a server that drops every request it is sent with the slots all taken is not silence
/// either.
/// </summary>
internal sealed class LinkConnection : IDisposable
{
    /// <summary>
    /// The busy refusals that may be waiting to be sent at once: a request beyond them, while
    /// all slots are taken, gets no answer.
    /// </summary>
    public const int MaxRefusalsWaiting = 8;

    private readonly IGatewaySocket socket;
    private readonly Func<CommandFrame, CancellationToken, Task<ResultFrame>> run;
    private readonly CommandSlots slots;
    private readonly CancellationToken ended;
    private readonly CancellationTokenSource endedSource = new();
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly Lock gate = new();

    private readonly HashSet<Task> answering = [];
    private readonly HashSet<Task> refusing = [];
    /// <summary>
    /// It starts completed, so a Dispose with no EndAsync before it disposes the token source at
    /// once.
    /// </summary>
    private Task cancelling = Task.CompletedTask;

    public LinkConnection(
        IGatewaySocket socket,
        Func<CommandFrame, CancellationToken, Task<ResultFrame>> run,
        CommandSlots slots)
    {
        this.socket = socket;
        this.run = run;
        this.slots = slots;
        // The token is taken once here, because reading Token after the source is disposed would
        // throw.
        ended = endedSource.Token;
    }

    /// <summary>
    /// Starts one command's answering or, where the slots are all taken, a busy refusal - at most
    /// <see cref="MaxRefusalsWaiting"/> of them at once; past that the request is dropped.
    /// </summary>
    public void Start(CommandFrame command)
    {
        // Slot taking and tracking happen under one gate, so EndAsync's snapshot never misses a
        // started task.
        using var held = gate.EnterScope();
        if (slots.TryTake())
        {
            Track(answering, AnswerAsync(command));
        }
        else if (refusing.Count < MaxRefusalsWaiting)
        {
            // A refusal takes no slot. refusing.Count bounds refusals instead.
            Track(refusing, TrySendAsync(ResultFrame.Unavailable(command.Id)));
        }
    }

    /// <summary>
    /// Ends the connection's answering - cancelling what is running and whatever it hands over -
    /// and waits, at most <paramref name="patience"/>, for what is still being sent. The answer
    /// returned is how many of the commands were still unfinished when the patience ran out -
    /// zero where it held.
    /// </summary>
    public async Task<int> EndAsync(TimeSpan patience)
    {
        // Cancellation is requested before the snapshot is taken. Its callbacks are waited for
        // along with the rest.
        cancelling = endedSource.CancelAsync();
        Task[] commands, all;
        using (gate.EnterScope())
        {
            commands = [.. answering];
            all = [cancelling, .. answering, .. refusing];
        }
        try
        {
            // WaitAsync stops the waiting, not the tasks: they keep running past the patience.
            await Task.WhenAll(all).WaitAsync(patience).ConfigureAwait(false);
            return 0;
        }
        catch (Exception)
        {
            // The patience ran out, or a command ended cancelled or failed. Only commands are
            // counted. Refusals still sending are waited for but not reported.
            return commands.Count(command => !command.IsCompleted);
        }
    }

    public void Dispose()
    {
        // The token source is disposed once the cancelling is done: a sender still waiting for
        // the gate when the link ends sees it cancelled rather than disposed.
        _ = cancelling.ContinueWith(
            _ => endedSource.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>Sends one frame out, one at a time: a result frame is one text message.</summary>
    public async Task SendAsync(string frame, CancellationToken cancellationToken)
    {
        // The wait sits outside the try: a wait cancelled by ended holds no count and must release
        // none.
        await sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(frame, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>
    /// Keeps a task the connection ends with in <paramref name="set"/> until it is done.
    /// </summary>
    private void Track(HashSet<Task> set, Task task)
    {
        set.Add(task);
        // The task is added before the continuation is attached. A task already done removes
        // itself inline, re-entering the gate, which Lock allows on the same thread.
        _ = task.ContinueWith(
            finished =>
            {
                using var held = gate.EnterScope();
                set.Remove(finished);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task AnswerAsync(CommandFrame command)
    {
        try
        {
            // What runs the command does not run inline, under the gate that Start holds.
            await Task.Yield();
            var result = await run(command, ended).ConfigureAwait(false);
            // The result is sent under ended too, so a result finished after the link ends is
            // dropped.
            await TrySendAsync(result).ConfigureAwait(false);
        }
        finally
        {
            // A command's end - its result sent or not - is what frees its slot.
            slots.Release();
        }
    }

    /// <summary>
    /// A result that cannot be sent is not an error to rise: only that request's own consumer is
    /// waiting for it.
    /// </summary>
    private async Task TrySendAsync(ResultFrame result)
    {
        try
        {
            await SendAsync(Wire.Write("result", result), ended).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Given up: nothing more is owed for this request.
        }
    }
}

/// <summary>
/// The link's command slots - a count and its lock: only the takings and the releases go
/// through the lock, which is held for no waiting at all.
/// </summary>
internal sealed class CommandSlots
{
    private readonly Lock gate;
    private readonly int capacity;
    private int taken;

    public CommandSlots(int count)
    {
        capacity = count;
        gate = new Lock();
    }

    /// <summary>Takes a slot without waiting for one - none is, where none is free.</summary>
    public bool TryTake()
    {
        // taken never passes capacity, and a capacity of zero refuses every request.
        using var held = gate.EnterScope();
        if (taken == capacity)
        {
            return false;
        }

        taken++;
        return true;
    }

    public void Release()
    {
        using var held = gate.EnterScope();
        taken--;
    }
}
