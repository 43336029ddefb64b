/*
 * Posts the enrollment request as JSON to a fixed route on the API and turns the answer into the
 * secret or an exception. A redirect or a body that is not an enrollment becomes
 * HttpRequestException. A 4xx becomes EnrollmentRefusedException with a cleaned reason, and other
 * failures surface from EnsureSuccessStatusCode.
 */
namespace Lanromex;

using System.Text.Json;

/// <summary>
/// The gateway side of the enrollment, in which the code an on-premises gateway is given is exchanged for
/// its credential at the API's enrollment route.
/// </summary>
public sealed class EnrollmentClient : IEnrollmentClient
{
	private const string Route = "/api/internal/lanromex/enroll";

	// What a refusal's reason is cut to, so an answer cannot crowd "lorvibex did not take the code" off a
	// console line.
	private const int MaxReasonLength = 500;

	public EnrollmentClient() : this(ApiHttp.Handler) { }

	internal EnrollmentClient(Func<SocketsHttpHandler> handler) => Handler = handler;

	/// <summary>Creates the handler each exchange's client uses.</summary>
	internal Func<SocketsHttpHandler> Handler { get; }

	/// <summary>The credential the code earns, or the reason it did not.</summary>
	public async Task<string> ExchangeAsync(Uri api, EnrollRequest request, CancellationToken cancellationToken)
	{
		// Each exchange gets a fresh client and handler, both disposed when the method returns,
		// with a 30-second timeout.
		using var http = new HttpClient(Handler()) { Timeout = TimeSpan.FromSeconds(30) };
		using var body = new StringContent(Wire.WriteBody(request), System.Text.Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));

		using var response = await http.PostAsync(new Uri(api, Route), body, cancellationToken).ConfigureAwait(false);

		// A credential travels in the answer: a redirect would hand it elsewhere.
		if (ApiHttp.Redirected(response) is { } moved)
		{
			throw new HttpRequestException(moved);
		}

		var answer = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		// Only a 4xx counts as refusing the code. A 403 with no usable message gives "HTTP 403.",
		// while a 5xx reaches the caller through EnsureSuccessStatusCode.
		if ((int)response.StatusCode is >= 400 and < 500)
		{
			throw new EnrollmentRefusedException(Reason(answer) ?? $"HTTP {(int)response.StatusCode}.");
		}

		response.EnsureSuccessStatusCode();

		try
		{
			using var document = JsonDocument.Parse(answer);
			// Only JsonException and FormatException are rewrapped; anything else passes through
			// unchanged.
			return Wire.ReadBody<EnrollResponse>(document.RootElement).Secret;
		}
		catch (Exception failure) when (failure is JsonException or FormatException)
		{
			throw new HttpRequestException("The answer from " + api.Authority + " is not an enrollment: is this an lorvibex API?", failure);
		}
	}

	// The API words its refusals in "message", and the text could come from any process that answered at the
	// address.
	private static string? Reason(string body)
	{
		try
		{
			using var document = JsonDocument.Parse(body);
			// The result is null unless the body is a JSON object with a string "message", so a
			// plain-text or HTML error page falls back to the status code.
			return document.RootElement.ValueKind is JsonValueKind.Object
				&& document.RootElement.TryGetProperty("message", out var message)
				&& message.ValueKind is JsonValueKind.String
					? AuditText.Clean(message.GetString(), MaxReasonLength)
					: null;
		}
		catch (JsonException)
		{
			return null;
		}
	}
}

/// <summary>The API declined the code. The message is the API's own, already cut to a console line.</summary>
public sealed class EnrollmentRefusedException : Exception
{
	public EnrollmentRefusedException(string message) : base(message) { }
}
