/*
 * Keeps one outbound connection to lorvibex alive for as long as the service runs. RunAsync loops
 * over ServeAsync, which dials with its own deadline, wraps the socket in a LinkConnection and
 * sends a hello frame with the version, shares and endpoints. ServeAsync then hands each received
 * text to Take until the socket reports no more. Take answers a welcome frame by resetting the
 * shared backoff and logging where it connected, and passes each command frame to the connection.
 * When a connection ends, its commands get DrainDeadline to stop, and Ended turns the close code
 * into the pause RunAsync waits before redialling; a thrown failure takes the next backoff step
 * instead.
 */
namespace Lanromex;

/// <summary>Keeps this gateway's connection to lorvibex: dialled in, answered, and redialled as it drops.</summary>
public sealed class GatewayLink
{
    /// <summary>The Event Log id of the gateway's notes, among them the "Connected to lorvibex" entry.</summary>
    public const int NoteEventId = 1200;

    /// <summary>The Event Log id of the gateway's problems.</summary>
    public const int ProblemEventId = 1201;

    /// <summary>The page an enrollment is made on, and the list to check once enrolled.</summary>
    public const string StorePage = "On-Premises Gateway in the lorvibex store";

    /// <summary>What the gateway is told when its settings do not post the credential stored with them, so it is not connected.</summary>
    public const string NotEnrolled =
        $"This gateway is not enrolled with lorvibex yet, so it is not connected: 'lorvibex-gateway check' works, requests from lorvibex do not arrive. To enroll it, use Add gateway under {StorePage}, then run 'lorvibex-gateway enroll' here.";

