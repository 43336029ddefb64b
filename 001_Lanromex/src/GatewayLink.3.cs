using System.Net.WebSockets;
using System.Threading.Channels;

namespace Lanromex;

/// <summary>
/// The connection to lorvibex, kept open for as long as the service runs. It is dialed with the gateway's
/// credential and greeted with the version and the shares. Each command runs on a slot of its own. When
/// the connection ends, it is dialed again after a pause whose length depends on why it ended.
/// </summary>
public sealed class GatewayLink
{
    /// The Event Log ids of the link's notes and of its problems.
    public const int NoteEventId = 1200;

    public const int ProblemEventId = 1201;

    /// Where the store shows who enrolled, and where to enroll or replace a gateway.
    public const string StorePage = "On-Premises Gateway in the lorvibex store";

    /// Why nothing connects the gateway until it is enrolled.
    public const string NotEnrolled =
        "This gateway is not enrolled with lorvibex yet, so it is not connected: 'lorvibex-gateway check' "
        + "works, requests from lorvibex do not arrive. To enroll it, use Add gateway under "
        + $"{StorePage} in the lorvibex store, then run 'lorvibex-gateway enroll' here.";

    /// The service runs this many commands at once.
    public const int MaxCommandsAtOnce = 8;

    private readonly IGatewayDialer dialer;
    private readonly Func<CommandFrame, CancellationToken, Task<ResultFrame>> run;
    private readonly GatewayCredential credential;
    private readonly IReadOnlyList<string> shares;
    private readonly string version;
    private readonly Backoff backoff;
    private readonly ILinkLog log;
    private readonly Func<TimeSpan, CancellationToken, Task> wait;
    private readonly CommandSlots slots;

    public GatewayLink(
        IGatewayDialer dialer,
        Func<CommandFrame, CancellationToken, Task<ResultFrame>> run,
        GatewayCredential credential,
        IReadOnlyList<string> shares,
        string version,
        Backoff backoff,
        ILinkLog log,
        Func<TimeSpan, CancellationToken, Task> wait)
    {
        this.dialer = dialer;
        this.run = run;
        this.credential = credential;
        this.shares = shares;
        this.version = version;
        this.backoff = backoff;
        this.log = log;
        this.wait = wait;
        // One set of slots for the link's whole life, not one per connection: commands that
        // outlive a connection keep holding their slot in the next one.
        slots = new CommandSlots(MaxCommandsAtOnce);
    }

    /// The problem when the credential was enrolled at another address than the settings name.
    public static string EnrolledElsewhere(GatewayCredential credential, Uri api) =>
        $"This gateway was enrolled at {credential.Api.Authority}, and its settings name {api.Authority}, "
        + $"so it is not connected: its credential is for {credential.Api.Authority} alone. "
        + $"To connect it to {api.Authority}, enroll it there (Add gateway under {StorePage}, signed in to "
        + "that workspace, then 'lorvibex-gateway enroll' here).";

    /// A problem with the credential, and how to enroll the gateway again.
    public static string CredentialUnusable(string problem, Uri api) =>
        problem + " This gateway is not connected to lorvibex; to connect it, enroll it again."
        + " " + EnrollAgain(api);

    /// The credential file could not be read, and how to go on.
    public static string CredentialUnreadable(string path, string error, Uri api) =>
        $"{path} could not be read: {error} Until it can, this gateway is not connected to lorvibex. If "
        + "another program holds the file, restart the service once it has let go of it; otherwise "
        + $"enroll this gateway again. {EnrollAgain(api)}";

    private static string EnrollAgain(Uri api) =>
        "Its id was in that file; the latest 'Connected to lorvibex' entry "
        + $"({NoteEventId}) in the Event Log names the gateway this machine last connected as. {StorePage} "
        + $"lists the gateways of {api.Authority} with their ids and status. If you know which of them "
        + "this gateway is, it is not revoked and this machine is to run it, get a code with New code on "
        + "its row: using it disconnects any other machine enrolled as that gateway. If not, get one with "
        + "Add gateway. Then run 'lorvibex-gateway enroll' here, which writes the file anew.";

    /// How long dialing may take before it is treated as lost.
    internal TimeSpan DialDeadline { get; init; } = TimeSpan.FromSeconds(30);

