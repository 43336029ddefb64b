/*
 * Describes the JSON frames exchanged with lorvibex: an incoming command with optional
 * per-command arguments, listing entries, and a result frame whose Outcome string picks which
 * optional fields are set. ResultFrame's static factories build each outcome. Listed keeps a
 * listing within a 512 KiB cap, measured by Wire.ByteCount under the "result" name, by searching
 * for the longest prefix of entries that still fits.
 */
namespace Lanromex;

/// <summary>
/// A command frame received from lorvibex: an id, the
/// trust token, the command, and its per-command arguments.
/// </summary>
public sealed record CommandFrame(
    string Id,
    string Token,
    string Command,
    string? Path = null,
    string? Query = null,
    UploadTicket? Upload = null,
    string? To = null,
    string? Url = null,
    string? Action = null,
    IReadOnlyList<FormField>? Form = null,
    CmisContent? Content = null,
    string? Authorization = null,
    long? BudgetMs = null)
    ;

/// <summary>
/// One listing entry on the wire: a path with its metadata.
/// Size, Modified and Writable are omitted where they are not
/// known.
/// </summary>
public sealed record WireEntry(
    string Path,
    bool IsDirectory,
    long? Size = null,
    DateTimeOffset? Modified = null,
    bool? Writable = null);

/// <summary>
/// An answer to a command, matched by Id, whose Outcome decides which optional fields carry data;
/// the rest stay null.
/// </summary>
public sealed record ResultFrame(
    string Id,
    string Outcome,
    IReadOnlyList<WireEntry>? Entries = null,
    bool? Incomplete = null,
    long? Size = null,
    string? Sha256 = null,
    string? Path = null,
    int? Status = null,
    string? Location = null,
    string? ContentType = null)
{
    // Outcomes are an open set on the wire, deliberately: the
    // daemon and the client do not release in lockstep, and a
    // closed enum would refuse an answer the plugin does not
    // list — which the client reads as a broken channel and
    // overwrites with its own reading.  An unknown outcome is
    // therefore carried to the caller verbatim instead.
    public const string EntriesOutcome = "entries";
    public const string FileOutcome = "file";
    public const string NotAccessibleOutcome = "not_accessible";
    public const string UnavailableOutcome = "unavailable";
    public const string DoneOutcome = "done";
    public const string ExistsOutcome = "exists";
    public const string UnconfirmedOutcome = "unconfirmed";
    public const string ResponseOutcome = "response";
    public const string TooLargeOutcome = "too_large";

    /// <summary>
    /// A listing that still fits the frame cap.
    /// </summary>
    /// <remarks>
    /// A directory too wide for any one frame keeps its FIRST
    /// entries and says the listing is incomplete.
    ///
    /// The search is exact rather than a size heuristic: a
    /// heuristic mis-sized on an odd entry mix would swing the
    /// answer between complete and truncated, which reads as
    /// flaky either way.  The whole listing is tried first, so
    /// the common case stops at once.
    /// </remarks>
    public static ResultFrame Listed(
        string id,
        IReadOnlyList<WireEntry> entries,
        bool incomplete)
    {
        // Copying the entries makes the frame hold its own list rather than the caller's. The
        // caller's incomplete flag is kept only when the whole listing fits.
        var whole = new ResultFrame(
            id, EntriesOutcome, [.. entries], incomplete);
        if (Fits(whole))
        {
            return whole;
        }

        // Binary search on prefix length: upper starts at a count known not to fit, because the
        // whole listing failed, and lower only moves to counts that fit. For example, with 10
        // entries where 6 fit but 7 do not, the middle values are 5 (fits), 7 (fails) and 6
        // (fits), ending at lower 6 and upper 7.
        int lower = 0;
        int upper = entries.Count;

        while (upper - lower > 1)
        {
            int middle = (lower + upper) / 2;

            if (Fits(Cut(id, entries, middle)))
            {
                lower = middle;
            }
            else
            {
                upper = middle;
            }
        }

        // lower is the largest tested count that fit, or 0 if none did.
        return Cut(id, entries, lower);
    }

    static ResultFrame Cut(
        string id, IReadOnlyList<WireEntry> entries, int count)
    {
        List<WireEntry> cut = [];
        // Take keeps the first count entries in their given order.
        cut.AddRange(entries.Take(count));

        // A cut frame is always marked incomplete, whatever flag the caller passed.
        return new ResultFrame(id, EntriesOutcome, [.. cut], true);
    }

    /// <summary>
    /// The limit is 512 * 1024 = 524,288 as counted by Wire.ByteCount.
    /// </summary>
    static bool Fits(ResultFrame frame) =>
        Wire.ByteCount("result", frame) <= 512 * 1024;

    /// <summary>
    /// The two nulls skip Entries and Incomplete, so size and hash land in Size and Sha256.
    /// </summary>
    public static ResultFrame File(string id, long size, string sha256) =>
        new(id, FileOutcome, null, null, size, sha256);

    public static ResultFrame NotAccessible(string id) =>
        new(id, NotAccessibleOutcome);

    public static ResultFrame Unavailable(string id) =>
        new(id, UnavailableOutcome);

    public static ResultFrame Done(string id, string path) =>
        new(id, DoneOutcome, null, null, null, null, path);

    public static ResultFrame Exists(string id) =>
        new(id, ExistsOutcome);

    public static ResultFrame Unconfirmed(string id) =>
        new(id, UnconfirmedOutcome);

    /// <summary>
    /// Only Status and Location are copied from the answer; the nulls skip every field before them.
    /// </summary>
    public static ResultFrame TooLarge(string id, Response.TooLarge answer) =>
        new(id, TooLargeOutcome, null, null, null, null, null,
            answer.Status, answer.Location);

    /// <summary>
    /// Path stays null, so the answer's size, hash, status, location and content type fill their
    /// own slots.
    /// </summary>
    public static ResultFrame Answered(string id, Response.Answered answer) =>
        new(id, ResponseOutcome, null, null, answer.Size, answer.Sha256,
            null, answer.Status, answer.Location, answer.ContentType);
}
