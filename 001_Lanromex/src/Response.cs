namespace Lanromex;

/// <summary>
/// The answer to one request, before the link words it as a result frame.
/// </summary>
public abstract record Response
{
    private Response()
    {
    }

    /// <summary>Refused: the request was wrong, or the user may not make it.</summary>
    public static Response NotAccessible { get; } = new NotAccessibleResponse();

    /// <summary>Not decided: something the answer needed failed or could not be reached.</summary>
    public static Response Unavailable { get; } = new UnavailableResponse();

    /// <summary>The file is refused because something already lives there.</summary>
    public static Response Exists { get; } = new ExistsResponse();

    /// <summary>The write landed, but its durability cannot be confirmed.</summary>
    public static Response Unconfirmed { get; } = new UnconfirmedResponse();

    /// <summary>
    /// A listing of a folder, of a find or search, or of the shares. Incomplete says it does not
    /// hold everything there is.
    /// </summary>
    public sealed record Entries(IReadOnlyList<Entry> Items, bool Incomplete) : Response;

    /// <summary>
    /// A file opened for reading. Whoever sends it on disposes the stream, exactly once, however
    /// the sending ends.
    /// </summary>
    public sealed record File(Stream Content, long Length) : Response;

    /// <summary>
    /// A change has been made, and Path is where the item is now. Changed is false when it was
    /// already so, such as a folder that was there.
    /// </summary>
    public sealed record Done(SharePath Path, bool Changed = true) : Response;

    /// <summary>The DMS answered with more than the gateway passes on: its status and its Location.</summary>
    public sealed record TooLarge(int Status, string Location) : Response;

    /// <summary>
    /// The DMS has answered a relayed call: its status, Location and content type as it sent
    /// them, and the Size and Sha256 of the body that was uploaded to the call's ticket.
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
