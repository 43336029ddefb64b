/*
 * Turns the gateway's settings text into one LanromexSettings record by way of a private File record
 * that mirrors the JSON keys, with every value nullable. Parse deserializes the text first, then
 * runs a reader for each section. All of the readers add to one shared problems list, so later
 * checks still run after an earlier one fails. A failing reader hands back Guid.Empty or default
 * placeholders. These are never used, because any added problem makes Parse throw before the
 * record is built. The record is built only when the list ends up empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanromex;

/// <summary>
/// Lanromex's whole configuration: which tenant, app and group the gateway belongs to, and what it
/// may serve - a UNC share, or a DMS repository its signed-in user can reach itself.
/// </summary>
public sealed record LanromexSettings(TokenSettings Tokens, IdentitySettings Identity, Allowlist Allowlist, ShareMounts Mounts, IReadOnlyList<DmsEndpoint> DmsEndpoints, Uri Api, bool AutoUpdate = true)
{
    // Comments and trailing commas are tolerated. Names the gateway does not know are refused,
    // not ignored, so a misspelt key cannot silently become no share at all.
    private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

    /// <summary>
    /// Parses the settings file's text.
    /// </summary>
    /// <exception cref="LanromexSettingsException">The text is not a valid settings file, or a
    /// required value is missing or wrong.</exception>
    public static LanromexSettings Parse(string json)
    {
        File file;

        try
            { file = JsonSerializer.Deserialize<File>(json, Json)!; }
        catch (JsonException error)
            { throw new LanromexSettingsException("The settings file is not valid: " + error.Message, error); }

        // The literal text null deserializes without error to a null reference, and that case
        // lands here rather than in the catch above.
        if (file is null)
            { throw new LanromexSettingsException("The settings file is empty.", null); }

        var problems = new List<string>();
        var tenant = RequireId(file.TenantId, "tenantId", problems);
        var client = RequireId(file.ClientId, "clientId", problems);
        var lorvibexClient = RequireId(file.LorvibexClientId, "lorvibexClientId", problems);

        if (!Sid.TryParse(file.AccessGroupSid, out var group))
            { problems.Add("accessGroupSid must be the SID of the AD group whose members the gateway may serve (S-1-5-21-...)."); }

        var endpoints = ReadEndpoints(file.DmsEndpoints, problems);
        // The raw dmsEndpoints list is checked, not the parsed one, so entries that all failed
        // still count as relaying; those failures are already in the list.
        var shares = ReadShares(file.Shares, file.DmsEndpoints is { Count: > 0 }, problems);
        // No apiUrl means the tenant's own endpoint. A written one that is not valid is refused
        // rather than ignored, the same as every other key here.
        var api = DefaultApi(tenant);
        // TryApi always assigns api, so a valid apiUrl replaces the default here. An invalid one
        // leaves a placeholder that is discarded when Parse throws below.
        if (file.ApiUrl is not null && !TryApi(file.ApiUrl, out api))
            { problems.Add($"apiUrl '{file.ApiUrl}' is not the address of an lorvibex API: https, a host, and nothing after it (https://<tenant id>.api.lorvibex.ai)."); }

        if (problems.Count > 0)
            { throw new LanromexSettingsException(string.Join(Environment.NewLine, problems), null); }

        // When requireUpnMatch and autoUpdate are absent from the file, both default to true.
        return new LanromexSettings(new TokenSettings(tenant, client, lorvibexClient), new IdentitySettings(group, file.RequireUpnMatch ?? true), shares.Allowlist, shares.Mounts, endpoints, api, file.AutoUpdate ?? true);
    }

    private static Guid RequireId(Guid? value, string name, List<string> problems)
    {
        // A missing key and Guid.Empty are both reported as missing.
        if (value is { } id && id != Guid.Empty)
            { return id; }

        problems.Add($"{name} is missing.");
        return Guid.Empty;
    }

    private static (Allowlist Allowlist, ShareMounts Mounts) ReadShares(List<Share>? shares, bool relaysToDms, List<string> problems)
    {
        // No shares is fine as long as DMS endpoints are relayed.
        if (shares is null || shares.Count == 0)
        {
            if (relaysToDms)
                { return (new Allowlist(Array.Empty<string>(), null), new ShareMounts(new Dictionary<SharePath, string>())); }

            problems.Add("shares and dmsEndpoints are both empty: the gateway would serve nothing.");
            return (default!, default!);
        }

        // The problems list is shared, so counting it first lets the method tell its own share
        // errors apart from earlier ones.
        var problemsBefore = problems.Count;
        var mounts = new Dictionary<SharePath, string>();

        foreach (var share in shares)
        {
            // A failing entry is reported and the loop goes on, so every bad share appears in the
            // one message.
            if (!SharePath.TryParse(share?.Path, out var path) || !path.IsRoot)
                { problems.Add($"shares: '{share?.Path}' is not a share (\\\\server\\share)."); continue; }

            // A named local path is where the share is mounted.
            if (share!.LocalPath is { } drive)
                { mounts[path] = drive; }
        }

        // Returning here means the Allowlist constructor only ever sees entries that all parsed.
        if (problems.Count > problemsBefore)
            { return (default!, default!); }

        try
        {
            // The raw Path strings are passed, not the parsed SharePaths, and only Writable ==
            // true marks a share writable, so an absent value means read-only. Any
            // ArgumentException thrown here becomes a single problem.
            var allowlist = new Allowlist(
                shares.Select(share => share.Path),
                shares.Where(share => share.Writable == true).Select(share => share.Path));

            return (allowlist, new ShareMounts(mounts));
        }
        catch (ArgumentException error)
        {
            problems.Add("shares: " + error.Message);
            return (default!, default!);
        }
    }

    private static List<DmsEndpoint> ReadEndpoints(List<Endpoint>? entries, List<string> problems)
    {
        var endpoints = new List<DmsEndpoint>();

        // The cap is checked before any entry. A list of 51 therefore yields just this one
        // problem, with no errors for its individual entries.
        if (entries is { Count: > DmsEndpoint.MaxEndpoints })
        {
            problems.Add($"dmsEndpoints: more than {DmsEndpoint.MaxEndpoints}; one gateway relays at most {DmsEndpoint.MaxEndpoints}.");
            return endpoints;
        }

        foreach (var entry in entries ?? [])
        {
            if (DmsEndpoint.ParseAuth(entry?.Auth) is not { } auth)
                { problems.Add($"dmsEndpoints: '{entry?.Url}' needs \"auth\": \"negotiate\" or \"passthrough\"."); continue; }

            // An absent writable flag counts as false.
            if (!DmsEndpoint.TryParse(entry!.Url, auth, entry.Writable == true, out var endpoint, out var problem))
                { problems.Add("dmsEndpoints: " + problem); continue; }

            // One endpoint per origin: a second one would shadow the first, so it is refused
            // rather than silently picked.
            if (endpoints.Any(other => ApiHttp.SameOrigin(other.Origin, endpoint.Origin)))
            {
                // Only endpoints already accepted are compared, so the first entry for an origin
                // is kept and each later one is reported.
                problems.Add($"dmsEndpoints: {endpoint.Origin.GetLeftPart(UriPartial.Authority)} is listed twice; one endpoint per origin.");
                continue;
            }

            endpoints.Add(endpoint);
        }

        return endpoints;
    }

    /// <summary>The one address an lorvibex tenant is reached at, <c>https://&lt;tenant id&gt;.api.lorvibex.ai</c>.</summary>
    public static Uri DefaultApi(Guid tenant) => new($"https://{tenant:D}.api.lorvibex.ai");

    /// <summary>Reads an <c>apiUrl</c>: an absolute <c>https</c> address naming only a host.</summary>
    /// <remarks>
    /// User info, a path, a query string or a fragment make the address invalid. A valid address is
    /// reduced to its scheme, host and port; an invalid one leaves <paramref name="api"/> at the
    /// default for an empty tenant.
    /// </remarks>
    public static bool TryApi(string text, out Uri api)
    {
        var valid = Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0
            && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0;
        api = valid ? new Uri(uri!.GetLeftPart(UriPartial.Authority)) : DefaultApi(Guid.Empty);
        return valid;
    }

    /// <summary>
    /// Every member is nullable, so a missing key deserializes to null instead of failing. Parse
    /// can then report it alongside the other problems. The camel-case policy maps tenantId to
    /// TenantId.
    /// </summary>
    private sealed record File(Guid? TenantId, Guid? ClientId, Guid? LorvibexClientId, string? AccessGroupSid, bool? RequireUpnMatch, List<Share>? Shares, List<Endpoint>? DmsEndpoints, string? ApiUrl, bool? AutoUpdate);

    private sealed record Share(string? Path, string? LocalPath, bool? Writable);

    /// <summary>
    /// Auth stays a string here; ReadEndpoints turns it into a DmsEndpoint auth value and reports
    /// the entry if that yields nothing.
    /// </summary>
    private sealed record Endpoint(string? Url, string? Auth, bool? Writable);
}

/// <summary>A settings file the gateway cannot run from.</summary>
public sealed class LanromexSettingsException(string message, Exception? inner = null) : Exception(message, inner);
