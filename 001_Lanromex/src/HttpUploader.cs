/*
 * Sends content to an upload ticket's URL as one POST with the credential's bearer token and the
 * ticket in X-Lanromex-Ticket. The body is streamed as application/octet-stream with whatever
 * length the caller gives. A non-success status is raised as an exception, and the response body
 * is never read.
 */
using System.Net.Http.Headers;

namespace Lanromex;

/// <summary>Plain HTTP pass-through: Authorization header from the stored credential, the lorvibex ticket in X-Lanromex-Ticket. The sending chain lives in the HttpClient's handler, outside this layer; this class takes the client from its caller to keep that chain configurable.</summary>
public sealed class HttpUploader(HttpClient http, GatewayCredential credential) : IUploader
{
    /// <summary>
    /// HttpDownloader reads the header name from here too, so both directions send the same header.
    /// </summary>
    public const string TicketHeader = "X-Lanromex-Ticket";

    public async Task UploadAsync(UploadTicket ticket, Stream content, long? length, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ticket.Url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Bearer);
        request.Headers.Add(TicketHeader, ticket.Ticket);
        request.Content = new StreamContent(content);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Content.Headers.ContentLength = length;

        // Only the status is used, so the call returns as soon as the headers are in.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }
}
