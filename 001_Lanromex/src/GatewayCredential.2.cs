namespace Lanromex;

public sealed record GatewayCredential(string Id, string Secret, Uri Api)
{
    public string Bearer => $"{Id}.{Secret}";

    /// <summary>
    /// Omits Secret so the record's text never shows it.
    /// </summary>
    public override string ToString() => $"gateway {Id}";

    /// <summary>Whether this credential was issued by <paramref name="api"/>'s server.</summary>
    public bool IsFor(Uri api) => ApiHttp.SameOrigin(Api, api);

    /// <summary>
    /// Keeps scheme, host and port only; values must not contain a newline.
    /// </summary>
    public string ToStored() => $"{Id}\n{Secret}\n{Api.GetLeftPart(UriPartial.Authority)}";

    public static GatewayCredential? FromStored(string text)
    {
        var lines = text.Split('\n');
        return lines is [var id, var secret, var api]
            && id.Length > 0 && secret.Length > 0
            && LanromexSettings.TryApi(api, out var uri)
            ? new(id, secret, uri)
            : null;
    }
}
