using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanromex;

public sealed record HelloFrame(int Protocol, string Version, IReadOnlyList<string> Shares);
public sealed record WelcomeFrame(IReadOnlyList<string> RefusedShares);
public sealed record UploadTicket(string Url, string Ticket);

public sealed record CommandFrame(
    string Id,
    string Token,
    string Command,
    string? Path = null,
    string? Query = null,
    UploadTicket? Upload = null,
    string? To = null);

public sealed record WireEntry(
    string Path,
    bool IsDirectory,
    long? Size = null,
    DateTimeOffset? Modified = null,
    bool? Writable = null);

public sealed record ResultFrame(
    string Id,
    string Outcome,
    IReadOnlyList<WireEntry>? Entries = null,
    bool? Incomplete = null,
    long? Size = null,
    string? Sha256 = null,
    string? Path = null)
{
    public const string EntriesOutcome = "entries";
    public const string FileOutcome = "file";
    public const string NotAccessibleOutcome = "not_accessible";
    public const string UnavailableOutcome = "unavailable";
    public const string DoneOutcome = "done";
    public const string ExistsOutcome = "exists";
    public const string UnconfirmedOutcome = "unconfirmed";

    // A result line is capped at 512 KB. A listing that does not fit is cut
    // to the longest prefix that does; Incomplete says the tail is missing.
    public static ResultFrame Listed(string id, IReadOnlyList<WireEntry> entries, bool incomplete)
    {
        // ToArray copies the entries, so later changes to the caller's list do not alter the
        // frame. The caller's incomplete flag is kept only when nothing is cut.
        var whole = new ResultFrame(id, EntriesOutcome, entries.ToArray(), incomplete);
        if (Fits(whole)) return whole;
        // Size grows with the prefix, so the fitting length is found by
        // bisection, not by a linear scan.
        int low = 0, high = entries.Count;
        // Invariant: a prefix of length high never fits (at the start that is the whole list), and
        // low is the longest length taken to fit. Each pass halves the gap, so 1000 entries need
        // about ten size checks.
        while (high - low > 1)
        {
            var at = (low + high) / 2;
            if (Fits(Cut(id, entries, at))) low = at;
            else high = at;
        }
        // If even the first entry does not fit, low stays 0 and the result is an empty list marked
        // incomplete.
        return Cut(id, entries, low);
    }

    private static ResultFrame Cut(string id, IReadOnlyList<WireEntry> entries, int count) =>
        new(id, EntriesOutcome, new List<WireEntry>(entries.Take(count)), Incomplete: true);

    private static bool Fits(ResultFrame frame) =>
        Wire.ByteCount("result", frame) <= 524288;

    public static ResultFrame File(string id, long size, string sha256) =>
        new(id, FileOutcome, Size: size, Sha256: sha256);
    public static ResultFrame NotAccessible(string id) => new(id, NotAccessibleOutcome);
    public static ResultFrame Unavailable(string id) => new(id, UnavailableOutcome);
    public static ResultFrame Done(string id, string path) => new(id, DoneOutcome, Path: path);
    public static ResultFrame Exists(string id) => new(id, ExistsOutcome);
    public static ResultFrame Unconfirmed(string id) => new(id, UnconfirmedOutcome);
}
