namespace Lanromex;

using System.Text.Json;

/// <summary>
/// Carries a code to the exchange endpoint. No lorvibex identity anywhere near it; the client being one is
/// exactly what it exists to get.
/// </summary>
public interface IEnrollmentClient
{
    Task<string> ExchangeAsync(Uri api, EnrollRequest request, CancellationToken cancellationToken);
}

public sealed class EnrollmentClient : IEnrollmentClient
{
    private const string Route = "/api/internal/lanromex/enroll";
    /// <summary>
    /// Upper bound on the server's reason that is shown to the operator.
    /// </summary>
    private const int MaxReasonLength = 500;

    public EnrollmentClient() : this(ApiHttp.Handler) { }

    /// <summary>Nonpublic because <see cref="ApiHttp.Handler"/> is.</summary>
    internal EnrollmentClient(Func<SocketsHttpHandler> handler) => Handler = handler;

    internal Func<SocketsHttpHandler> Handler { get; }

    public async Task<string> ExchangeAsync(Uri api, EnrollRequest request, CancellationToken cancellationToken)
    {
        // A fresh handler and client for each exchange, disposed with it; the 30-second timeout
        // covers the whole request.
        using var http = new HttpClient(Handler()) { Timeout = TimeSpan.FromSeconds(30) };
        using var body = new StringContent(
            Wire.WriteBody(request), System.Text.Encoding.UTF8,
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
        using var response = await http.PostAsync(new Uri(api, Route), body, cancellationToken).ConfigureAwait(false);
        // The same tripwire the relay carries a batch through (RelayClient.PostAsync): an HttpClient that
        // followed somewhere else would take the credential over there unchallenged.
        if (ApiHttp.Redirected(response) is { } relocation) throw new HttpRequestException(relocation);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        var status = (int)response.StatusCode;
        // Only 4xx counts as a refusal. A 5xx or any other failure throws from
        // EnsureSuccessStatusCode as HttpRequestException, which Enroller reports as the API that
        // could not be asked.
        if (status is >= 400 and < 500)
        {
            // The body is lorvibex's ProblemDetails (§5): a reason an operator may read, and not every word
            // of it.
            throw new EnrollmentRefusedException(Reason(text) ?? $"HTTP {(int)response.StatusCode}.");
        }

        response.EnsureSuccessStatusCode();
        try
        {
            using var document = JsonDocument.Parse(text);
            return Wire.ReadBody<EnrollResponse>(document.RootElement).Secret;
        }
        catch (Exception error) when (error is JsonException or FormatException)
        {
            throw new HttpRequestException($"The answer from {api.Authority} is not an enrollment: is this an " +
                $"lorvibex API?", error);
        }
    }

    private static string? Reason(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Anything but an object with a string "message" gives null. The text goes through
            // AuditText.Clean with the 500-character cap.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                    ? AuditText.Clean(message.GetString(), MaxReasonLength)
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// lorvibex refused the code (SPECIFICATION §9.2): a client fault, 404 and 409 alike, so the server names
/// no enrolled gateway. Not "unreachable": the operator acts differently on each.
/// </summary>
public sealed class EnrollmentRefusedException(string message) : Exception(message);
