/*
 * Decides whether a device's document-management call may be relayed, and builds the Kerberos
 * service principal name for its target. Check runs its tests in a fixed order and returns the
 * first refusal it meets. Only when every test passes does it fill its out target, naming the
 * matched endpoint and the parsed URL. The static ContentActions and Fields tables are read-only
 * and are shared by every call. DmsSpn works apart from Check: it takes a URL and a
 * canonicalization function supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;

namespace Lanromex;

/// <summary>
/// The file part of a call: its name, its MIME type and its bytes.
/// </summary>
public sealed record DmsFile(
    string Name,
    string MimeType,
    Download Bytes);

public sealed record DmsMessage(
    Uri Url,
    DmsAuth Auth,
    string? Action,
    IReadOnlyList<FormField> Form,
    string? Authorization,
    DmsFile? File);

public sealed record DmsRelay(
    IReadOnlyList<DmsEndpoint> Endpoints,
    IDmsRequests Requests);

public static class DmsRules
{
    /// <summary>
    /// The actions that take a content stream.
    /// </summary>
    public static readonly IReadOnlySet<string> ContentActions =
        new HashSet<string>(new[] { "createDocument", "checkIn" }, StringComparer.Ordinal);

    /// <summary>
    /// The named fields each <c>cmisaction</c> takes.
    /// </summary>
    private static readonly Dictionary<string, string[]> Fields = new(StringComparer.Ordinal)
    {
        ["createDocument"] = ["succinct", "propertyId[]", "propertyValue[]", "versioningState"],
        ["createFolder"] = ["succinct", "propertyId[]", "propertyValue[]"],
        ["update"] = ["succinct", "propertyId[]", "propertyValue[]", "changeToken"],
        ["bulkUpdate"] = ["succinct", "objectId[]", "changeToken[]", "propertyId[]", "propertyValue[]"],
        ["move"] = ["succinct", "targetFolderId", "sourceFolderId"],
        ["checkOut"] = ["succinct"],
        ["checkIn"] = ["succinct", "major", "checkinComment"],
        ["cancelCheckOut"] = ["succinct"],
    };

    /// <summary>Decides and, when allowed, fixes where the request goes.</summary>
    /// <returns>
    /// The refusal, when the call may not be relayed, or <see langword="null"/> with the target
    /// when it may.
    /// </returns>
    public static Refusal? Check(DmsCall call, IReadOnlyList<DmsEndpoint> endpoints, out DmsTarget? target)
    {
        // Set first, so that every refusal path leaves the out value null.
        target = null;

        // The length cap applies before any parsing, so a 2049-character URL is refused without
        // being split.
        if (call.Url.Length > DmsEndpoint.MaxUrlLength)
        {
            return Refusal.UrlMalformed;
        }

        DmsUrl.Parts? url = DmsUrl.Split(call.Url);
        // Both DmsUrl.Split and Uri.TryCreate must succeed, the scheme must be https, and any user
        // info such as user@host is refused.
        if (url is null || !Uri.TryCreate(call.Url, UriKind.Absolute, out Uri? parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps || parsed.UserInfo.Length > 0)
        {
            return Refusal.UrlMalformed;
        }

        // A query that names cmisaction is refused, so the action can come only from call.Action,
        // which the later checks test.
        if (url.Query is not null && DmsUrl.NamesCmisAction(url.Query))
        {
            return Refusal.CmisActionGiven;
        }

        // The first endpoint with the same origin wins, so list order decides between duplicates.
        DmsEndpoint? endpoint =
            endpoints.FirstOrDefault(endpoint => ApiHttp.SameOrigin(endpoint.Origin, parsed));
        // The endpoint must cover both the path split from the raw string and the path as Uri
        // normalizes it.
        if (endpoint is null || !endpoint.Covers(url.Path) || !endpoint.Covers(parsed.AbsolutePath))
        {
            return Refusal.DmsNotAllowed;
        }

        // Shape runs only after an endpoint matches, so a call to an unknown server gets
        // DmsNotAllowed even when its body is malformed.
        if (Shape(call) is { } shape)
        {
            return shape;
        }

        // With no action, Shape has already ensured there are no form fields and no content, so
        // the write checks are skipped.
        if (call.Action is { } action)
        {
            // The keys of Fields are the only actions allowed.
            if (!Fields.TryGetValue(action, out string[]? fields))
            {
                return Refusal.ActionNotAllowed;
            }

            if (!endpoint.Writable)
            {
                return Refusal.DmsNotWritable;
            }

            if (call.Form.Any(field => !Takes(fields, field.Name)))
            {
                return Refusal.FormFieldNotAllowed;
            }

            // With an action, a query is optional, but if present it must be exactly
            // objectId=value.
            if (url.Query is not null && !NamesOneObject(url.Query))
            {
                return Refusal.QueryNotAllowed;
            }
        }

        // Any other auth value, Negotiate without a header and Passthrough with one all fall
        // through and are allowed.
        switch (endpoint.Auth)
        {
            case DmsAuth.Negotiate when call.Authorization is not null:
                return Refusal.AuthorizationNotAllowed;
            case DmsAuth.Passthrough when call.Authorization is null:
                return Refusal.AuthorizationMissing;
        }

        target = new DmsTarget(endpoint, parsed);
        return null;
    }

    /// <summary>
    /// The call's own shape: <see cref="ContentActions"/>, no <c>cmisaction</c> among the form
    /// fields, field names as header text, the media-type grammar and the authorization token.
    /// </summary>
    private static Refusal? Shape(DmsCall call)
    {
        if (call.Action is null && (call.Form.Count > 0 || call.Content is not null))
        {
            return Refusal.RequestMalformed;
        }

        // call.Action is not null here, because the check above refused content without an action.
        if (call.Content is not null && !ContentActions.Contains(call.Action!))
        {
            return Refusal.RequestMalformed;
        }

        if (call.Form.Any(field => DmsUrl.IsCmisAction(field.Name)))
        {
            return Refusal.CmisActionGiven;
        }

        if (call.Form.Any(field => !IsHeaderText(field.Name)))
        {
            return Refusal.RequestMalformed;
        }

        if (call.Content is { } content)
        {
            if (!IsHeaderText(content.Name) || !MediaTypeHeaderValue.TryParse(content.MimeType, out _))
            {
                return Refusal.RequestMalformed;
            }
        }

        if (call.Authorization is { } token)
        {
            // Only printable ASCII from space to tilde is allowed, which keeps CR and LF out of
            // the relayed header.
            if (token.Length == 0 || token.Any(c => c < ' ' || c > '~'))
            {
                return Refusal.RequestMalformed;
            }
        }

        return null;
    }

    /// <summary>
    /// An empty name fails, as does any control character, for example a tab.
    /// </summary>
    private static bool IsHeaderText(string text) =>
        text.Length > 0 && !text.Any(char.IsControl);

    /// <summary>
    /// Whether the name is one the action takes: as spelled, or a bracketed field with one to
    /// four digits between the brackets in place of <c>[]</c>.
    /// </summary>
    private static bool Takes(string[] fields, string name)
    {
        int bracket = name.IndexOf('[', StringComparison.Ordinal);
        if (bracket < 0)
        {
            return fields.Contains(name, StringComparer.Ordinal);
        }

        // A bracket at index 0, as in "[1]", never matches.
        if (bracket > 0 && name[^1] == ']')
        {
            string number = name[(bracket + 1)..^1];

            // For example, "propertyValue[12]" matches "propertyValue[]", while
            // "propertyValue[12345]" fails.
            if (number.Length is > 0 and <= 4 && number.All(char.IsAsciiDigit))
            {
                return fields.Contains(name[..bracket] + "[]", StringComparer.Ordinal);
            }
        }

        return false;
    }

    /// <summary>Whether the query string names exactly one object by a non-empty <c>objectId</c>.</summary>
    private static bool NamesOneObject(string query) =>
        query.Split('&', ';') is [string pair] && pair.Split('=', 2) is ["objectId", { Length: > 0 }];

}

/// <summary>
/// Where a relayed call goes: the one endpoint the URL names, and the URL.
/// </summary>
public sealed record DmsTarget(DmsEndpoint Endpoint, Uri Url);

/// <summary>
/// The service principal for a call's target.
/// </summary>
/// <remarks>
/// A literal address is used as it stands; a name is passed to the given canonicalization, and a
/// name it cannot resolve yields <see langword="null"/>.
/// </remarks>
public static class DmsSpn
{
    /// <summary>The canonicalized host, without scheme or port, or <see langword="null"/> when unresolvable.</summary>
    public static string? Host(Uri url, Func<string, string> canonicalName)
    {
        // The host type decides whether canonicalization runs at all.
        UriHostNameType type = url.HostNameType;

        if (type is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            // IP literals skip name resolution entirely.
            return url.IdnHost;
        }

        try
        {
            // The IDN (punycode) form of the host is what gets passed in, not the Unicode form.
            return canonicalName(url.IdnHost);
        }
        catch (SocketException)
        {
            // Only SocketException means unresolvable; any other exception from canonicalName
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>The service principal name, <c>HTTP/&lt;canonical name&gt;</c>.</summary>
    public static string? For(Uri url, Func<string, string> canonicalName) =>
        Host(url, canonicalName) is { } host ? "HTTP/" + host : null;
}
