/*
 * Holds one reply and renders it as text: Failure builds a failed reply whose detail comes from
 * Full, and Describe prints the outcome and reason, the listing, the size, the hash and the detail
 * in that order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace Lanromex;

/// <summary>One reply to one request: the Outcome, the Reason, a Detail about what went wrong, a listing of Entries
/// (Incomplete when not everything is listed), and the Size and Sha256 of a file.</summary>
public sealed record CheckReply(string Outcome, string? Reason = null, string? Detail = null,
    IReadOnlyList<Entry>? Entries = null, bool Incomplete = false, long? Size = null, string? Sha256 = null)
{
    public const string Served = "served", Refused = "refused", NotDecided = "not decided", Failed = "failed";

    /// <summary>The reply to a request the host could not answer at all: Failed, with the whole exception as its detail.</summary>
    public static CheckReply Failure(Exception error) => new(Failed, Detail: Full(error));

    /// <summary>How much of an exception's text <see cref="Full"/> keeps before cutting it.</summary>
    public const int MaxDetailChars = 64000;

    /// <summary>The whole of an exception (type, message, inner ones and the stack), cut at MaxDetailChars, followed by its
    /// HResult in hex.</summary>
    internal static string? Full(Exception? error)
    {
        if (error is null)
            return null;

        var own = error.ToString();
        // The ellipsis marks a cut, and the HResult line comes after it in eight hex digits, so -1
        // prints as 0xFFFFFFFF.
        if (own.Length > MaxDetailChars)
            own = own[..MaxDetailChars] + "…";

        return $"{own}{Environment.NewLine}HResult: 0x{error.HResult:X8}";
    }


    /// <summary>What a reply is printed as: the outcome and reason, one entry a line under its size ("&lt;folder&gt;" for a
    /// folder), then whether the list is incomplete, the size, the hash and the detail.</summary>
    public string Describe()
    {
        StringBuilder text = new(Reason is not null ? Outcome + ": " + Reason : Outcome);
        text.AppendLine();
        // A null Entries list prints no lines, just like an empty one.
        foreach (var entry in Entries ?? [])
        {
            // Folders show "<folder>" whatever their size, and files with no size show "?". The
            // column is right-aligned to 12 characters, so size 1234 gives eight spaces, "1234",
            // two spaces and then the path.
            var size = entry.IsDirectory ? "<folder>" : entry.Size?.ToString(CultureInfo.InvariantCulture) ?? "?";
            text.AppendLine(CultureInfo.InvariantCulture, $"{size,12}  {entry.Path}");
        }
        if (Incomplete)
            text.AppendLine("(incomplete: not everything is listed)");
        if (Size is { } length)
            text.AppendLine(CultureInfo.InvariantCulture, $"size: {length} bytes");
        if (Sha256 is not null)
            text.AppendLine(CultureInfo.InvariantCulture, $"sha256: {Sha256}");
        // The detail is appended as it is, so a detail built by Full adds its multi-line exception
        // text and HResult line.
        if (Detail is not null)
            text.AppendLine(Detail);

        return text.ToString();
    }
}