    /// <summary>How long dialling may take before it is given up on and pausing starts.</summary>
    internal TimeSpan DialDeadline { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long the commands still running after the connection drops get to end on their own.</summary>
    internal TimeSpan DrainDeadline { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Commands this gateway works on at once across its connections. Named where an operator of last resort finds it: a gateway that stops answering is often not broken but wedged at this many, on commands that outlived their caller.</summary>
    public const int MaxCommandsAtOnce = 8;

    private readonly IGatewayDialer dialer;
    /// <summary>
    /// Passed unchanged to every LinkConnection; commands are executed there, not in this class.
    /// </summary>
    private readonly Func<CommandFrame, long, CancellationToken, Task<ResultFrame>> run;
    private readonly GatewayCredential credential;
    private readonly IReadOnlyList<string> shares;
    private readonly IReadOnlyList<WireEndpoint> endpoints;
    private readonly string version;
    private readonly Backoff backoff;
    private readonly ILinkLog log;
    /// <summary>
    /// RunAsync ends a pause early only through an OperationCanceledException thrown with stop
    /// cancelled; if this returns normally, the loop condition ends the run instead.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> wait;
    private readonly CommandSlots slots;

    public GatewayLink(IGatewayDialer dialer, Func<CommandFrame, long, CancellationToken, Task<ResultFrame>> run,
        GatewayCredential credential, IReadOnlyList<string> shares, IReadOnlyList<WireEndpoint> endpoints, string version,
        Backoff backoff, ILinkLog log, Func<TimeSpan, CancellationToken, Task> wait)
    {
        this.dialer = dialer;
        this.run = run;
        this.credential = credential;
        this.shares = shares;
        this.endpoints = endpoints;
        this.version = version;
        this.backoff = backoff;
        this.log = log;
        this.wait = wait;
        // One pool for the link's whole lifetime, not one per connection: commands still running
        // from a dropped connection keep their slots, so the limit of 8 holds across redials.
        slots = new CommandSlots(MaxCommandsAtOnce);
    }

    /// <summary>Names the workspace a credential belongs to and the one the settings name, and how to enroll the gateway at the latter.</summary>
    public static string EnrolledElsewhere(GatewayCredential credential, Uri api) =>
        $"This gateway was enrolled at {credential.Api.Authority}, and its settings name {api.Authority}, so it is not connected: its credential is for {credential.Api.Authority} alone. To connect it to {api.Authority}, enroll it there (Add gateway under {StorePage}, signed in to that workspace, then 'lorvibex-gateway enroll' here).";

    /// <summary>The message when the stored credential cannot be used at all, after the problem that says why.</summary>
    public static string CredentialUnusable(string problem, Uri api) =>
        $"{problem} This gateway is not connected to lorvibex; to connect it, enroll it again. {EnrollAgain(api)}";

    /// <summary>The message when the stored credential cannot be read. The details are the caller's: its path and the error.</summary>
    public static string CredentialUnreadable(string path, string error, Uri api) =>
        $"{path} could not be read: {error} Until it can, this gateway is not connected to lorvibex. If another program holds the file, restart the service once it has let go of it; otherwise enroll this gateway again. {EnrollAgain(api)}";

    /// <summary>The tail every credential complaint shares: where the gateway's id is still found, and how to enroll it again.</summary>
    private static string EnrollAgain(Uri api) =>
        $"Its id was in that file; the latest 'Connected to lorvibex' entry ({NoteEventId}) in the Event Log names the gateway this machine last connected as. {StorePage} lists the gateways of {api.Authority} with their ids and status. If you know which of them this gateway is, it is not revoked and this machine is to run it, get a code with New code on its row: using it disconnects any other machine enrolled as that gateway. If not, get one with Add gateway. Then run 'lorvibex-gateway enroll' here, which writes the file anew.";

    /// <summary>Connects and answers, and only returns once <paramref name="stop"/> is cancelled. Refusals and failures are logged and retried with backoff: the gateway is a daemon, and what is wrong with it gets fixed from outside.</summary>
    public async Task RunAsync(CancellationToken stop)
    {
        // Each pass serves at most one connection and then waits; stop is checked here and in the
        // two cancellation filters below.
        while (!stop.IsCancellationRequested)
        {
            TimeSpan pause;
            try
            {
                // Returns the pause chosen from how the server closed; dial and receive failures
                // arrive as exceptions instead.
                pause = await ServeAsync(stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Only a cancellation that comes with a cancelled stop counts as shutdown; any
                // other OperationCanceledException falls to the general handler below and is
                // retried like a failure.
                break;
            }
            catch (Exception ex)
            {
                // Takes the next pause from the backoff, whose sequence only a welcome frame
                // resets.
                pause = backoff.Next();
                log.Problem($"The connection to lorvibex failed: {ex.Message} The next attempt is in {Seconds(pause)}.");
            }

            try
            {
                await wait(pause, stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
        }
    }

    private async Task<TimeSpan> ServeAsync(CancellationToken stop)
    {
        // May throw TimeoutException; nothing below is set up until a socket exists.
        var socket = await DialAsync(stop).ConfigureAwait(false);
        await using var closing = socket.ConfigureAwait(false);
        // Declared after the socket, so it is disposed first and the socket is closed only after
        // the connection has finished.
        using var connection = new LinkConnection(socket, run, slots);

        // An empty endpoint list is sent as null rather than as an empty list; the leading 1 is
        // the protocol that the fallback 4002 message in Ended names.
        await connection.SendAsync(Wire.Write("hello", new HelloFrame(
            1, version, shares, endpoints.Count == 0 ? null : endpoints)), stop).ConfigureAwait(false);

        try
        {
            // A null from ReceiveAsync ends the loop as a normal close; each frame is handled
            // before the next is read, so a slow Take holds up every later frame.
            while (await socket.ReceiveAsync(stop).ConfigureAwait(false) is { } text)
                Take(connection, text);
        }
        finally
        {
            // Runs on a normal close, on a receive failure and on cancellation alike; EndAsync
            // waits at most DrainDeadline and returns how many commands are still running.
            var undrained = await connection.EndAsync(DrainDeadline).ConfigureAwait(false);
            if (undrained > 0)
                log.Problem($"{undrained} command(s) did not stop when the connection to lorvibex ended. They go on without it and count against the {MaxCommandsAtOnce} commands this gateway runs at once until they end.");
        }

        // Reached only after a normal close; an exception from the receive loop skips this, and
        // RunAsync picks the pause.
        return Ended(socket.CloseCode, socket.CloseReason);
    }

    /// <summary>Dials with a deadline of its own, so a dial that hangs ends in a timeout and a pause.</summary>
    private async Task<IGatewaySocket> DialAsync(CancellationToken stop)
    {
        // Linked, so either the service stop or the 30 s dial deadline cancels the dial.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(DialDeadline);
        try
        {
            return await dialer.DialAsync(credential, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // The filter leaves a cancelled stop to RunAsync as shutdown. Any other cancellation
            // here is taken for the deadline and turned into a TimeoutException, so it is logged
            // and retried; with the default deadline the message reads "lorvibex did not answer
            // within 30 s."
            throw new TimeoutException($"lorvibex did not answer within {Seconds(DialDeadline)}.");
        }
    }

    /// <summary>Frames that do not parse, or whose event is not known here, are set aside; the connection stays up for whatever else is in it.</summary>
    private void Take(LinkConnection connection, string text)
    {
        Frame frame;
        try
        {
            frame = Wire.Read(text);
        }
        catch (FormatException)
        {
            // A frame that fails to parse is dropped without a log entry, and the receive loop
            // goes on.
            return;
        }

        // Each case matches only when its payload also reads as the expected type; an unreadable
        // payload or an unknown event matches no case and is ignored.
        switch (frame.Event)
        {
            case "welcome" when Read<WelcomeFrame>(frame) is { } welcome:
                // A welcome is the only place the backoff is reset, so a connection that closes
                // before one keeps its place in the sequence.
                backoff.Reset();
                var where = "Connected to lorvibex at " + credential.Api.Authority + " as gateway " + credential.Id;
                // Which note is written depends only on whether any shares were refused; the
                // sentence about refused endpoints is appended to either one.
                log.Note(welcome.RefusedShares.Count == 0
                    ? $"{where}, serving {shares.Count} share(s).{RefusedEndpoints(welcome)}"
                    : $"{where}. Another gateway of this tenant already serves {Named(welcome.RefusedShares)}: requests for those do not come here. {StorePage} shows which gateway holds a share. Take the share off one gateway's settings, or, if the holder is retired for good, Revoke it there and restart this service.{RefusedEndpoints(welcome)}");
                break;

            case "command" when Read<CommandFrame>(frame) is { } command:
                // The connection runs the command within the shared slots.
                connection.Start(command);
                break;
        }
    }

    /// <returns>The sentence naming the endpoints another gateway of this tenant already relays to, or nothing.</returns>
    private static string RefusedEndpoints(WelcomeFrame welcome)
    {
        var refused = welcome.RefusedEndpoints;
        // A null or empty list yields an empty string; the sentence starts with a space so it can
        // be appended straight after the one before it.
        return refused is { Count: > 0 }
            ? $" Another gateway of this tenant already relays to {Named(refused)}: DMS requests for those do not come here. Take the DMS off one gateway's settings, or Revoke a retired holder under {StorePage} and restart this service."
            : string.Empty;
    }

    private static T? Read<T>(Frame frame) where T : class
    {
        try
        {
            // As throws FormatException on a payload that does not fit T; turning that into null
            // lets the switch guards in Take skip the frame.
            return frame.As<T>();
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private TimeSpan Ended(int? closeCode, string? closeReason)
    {
        // Codes 4001 to 4003 wait Backoff.Longest and neither advance nor reset the backoff; every
        // other close takes the default branch.
        switch (closeCode)
        {
            case CloseCodes.CredentialRefused:
                log.Problem($"{credential.Api.Authority} refused this gateway's credential (gateway {credential.Id}). {StorePage} shows its status. If this machine is to run it: revoked or not listed, get a code with Add gateway; listed and not revoked, with New code on its row: using that code disconnects any other machine enrolled as that gateway. Then run 'lorvibex-gateway enroll' here. The next attempt is in {Seconds(Backoff.Longest)}.");
                return Backoff.Longest;
            case CloseCodes.ProtocolUnsupported:
                // The close reason is read as the lowest version the server accepts; a null
                // reason, or one that is not a three-part version, takes the other branch.
                if (GatewayVersion.TryParse(closeReason, out var required))
                {
                    log.Problem($"lorvibex accepts this gateway from version {required} on, and this one is {version}: it is not connected until it is updated. Unless it was installed from the zip or its updates are switched off, it updates itself within three days of a release. To update it now, follow Updating in the installation guide at lorvibex.example/on-premises-gateway, for the installer package or the zip, whichever this gateway was installed from. The next attempt is in {Seconds(Backoff.Longest)}.");
                }
                else
                {
                    // No version in the reason: name the protocol instead
                    log.Problem($"lorvibex no longer speaks this gateway's protocol (1): install the current version. The next attempt is in {Seconds(Backoff.Longest)}.");
                }
                return Backoff.Longest;
            case CloseCodes.SessionEnded:
                log.Problem($"{credential.Api.Authority} ended this gateway's session (gateway {credential.Id}): another connection took its place, or the gateway was revoked or enrolled again. {StorePage} shows its status. If a second machine runs with this gateway's credential, enroll one of them anew. The next attempt is in {Seconds(Backoff.Longest)}.");
                return Backoff.Longest;
            default:
                // Any other close, a normal one included, takes the next step of the backoff.
                var pause = backoff.Next();
                log.Note("The connection to lorvibex ended. The next attempt is in " + Seconds(pause) + ".");
                return pause;
        }
    }

    /// <summary>
    /// Rounds to whole seconds for the log, e.g. 12.6 seconds shows as "13 s".
    /// </summary>
    private static string Seconds(TimeSpan pause) => $"{Math.Round(pause.TotalSeconds):0} s";

    /// <summary>Names them, up to ten, each cleaned and cut to 260 characters: a refusal is logged on every connect, and one Event Log entry holds only so much. Ten already names what refused and how many more follow.</summary>
    private static string Named(IReadOnlyList<string> refused)
    {
        // With 13 refused names the result is the first ten, each cleaned, followed by "and 3
        // more"; with exactly 10 there is no tail.
        var names = string.Join(", ", refused.Take(10).Select(share => AuditText.Clean(share, 260)));
        return refused.Count <= 10
            ? names
            : $"{names} and {refused.Count - 10} more";
    }
}
