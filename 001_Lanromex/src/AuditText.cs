/*
 * Builds one audit entry per request. Format picks an event id, level and outcome phrase from the
 * record's change stage, refusal and error, and hands requests for the cmis command to FormatDms.
 * Each of the two adds its own lines, then Finish appends the user, reason, detail and request id
 * and joins everything with newlines. Free-text values pass through Clean, which turns unreadable
 * characters into "?" and cuts long text with an ellipsis. RecordsWhole reuses Clean to tell
 * whether a change's path survives uncut.
 */
using System.Globalization;
using System.Text;
namespace Lanromex;

/// <summary>Turns what was done into what gets read: one audit entry per request, with its event id, level and text.</summary>
public static class AuditText
{
    /// <summary>
    /// Event ids for the entries: Served, Refused and NotDecided are shared by file-share and DMS
    /// requests, while file-share changes and DMS changes each get their own ids.
    /// </summary>
    public const int Served = 1000;
    public const int Refused = 1001;
    public const int NotDecided = 1002;
    public const int ChangeRequested = 1003;
    public const int ChangeFailed = 1004;
    public const int ChangeMade = 1005;
    public const int NothingChanged = 1006;
    public const int DmsChangeRequested = 1007;
    public const int DmsChangeAnswered = 1008;
    public const int DmsChangeFailed = 1009;

    /// <summary>How much of a path a change's entry keeps; <see cref="RecordsWhole"/> tests whether a given path fits.</summary>
    public const int MaxChangePathLength = 2048;

    /// <summary>
    /// Limits for ordinary fields (a non-change path or destination, the action, the UPN), for the
    /// request id, and for the Detail line.
    /// </summary>
    private const int MaxFieldLength = 512;
    private const int MaxRequestIdLength = 64;
    private const int MaxDetailLength = 2000;

    /// <summary>What the audit log is told about one request. DMS requests (Command.Cmis) are worded by FormatDms.</summary>
    public static AuditEvent Format(AuditRecord record)
    {
        if (record.Command == Command.Cmis)
            return FormatDms(record);

        // Arms are tried from top to bottom, so a change stage wins over a refusal or error. A
        // Failed change caused by an OperationCanceledException matches its own arm before the
        // general Failed one. A record with no change, refusal or error is Served.
        var (id, level, outcome) = record switch
        {
            { Change: ChangeStage.Requested } => (ChangeRequested, AuditLevel.Information, "change about to be made"),
            { Change: ChangeStage.Made } => (ChangeMade, AuditLevel.Information, "change made"),
            { Change: ChangeStage.Unchanged } => (NothingChanged, AuditLevel.Information, "nothing changed: already so"),
            { Change: ChangeStage.Unconfirmed } => (ChangeFailed, AuditLevel.Error, "change not confirmed: Windows could not say whether it was made"),
            { Change: ChangeStage.Failed, Error: OperationCanceledException } => (ChangeFailed, AuditLevel.Warning, "change not made: connection gone"),
            { Change: ChangeStage.Failed } => (ChangeFailed, AuditLevel.Warning, "change failed, nothing changed"),
            { Refusal: not null } => (Refused, AuditLevel.Warning, "refused"),
            { Error: not null } => (NotDecided, AuditLevel.Error, "not decided"),
            _ => (Served, AuditLevel.Information, "served"),
        };

        List<string> lines = [
            "File request via lorvibex: " + outcome,
            "Command: " + record.Command.ToString().ToLowerInvariant()];
        // A change's path and destination keep up to 2048 characters and other requests keep 512.
        // Clean returns null for a null path, which is then shown as the list of shares.
        var max = record.Change is not null ? MaxChangePathLength : MaxFieldLength;
        lines.Add("Path: " + (Clean(record.Path, max) ?? "(the list of shares)"));
        if (record.Destination is not null)
            lines.Add("Destination: " + Clean(record.Destination, max));

        return Finish(id, level, lines, record);
    }

