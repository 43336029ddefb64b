using System.Net.Http.Headers;

namespace Lanromex;

/// <summary>
/// The transfer over HTTPS. The request authenticates itself with the credential's bearer and the
/// ticket's header, and carries the file's bytes and length. The caller's token bounds the transfer.
/// </summary>
public sealed class HttpUploader(HttpClient http, GatewayCredential credential) : IUploader
{
    public const string TicketHeader = "X-Lanromex-Ticket";

    public async Task UploadAsync(
        UploadTicket ticket, Stream content, long length, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ticket.Url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Bearer);
        request.Headers.Add(TicketHeader, ticket.Ticket);
        // StreamContent disposes content when the request is disposed at the end of this method.
        request.Content = new StreamContent(content);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length as given, not measured; it must equal the bytes content yields or the send
        // fails.
        request.Content.Headers.ContentLength = length;

        // Headers only, so a refused transfer does not read the rejection page along with it; the
        // status is the whole verdict, and the response is disposed, which releases the connection.
        using var response = await http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();
    }
}
