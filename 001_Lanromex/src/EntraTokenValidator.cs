/*
 * Validates bearer identity tokens for one tenant and turns each into a TokenVerdict that names
 * the caller by on-premises SID. The constructor fixes issuer, audience, RS256 and a one-minute
 * skew in parameters shared by every call, with signing keys from the configuration manager.
 * ValidateAsync runs the handler's checks, then the claim checks in a fixed order, and returns the
 * first failure as a rejection.
 */
namespace Lanromex;

using System.Collections.Generic;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

/// <summary>
/// The tenant, audience and authorized party an identity token must name.
/// </summary>
public sealed record TokenSettings(Guid TenantId, Guid Audience, Guid AuthorizedParty);

/// <summary>
/// Validates a token against the v2.0 endpoint's signing keys (RS256), issuer, audience and expiry, then
/// checks ver=2.0, tid, azp and the Shares.Read scope, and reads the onprem_sid of the caller.
/// </summary>
public sealed class EntraTokenValidator : ITokenValidator
{
	public const string Scope = "Shares.Read";
	/// <summary>
	/// A single handler is shared by every instance and call.
	/// </summary>
	private static readonly JsonWebTokenHandler Handler = new();

	private readonly TokenSettings settings;
	private readonly BaseConfigurationManager keys;
	private readonly TokenValidationParameters parameters;

	public EntraTokenValidator(TokenSettings settings, BaseConfigurationManager keys)
	{
		// An unset tenant, audience or authorized party fails construction here rather than
		// passing checks later.
		if (settings.TenantId == Guid.Empty || settings.Audience == Guid.Empty || settings.AuthorizedParty == Guid.Empty)
		{
			throw new ArgumentException("Tenant, audience and authorized party must all be set.", nameof(settings));
		}

		this.settings = settings;
		this.keys = keys;
		// The issuer must match the tenant's v2.0 issuer exactly, so tokens from other tenants or
		// other issuers fail inside the handler before any claim is read.
		parameters = new TokenValidationParameters
		{
			ConfigurationManager = keys,
			ValidIssuer = Issuer(settings.TenantId),
			ValidAudience = settings.Audience.ToString(),
			ValidAlgorithms = ["RS256"],

			// One minute of skew rather than five.
			ClockSkew = TimeSpan.FromMinutes(1),
		};
	}

	/// <summary>The token issuer: the v2.0 endpoint of one organization's tenant.</summary>
	public static string Issuer(Guid tenantId) =>
		$"https://login.microsoftonline.com/{tenantId}/v2.0";

	/// <summary>
	/// Against the live v2.0 discovery document of the tenant, which is fetched over https and refreshed
	/// rather than stored, and which names the signing keys.
	/// </summary>
	public static EntraTokenValidator ForTenant(TokenSettings settings) =>
		new(
			settings,
			new ConfigurationManager<OpenIdConnectConfiguration>(
				Issuer(settings.TenantId) + "/.well-known/openid-configuration",
				new OpenIdConnectConfigurationRetriever(),
				new HttpDocumentRetriever { RequireHttps = true }
			)
		);

	/// <summary>One token's verdict: the caller it names, or why it names nobody.</summary>
	public async Task<TokenVerdict> ValidateAsync(string token, CancellationToken cancellationToken)
	{
		if (string.IsNullOrEmpty(token))
		{
			return Rejected("no token");
		}

		// The keys are read here rather than under the handler, which would otherwise wait on them with no
		// way of being cancelled.
		await keys.GetBaseConfigurationAsync(cancellationToken).ConfigureAwait(false);

		var result = await Handler.ValidateTokenAsync(token, parameters).ConfigureAwait(false);

		// The handler takes no cancellation, so it is honoured once the handler returns.
		cancellationToken.ThrowIfCancellationRequested();

		// The handler's own exception, such as one for expiry or a wrong signature, is kept as the
		// reason.
		if (!result.IsValid)
		{
			return TokenVerdict.Rejected(result.Exception);
		}

		var claims = result.Claims;

		// Claims are read as strings, so a ver that is absent or not a string reads as null and is
		// rejected.
		if (Text(claims, "ver") != "2.0")
		{
			return Rejected("ver is not 2.0");
		}

		// tid and azp are parsed as GUIDs before comparing, so a differently formatted text of the
		// same GUID still matches.
		if (!IsGuid(claims, "tid", settings.TenantId))
		{
			return Rejected("tid is not the enrolled tenant");
		}

		if (!IsGuid(claims, "azp", settings.AuthorizedParty))
		{
			return Rejected("azp is not lorvibex");
		}

		// scp is split on spaces and matched exactly. "User.Read Shares.Read" passes;
		// "shares.read" or a missing scp fails.
		if (!(Text(claims, "scp")?.Split(' ') ?? []).Contains(Scope, StringComparer.Ordinal))
		{
			return Rejected("scp lacks " + Scope);
		}

		if (!Sid.TryParse(Text(claims, "onprem_sid"), out var sid))
		{
			return Rejected("onprem_sid is missing or malformed");
		}

		// upn is passed through as read, and is null when absent or not a string.
		return TokenVerdict.Accepted(new Caller(sid, Text(claims, "upn")));
	}

	// Identity is the onprem_sid; these only describe the verdict.
	private static string? Text(IDictionary<string, object> claims, string name) =>
		claims.TryGetValue(name, out var value) ? value as string : null;

	/// <summary>
	/// An absent, non-string or non-GUID value returns false.
	/// </summary>
	private static bool IsGuid(IDictionary<string, object> claims, string name, Guid expected) =>
		Guid.TryParse(Text(claims, name), out var value) && value == expected;

	private static TokenVerdict Rejected(string reason) =>
		TokenVerdict.Rejected(new SecurityTokenValidationException(reason));
}
