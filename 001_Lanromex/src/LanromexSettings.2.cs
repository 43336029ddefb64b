using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanromex;

/// <summary>
/// Everything the gateway needs to know about the machine it runs on, in the file the installer
/// writes. The tenant, the two apps and the one group are enough to say whose token to accept;
/// the shares are what will be served.
/// </summary>
public sealed record LanromexSettings(TokenSettings Tokens, IdentitySettings Identity, Allowlist Allowlist, ShareMounts Mounts, Uri Api, bool AutoUpdate = true)
{
    /// <summary>Reads the settings document the installer wrote.</summary>
    public static LanromexSettings Parse(string json)
    {
        File? raw;
        try
        {
            // The literal null deserializes to null rather than throwing.
            raw = JsonSerializer.Deserialize<File>(json, Json);
        }
        catch (JsonException problem)
        {
            throw new LanromexSettingsException("The settings file is not valid: " + problem.Message, problem);
        }

        if (raw is null)
        {
            throw new LanromexSettingsException("The settings file is empty.");
        }

        // Checks add here instead of throwing, so one run reports every mistake in the file.
        var problems = new List<string>();

        Guid tenant = RequireId(raw.TenantId, "tenantId", problems);
        Guid backend = RequireId(raw.ClientId, "clientId", problems);
        Guid extension = RequireId(raw.LorvibexClientId, "lorvibexClientId", problems);
        // A failed parse adds a problem, so group! below is reached only with a value.
        if (!Sid.TryParse(raw.AccessGroupSid, out Sid? group))
        {
            problems.Add("accessGroupSid must be the SID of the AD group whose members the gateway may serve (S-1-5-21-...).");
        }

        (Allowlist shares, ShareMounts mounts) = ReadShares(raw.Shares, problems);

        // Kept only when apiUrl is absent; a missing tenant gives a Guid.Empty address, but that
        // run throws anyway.
        Uri api = DefaultApi(tenant);
        if (raw.ApiUrl is not null && !TryApi(raw.ApiUrl, out api))
        {
            problems.Add("apiUrl '" + raw.ApiUrl + "' is not the address of an lorvibex API: https, a host, and nothing after it (https://<tenant id>.api.lorvibex.ai).");
        }

        if (problems.Count > 0)
        {
            throw new LanromexSettingsException(string.Join(Environment.NewLine, problems));
        }

        // Absent requireUpnMatch and autoUpdate both default to true.
        return new LanromexSettings(
            new TokenSettings(tenant, backend, extension),
            new IdentitySettings(group!, raw.RequireUpnMatch ?? true),
            shares,
            mounts,
            api,
            raw.AutoUpdate ?? true);
    }

    /// <summary>
    /// The API a tenant is served at: https://{tenant id}.api.lorvibex.ai. The settings file
    /// overrides it.
    /// </summary>
    public static Uri DefaultApi(Guid tenant) => new($"https://{tenant:D}.api.lorvibex.ai");

    /// <summary>
    /// An lorvibex API address: https, a host, and no user info, path, query or fragment after it.
    /// </summary>
    public static bool TryApi(string? text, out Uri api)
    {
        bool ok = Uri.TryCreate(text, UriKind.Absolute, out Uri? candidate)
            && candidate.Scheme == Uri.UriSchemeHttps
            && candidate.Host.Length > 0
            && candidate.UserInfo.Length == 0
            && candidate.AbsolutePath == "/"
            && candidate.Query.Length == 0
            && candidate.Fragment.Length == 0;
        api = ok ? new Uri(candidate!.GetLeftPart(UriPartial.Authority)) : DefaultApi(Guid.Empty);
        return ok;
    }

    private static Guid RequireId(Guid? value, string name, List<string> problems)
    {
        // Guid.Empty counts as missing, like an absent key.
        if (value is { } id && id != Guid.Empty)
        {
            return id;
        }

        problems.Add(name + " is missing.");
        return Guid.Empty;
    }

    /// <summary>
    /// The shares file entries, checked. Entries that do not say what to serve are a
    /// configuration mistake, not a suggestion: the gateway does not guess, and says so.
    /// </summary>
    private static (Allowlist Shares, ShareMounts Mounts) ReadShares(List<Share>? shares, List<string> problems)
    {
        if (shares is null || shares.Count == 0)
        {
            problems.Add("shares is empty: the gateway would serve nothing.");
            return default;
        }

        int before = problems.Count;
        Dictionary<SharePath, string> mounts = [];
        foreach (Share share in shares)
        {
            // A null array element fails here too, as does a path that is not IsRoot.
            if (!SharePath.TryParse(share?.Path, out SharePath path) || !path.IsRoot)
            {
                problems.Add("shares: '" + share?.Path + "' is not a share (\\\\server\\share).");
                continue;
            }

            if (share?.LocalPath is { } local)
            {
                // A later entry for the same share replaces an earlier localPath.
                mounts[path] = local;
            }
        }

        // The lambdas below read share.Path, which is valid only when no entry failed.
        if (problems.Count > before)
        {
            return default;
        }

        try
        {
            return (new Allowlist(
                shares.Select(share => share.Path),
                shares.Where(share => share.Writable ?? false).Select(share => share.Path)),
                new ShareMounts(mounts));
        }
        catch (ArgumentException problem)
        {
            problems.Add("shares: " + problem.Message);
            return default;
        }
    }

    /// <summary>
    /// Unknown keys fail, so a misspelt setting cannot silently fall back to its default; comments
    /// and trailing commas suit hand editing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private sealed record File(
        Guid? TenantId,
        Guid? ClientId,
        Guid? LorvibexClientId,
        string? AccessGroupSid,
        bool? RequireUpnMatch,
        List<Share>? Shares,
        string? ApiUrl,
        bool? AutoUpdate);

    private sealed record Share(string? Path, string? LocalPath, bool? Writable);
}

/// <summary>A settings file the gateway cannot run from.</summary>
public sealed class LanromexSettingsException(string message, Exception? inner = null) : Exception(message, inner);
