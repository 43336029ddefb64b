/*
 * Holds the gateway's account at the service and converts it to and from a three-line stored form,
 * and ToString shows the identifier without the secret.
 */
namespace Lanromex;

/// <summary>The gateway's own account at the service: its identifier, its secret, and the API it belongs to.</summary>
/// <remarks>The identifier and the secret together are the bearer the account signs in with.</remarks>
public sealed record GatewayCredential(string Id, string Secret, Uri Api)
{
    public string Bearer => Id + "." + Secret;

    /// <summary>Said where an account loaded into the gateway is reported, never where its secret could meet a log: the
    /// identifier only.</summary>
    public override string ToString() => "gateway " + Id;

    /// <summary>Whether the account is the gateway's own for the API at <paramref name="api"/>.</summary>
    public bool IsFor(Uri api) => ApiHttp.SameOrigin(Api, api);

    /// <summary>The account as it is stored: identifier, secret and the API's origin, one to a line.</summary>
    public string ToStored() => $"{Id}\n{Secret}\n{Api.GetLeftPart(UriPartial.Authority)}";

    /// <summary>Reads back what <see cref="ToStored"/> wrote; <see langword="null"/> when the text does not hold a
    /// non-empty identifier, a non-empty secret and a valid API.</summary>
    public static GatewayCredential? FromStored(string text)
        => text.Split('\n') is [{ Length: > 0 } id, { Length: > 0 } secret, var api] && LanromexSettings.TryApi(api, out var uri)
            ? new GatewayCredential(id, secret, uri)
            : null;
}
