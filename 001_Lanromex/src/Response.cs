namespace Lanromex;

/// <summary>
/// An answer sent back across some access surface (REST today; more to come).
/// Transport-shaped on purpose: renderer adapters translate these to their own
/// status codes / framing without reaching back into the access package.
/// </summary>
public abstract record Response
{
    private Response()
    {
    }

    /// <summary>Found but the requester's effective role does not cover the portion of that read.</summary>
    public static Response NotAccessible { get; } = new NotAccessibleResponse();

    /// <summary>The gateway or the underlying hypervisor could not be reached.</summary>
    public static Response Unavailable { get; } = new UnavailableResponse();

    /// <summary>The file is refused because something already lives there.</summary>
    public static Response Exists { get; } = new ExistsResponse();

    /// <summary>The write landed, but its durability cannot be confirmed.</summary>
    public static Response Unconfirmed { get; } = new UnconfirmedResponse();

    /// <summary>
    /// the shared-folder snapshot, flattened for the surface.  Incomplete says some
    /// sub-volume could not be translated, so the array is partial.
    /// </summary>
    public sealed record Entries(IReadOnlyList<Entry> Items, bool Incomplete) : Response;

    /// <summary>
    /// Bytes we stream back verbatim, with no buffering in between.  The producer owns the
    /// Stream (it is already open, channels moved onto the renderer's loop first); the
    /// renderer hands it to the write side and is responsible for disposing it, exactly once,
    /// however the write ends, including mid-stream failure.
    /// </summary>
    public sealed record File(Stream Content, long Length) : Response;

    /// <summary>
    /// A state-changing operation (a manual share sync) has completed.  Changed is true when
    /// the guest-side mirror or the snapshot actually moved a file; false when it is a
    /// read-only overlay.  The client pulls the refreshed listing separately.
    /// </summary>
    public sealed record Done(SharePath Path, bool Changed = true) : Response;

    /// <summary>Larger than an inline response is allowed; Location is where the client must resume.</summary>
    public sealed record TooLarge(int Status, string Location) : Response;

    /// <summary>
    /// The agent has answered and the gateway is within its rights to relay that answer: the
    /// caller is the owner, or it arrived over the gateway's outbound platform link.  The
    /// renderer puts <paramref name="Status"/> on the wire as-is, so the agent's own 2xx/4xx
    /// survive unchanged, and answers its origin with Location on a sub-path of /agent/ only
    /// (never the root path, so the host's session cookie is never in play for agents).
    /// The body moves by a verified hash rather than by Location: Sha256 is how the far side
    /// proves it received exactly these bytes; it never follows Location to a host that is not
    /// our own, nor writes to a local path.  No Range on the platform link.
    /// </summary>
    public sealed record Answered(
        int Status,
        string Location,
        string ContentType,
        long Size,
        string Sha256) : Response;

    private sealed record NotAccessibleResponse : Response;

    private sealed record UnavailableResponse : Response;

    private sealed record ExistsResponse : Response;

    private sealed record UnconfirmedResponse : Response;
}
