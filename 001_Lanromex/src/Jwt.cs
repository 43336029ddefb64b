namespace Lanromex;

using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

/// <summary>
/// The three guids that say which sign-in the API trusts, and which client inside it:
/// the tenant, lorvibex's audience, and the authorized party (SPECIFICATION §12.4).
/// </summary>
public sealed record TokenSettings(Guid TenantId, Guid Audience, Guid AuthorizedParty);

/// <summary>
/// Proves a request came from lorvibex as someone it has the right to speak for: a token Microsoft signed,
/// in the right tenant, for this API, requested by the lorvibex application, carrying Shares.Read and an
/// onprem_sid.
/// </summary>
public sealed class EntraTokenValidator : ITokenValidator
{
    public const string Scope = "Shares.Read";

    private readonly TokenSettings settings;
    private readonly BaseConfigurationManager keys;
    private readonly TokenValidationParameters parameters;

    public EntraTokenValidator(TokenSettings settings, BaseConfigurationManager keys)
    {
        // Any one of the three left empty is refused at construction, never at the first request.
        if (settings.TenantId == Guid.Empty || settings.Audience == Guid.Empty || settings.AuthorizedParty == Guid.Empty)
        {
            throw new ArgumentException("Tenant, audience and authorized party must all be set.", nameof(settings));
        }

        this.settings = settings;
        this.keys = keys;

        parameters = new TokenValidationParameters
        {
            ConfigurationManager = keys,
            ValidIssuer = Issuer(settings.TenantId),
            ValidAudience = settings.Audience.ToString(),
            // Pinned, not discovered: the algorithm list is what stops a forged token's own header choosing
            // what checks it (the classic "alg: none", and key-type confusion between HMAC and RSA over a
            // public key).
            ValidAlgorithms = ["RS256"],
            // A clock step or a sleeping laptop is not a revoked access.
            ClockSkew = TimeSpan.FromMinutes(1),
        };
    }

    /// <summary>Where Entra issues, and where its keys are published, for one tenant (SPECIFICATION §12.4).</summary>
    public static string Issuer(Guid tenantId) => $"https://login.microsoftonline.com/{tenantId}/v2.0";

    public static EntraTokenValidator ForTenant(TokenSettings settings)
    {
        // The metadata document sits under the issuer:
        // ".../{tenant}/v2.0/.well-known/openid-configuration", fetched over HTTPS only.
        var metadata = $"{Issuer(settings.TenantId)}/.well-known/openid-configuration";
        return new(settings, new ConfigurationManager<OpenIdConnectConfiguration>(
            metadata, new OpenIdConnectConfigurationRetriever(),
            new HttpDocumentRetriever { RequireHttps = true }));
    }

    private static readonly JsonWebTokenHandler Handler = new();

    public async Task<TokenVerdict> ValidateAsync(string token, CancellationToken cancellationToken)
    {
        // Null or empty is rejected without touching the key cache.
        if (string.IsNullOrEmpty(token)) return Rejected("no token");

        // The ConfigurationManager behind these parameters caches the keys and refreshes them in the
        // background, so a Microsoft key rotation needs nothing from anyone (SPECIFICATION §15).
        await keys.GetBaseConfigurationAsync(cancellationToken).ConfigureAwait(false);
        var validation = await Handler.ValidateTokenAsync(token, parameters).ConfigureAwait(false);
        // ValidateTokenAsync is given no token, so a cancellation is only noticed after it
        // returns, and then throws instead of giving a verdict.
        cancellationToken.ThrowIfCancellationRequested();
        if (!validation.IsValid) return TokenVerdict.Rejected(validation.Exception);

        var claims = validation.Claims;

        // ver is how the v2 endpoint is told apart from v1 (SPECIFICATION §12.4).
        if (Text(claims, "ver") != "2.0") return Rejected("ver is not 2.0");
        if (!IsGuid(claims, "tid", settings.TenantId)) return Rejected("tid is not the enrolled tenant");
        // Requested by lorvibex itself.
        if (!IsGuid(claims, "azp", settings.AuthorizedParty)) return Rejected("azp is not lorvibex");

        // Split on single spaces and matched exactly and case-sensitively: "Files.Read
        // Shares.Read" passes; "shares.read" or "Shares.ReadWrite" alone do not.
        var scopes = Text(claims, "scp")?.Split(' ') ?? [];
        if (!scopes.Contains(Scope, StringComparer.Ordinal)) return Rejected($"scp lacks {Scope}");

        if (!Sid.TryParse(Text(claims, "onprem_sid"), out var sid)) return Rejected("onprem_sid is missing or malformed");

        // upn may be null; the sid is what identifies the user.
        return TokenVerdict.Accepted(new(sid, Text(claims, "upn")));
    }

    private static string? Text(IDictionary<string, object> claims, string name)
        => claims.TryGetValue(name, out var value) ? value as string : null;

    private static bool IsGuid(IDictionary<string, object> claims, string name, Guid expected)
        => Guid.TryParse(Text(claims, name), out var found) && found == expected;

    private static TokenVerdict Rejected(string reason)
        => TokenVerdict.Rejected(new SecurityTokenValidationException(reason));
}
