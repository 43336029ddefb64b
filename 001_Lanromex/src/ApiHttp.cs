namespace Lanromex;

/// <summary>How the gateway talks to the lorvibex API: its HTTP handler, and what counts as the same address.</summary>
public static class ApiHttp
{
    /// <summary>A handler that follows no redirect and sends no cookie, so nothing the API is sent reaches another address.</summary>
    public static SocketsHttpHandler Handler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
    };

    /// <summary>Whether two addresses share scheme, host and port.</summary>
    public static bool SameOrigin(Uri first, Uri second) =>
        string.Equals(first.Scheme, second.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(first.IdnHost, second.IdnHost, StringComparison.OrdinalIgnoreCase)
        && first.Port == second.Port;

    /// <summary>What to say of an answer that sends the request elsewhere, or null when it does not.</summary>
    public static string? Redirected(HttpResponseMessage response) =>
        (int)response.StatusCode is >= 300 and < 400
            ? $"{response.RequestMessage?.RequestUri?.Authority} answered with a redirect (HTTP {(int)response.StatusCode}) to {response.Headers.Location?.ToString() ?? "nowhere"}, which the gateway does not follow."
            : null;
}