    /// <summary>What the audit log is told about a request relayed to the DMS as the user's own: what was asked and
    /// what the DMS answered, if anything.</summary>
    private static AuditEvent FormatDms(AuditRecord record)
    {
        // In the Status patterns "and" binds tighter than "or", so the first Made arm takes 400 to
        // 499 and 501, and the next takes 202 and any other status from 300 up. For example, 404
        // is refused (Warning), 503 and 202 are unconfirmed (Error), and 200 is answered
        // (Information), as is a Made record with no status.
        var (id, level, outcome) = record switch
        {
            { Change: ChangeStage.Requested } => (DmsChangeRequested, AuditLevel.Information, "change about to be sent"),
            { Change: ChangeStage.Failed } => (DmsChangeFailed, AuditLevel.Warning, "change not sent: the DMS got no whole request"),
            { Change: ChangeStage.Unconfirmed } => (DmsChangeFailed, AuditLevel.Error, "change sent, its answer did not reach lorvibex: the DMS may have made it"),
            { Change: ChangeStage.Made, Status: >= 400 and < 500 or 501 } => (DmsChangeAnswered, AuditLevel.Warning, "change sent, the DMS refused it"),
            { Change: ChangeStage.Made, Status: >= 300 or 202 } => (DmsChangeAnswered, AuditLevel.Error, "change sent, the DMS answered without confirming it: it may or may not have made it, look there"),
            { Change: ChangeStage.Made } => (DmsChangeAnswered, AuditLevel.Information, "change sent, the DMS answered"),
            { Refusal: not null } => (Refused, AuditLevel.Warning, "refused"),
            { Error: not null } => (NotDecided, AuditLevel.Error, "not decided"),
            _ => (Served, AuditLevel.Information, "read, sent as the user"),
        };

        List<string> lines = [
            "DMS request via lorvibex: " + outcome,
            "Command: cmis"];
        if (record.Action is { } action)
            lines.Add("Action: " + Clean(action, MaxFieldLength));

        // The URL is carried in Path and always gets the longer limit, change or not; with no URL
        // the line reads "(none)".
        lines.Add("URL: " + (Clean(record.Path, MaxChangePathLength) ?? "(none)"));
        if (record.Status is { } status)
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Status: {status}"));

        // Passing Kind makes the Detail line name only the error's type or kind, without its
        // message.
        return Finish(id, level, lines, record, Kind);
    }

    /// <summary>What a DMS request's failure is called under "Detail": a ChangeUnconfirmedException names what caused it,
    /// an HttpRequestException its error kind, anything else its type.</summary>
    private static string Kind(Exception error) => error switch
    {
        ChangeUnconfirmedException { InnerException: { } cause } => "ChangeUnconfirmedException: " + Kind(cause),
        HttpRequestException { HttpRequestError: var cause } => nameof(HttpRequestException) + " (" + cause + ")",
        _ => error.GetType().Name,
    };

    private static AuditEvent Finish(int id, AuditLevel level, List<string> lines, AuditRecord record, Func<Exception, string>? detail = null)
    {
        // These lines always follow the request-specific ones in this order: the user, then the
        // reason, detail and request id, each only when present.
        lines.Add("User: " + User(record.Caller));
        if (record.Refusal is { } refusal)
            lines.Add($"Reason: {refusal}");

        if (record.Error is { } error)
            lines.Add("Detail: " + Clean(detail?.Invoke(error) ?? (error.GetType().Name + ": " + error.Message), MaxDetailLength));
        if (record.RequestId is { } requestId)
            lines.Add("Request: " + Clean(requestId, MaxRequestIdLength));

        return new AuditEvent(id, level, string.Join(Environment.NewLine, lines));
    }


    /// <summary>Whether a path reaches a change's entry whole, rather than cut at <see cref="MaxChangePathLength"/>.</summary>
    public static bool RecordsWhole(string? path) => string.Equals(Clean(path, MaxChangePathLength), path, StringComparison.Ordinal);

    /// <summary>Keeps a string readable and bounded: control characters, line and paragraph separators and lone surrogates
    /// become "?", and the text is cut after at most maxLength characters, with an ellipsis marking the cut. A surrogate
    /// pair is kept whole, never cut in half.</summary>
    public static string? Clean(string? text, int maxLength)
    {
        // Null passes through as null, so callers can print their own placeholder.
        if (text is null)
            return null;

        // The extra slot is for the ellipsis, so a cut result is maxLength + 1 characters long.
        StringBuilder builder = new(Math.Min(text.Length, maxLength) + 1);
        for (var index = 0; index < text.Length; index++)
        {
            // A high surrogate followed by a low one is one astral character needing two slots; a
            // lone surrogate is not astral and becomes "?" below.
            var astral = char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]);
            // Cuts before anything that would overflow. With maxLength 3, "abcd" gives "abc…"
            // while "abc" stays whole. If one slot is left and a surrogate pair comes next, the
            // pair is dropped rather than split. With maxLength 0, any non-empty text becomes "…".
            if (builder.Length + (astral ? 2 : 1) > maxLength)
            {
                builder.Append('…');
                break;
            }

            // A pair is appended without the printable check, and the pre-increment consumes the
            // low surrogate so the loop skips it.
            if (astral)
                builder.Append(text[index]).Append(text[++index]);
            else
                builder.Append(IsPrintable(text[index]) ? text[index] : '?');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Only lone surrogates reach this check, because Clean handles pairs before calling it.
    /// </summary>
    private static bool IsPrintable(char c)
        => !char.IsControl(c) && !char.IsSurrogate(c) &&
           char.GetUnicodeCategory(c) is not UnicodeCategory.LineSeparator and not UnicodeCategory.ParagraphSeparator;

    /// <summary>A message's user line: the UPN with the on-premises SID next to it, the SID alone when there is no UPN,
    /// or a note that the caller was not identified.</summary>
    private static string User(Caller? caller)
        => caller is null ? "(not identified: the token was not accepted)"
        : caller.Upn is null ? caller.OnPremSid.Value
        : Clean(caller.Upn, MaxFieldLength) + " (" + caller.OnPremSid.Value + ")";
}
