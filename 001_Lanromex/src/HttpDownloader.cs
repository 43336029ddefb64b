/*
 * Fetches the file behind an upload ticket and copies it into a stream the spool creates before
 * anyone reads it. It sends one GET with the credential's bearer token and the ticket header, then
 * refuses a declared length over MaxBytes. It copies the body chunk by chunk and checks the limit
 * before each write. The result is that stream, rewound, with its length; on any failure the
 * stream is disposed and the exception passes on.
 */
using System.Net.Http.Headers;

namespace Lanromex;

/// <summary>Plain HTTP pass-through: Authorization header from the stored credential, the lorvibex ticket in X-Lanromex-Ticket. The sending chain lives in the HttpClient's handler, outside this layer; this class takes the client from its caller to keep that chain configurable.</summary>
public sealed class HttpDownloader(HttpClient http, GatewayCredential credential, ISpool spool) : IDownloader
{
    /// <summary>
    /// 104,857,600 bytes is 100 × 1024 × 1024, i.e. 100 MiB.
    /// </summary>
    internal long MaxBytes { get; init; } = 104_857_600;

    public async Task<Download> OpenAsync(UploadTicket ticket, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ticket.Url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Bearer);
        // The same header name the uploader sends, read from its constant.
        request.Headers.Add(HttpUploader.TicketHeader, ticket.Ticket);

        // Reading only the headers first lets the status and length be checked before the body is
        // streamed; the response is disposed when the method returns.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws before any spool stream exists.
        response.EnsureSuccessStatusCode();

        // The limit is honoured even for responses without a Content-Length; a declared length over the limit is refused before any byte is read.
        if (response.Content.Headers.ContentLength is { } declared && declared > MaxBytes)
            throw TooLarge();

        // Created only after the checks above; from here until the return, this method owns it and
        // disposes it on failure.
        var file = spool.Create();
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var buffer = new byte[81_920];
            while (await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) is > 0 and var read)
            {
                // Checked before each write, so the spooled file never exceeds the limit and a
                // file of exactly MaxBytes passes: with 104,800,000 bytes written, a full
                // 81,920-byte read would reach 104,881,920 and throws.
                if (file.Length + read > MaxBytes)
                    throw TooLarge();
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            // Rewound so the reader of the Download starts at the first byte.
            file.Position = 0;
            return new Download(file, file.Length);
        }
        catch
        {
            // Covers TooLarge, read and write failures and cancellation alike, so the caller never
            // receives a half-written file.
            await file.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private InvalidDataException TooLarge() =>
        new($"The file is larger than the {MaxBytes} bytes the gateway passes on.");
}