    /// How long the commands still running when the connection ends are given to stop.
    internal TimeSpan DrainDeadline { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Serves connections one after another until stop. A cancellation with stop set ends the loop;
    /// any other exception counts as a failed attempt and takes the backoff's next pause.
    /// </summary>
    public async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TimeSpan pause;
            try
            {
                pause = await ServeAsync(stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                pause = backoff.Next();
                log.Problem($"The connection to lorvibex failed: {ex.Message} The next attempt is in {Seconds(pause)}.");
            }

            try
            {
                // The pause is cancelled by stop too, so stopping the service does not wait out a
                // long backoff.
                await wait(pause, stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
        }
    }

    /// One connection, from the dial to whatever ended it, and the pause before the next dial.
    private async Task<TimeSpan> ServeAsync(CancellationToken stop)
    {
        // Declared before the connection, so the connection is disposed first and the socket after
        // it.
        await using var socket = await DialAsync(stop).ConfigureAwait(false);

        using var connection = new LinkConnection(socket, run, slots);
        // The hello goes out before any frame is read. Its 1 is the protocol number the 4002
        // message names.
        await connection.SendAsync(Wire.Write("hello", new HelloFrame(
            1, version, shares)), stop).ConfigureAwait(false);

        try
        {
            // A null text ends the loop as the end of the connection. Frames are taken one at a
            // time; Take does not await, so commands run while reading goes on.
            while (await socket.ReceiveAsync(stop).ConfigureAwait(false) is { } text)
            {
                Take(connection, text);
            }
        }
        finally
        {
            // In finally, so running commands are given DrainDeadline even when receiving threw;
            // the count is those still running after it.
            var lost = await connection.EndAsync(DrainDeadline).ConfigureAwait(false);
            if (lost > 0)
            {
                log.Problem(lost
                    + " command(s) did not stop when the connection to lorvibex ended. They go on without it "
                    + "and count against the " + MaxCommandsAtOnce + " commands this gateway runs at once "
                    + "until they end.");
            }
        }

        // Reached only when receiving ended without an exception; a throw reaches RunAsync's catch
        // and the backoff instead.
        return Ended(socket.CloseCode, socket.CloseReason);
    }

    private async Task<IGatewaySocket> DialAsync(CancellationToken stop)
    {
        // Linked, so stopping the service also ends the dial.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(DialDeadline);

        try
        {
            return await dialer.DialAsync(credential, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // Only the deadline lands here; a cancellation from stop passes on unchanged, so
            // RunAsync can tell stopping from a lost dial.
            throw new TimeoutException("lorvibex did not answer within " + Seconds(DialDeadline) + ".");
        }
    }

    private void Take(LinkConnection connection, string text)
    {
        Frame frame;
        try
        {
            frame = Wire.Read(text);
        }
        catch (FormatException)
        {
            return; // A frame this version does not read is ignored.
        }

        switch (frame.Event)
        {
            // The backoff is reset on the welcome, not on the dial, so a server that accepts the
            // socket and never welcomes keeps the pause growing.
            case "welcome" when Read<WelcomeFrame>(frame) is { } welcome:
                backoff.Reset();
                var connected = "Connected to lorvibex at " + credential.Api.Authority + " as gateway "
                    + credential.Id;
                log.Note(welcome.RefusedShares.Count == 0
                    ? $"{connected}, serving {shares.Count} share(s)."
                    : $"{connected}. Another gateway of this tenant already serves {Named(welcome.RefusedShares)}: "
                        + $"requests for those do not come here. {StorePage} shows which gateway holds a share. "
                        + "Take the share off one gateway's settings, or, if the holder is retired for good, "
                        + "Revoke it there and restart this service.");
                break;
            // A command whose body does not read fails the guard and is dropped with no answer.
            case "command" when Read<CommandFrame>(frame) is { } command:
                connection.Start(command);
                break;
        }
    }

    private static T? Read<T>(Frame frame) where T : class
    {
        try
        {
            return frame.As<T>();
        }
        catch (FormatException)
        {
            return null; // A body this version does not read is ignored.
        }
    }

    /// <summary>
    /// Close codes 4001 to 4003 lie in the WebSocket range for application use. They pause for
    /// Backoff.Longest without advancing the backoff; every other end, including no close code at
    /// all, takes its next pause.
    /// </summary>
    private TimeSpan Ended(int? closeCode, string? closeReason)
    {
        switch (closeCode)
        {
            case 4001:
                log.Problem(
                    $"{credential.Api.Authority} refused this gateway's credential (gateway {credential.Id}). "
                    + $"{StorePage} shows its status. If this machine is to run it: revoked or not listed, "
                    + "get a code with Add gateway; listed and not revoked, with New code on its row: using "
                    + "that code disconnects any other machine enrolled as that gateway. Then run "
                    + "'lorvibex-gateway enroll' here. The next attempt is in " + Seconds(Backoff.Longest) + ".");
                return Backoff.Longest;

            // 4002 with a close reason that parses as a version names the lowest accepted one;
            // otherwise the next case takes it.
            case 4002 when GatewayVersion.TryParse(closeReason, out var minimum):
                log.Problem(
                    $"lorvibex accepts this gateway from version {minimum} on, and this one is {version}: it is "
                    + "not connected until it is updated. Unless it was installed from the zip or its updates "
                    + "are switched off, it updates itself within three days of a release. To update it now, "
                    + "follow Updating in the installation guide at lorvibex.example/on-premises-gateway, for the "
                    + "installer package or the zip, whichever this gateway was installed from. The next "
                    + "attempt is in " + Seconds(Backoff.Longest) + ".");
                return Backoff.Longest;

            case 4002:
                log.Problem($"lorvibex no longer speaks this gateway's protocol ({1}): "
                    + "install the current version. The next attempt is in " + Seconds(Backoff.Longest) + ".");
                return Backoff.Longest;

            case 4003:
                log.Problem(
                    $"{credential.Api.Authority} ended this gateway's session (gateway {credential.Id}): "
                    + "another connection took its place, or the gateway was revoked or enrolled again. "
                    + $"{StorePage} shows its status. If a second machine runs with this gateway's "
                    + "credential, enroll one of them anew. The next attempt is in "
                    + Seconds(Backoff.Longest) + ".");
                return Backoff.Longest;

            default:
                var pause = backoff.Next();
                log.Note("The connection to lorvibex ended. The next attempt is in " + Seconds(pause) + ".");
                return pause;
        }
    }

    /// <summary>
    /// Whole seconds, rounded half to even: 2.5 s prints as "2 s", 90.6 s as "91 s".
    /// </summary>
    private static string Seconds(TimeSpan pause) => $"{Math.Round(pause.TotalSeconds):0} s";

    /// Up to ten shares, named as lorvibex holds them, and how many more were refused beyond that.
    private static string Named(IReadOnlyList<string> refused)
    {
        var named = string.Join(", ", refused.Take(10).Select(share => AuditText.Clean(share, 260)));
        // With 13 refused, the first ten are named, then "and 3 more".
        return refused.Count <= 10 ? named : $"{named} and {refused.Count - 10} more";
    }
}
