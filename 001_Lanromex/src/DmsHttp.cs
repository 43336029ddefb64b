/*
 * Sends one DMS request per call over a fresh handler chosen for the message's auth mode. A
 * message with no action is sent as a GET. Otherwise it is a POST whose form body is wrapped in
 * WholeContent, which sets Sent once the whole body has been written. A send failure after that
 * point becomes ChangeUnconfirmedException, and earlier failures propagate unchanged. The response
 * stream and bounded headers go to the read callback as a DmsReply. The response is disposed only
 * after read completes, so read must finish with the body before returning.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Lanromex;

/// <summary>Talks to a DMS over HTTP, authenticating with Kerberos where asked.</summary>
public sealed class DmsHttp : IDmsRequests
{
    internal Func<DmsAuth, HttpMessageHandler> Handlers { get; init; } = Handler;

    /// <summary>
    /// Redirects, proxies and cookies are off, so a 3xx reaches the caller with its own Location.
    /// With PreAuthenticate off, Kerberos credentials are offered only after the server challenges.
    /// </summary>
    public static SocketsHttpHandler Handler(DmsAuth auth) => new()
    {
        Credentials = auth == DmsAuth.Negotiate ? CredentialCache.DefaultCredentials : null,
        PreAuthenticate = false,
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false,

        // Kerberos connections are authenticated per connection; reusing one for the next
        // anonymous call would answer it as the previous user.
        PooledConnectionLifetime = TimeSpan.Zero,
    };

    public async Task<T> SendAsync<T>(DmsMessage message, Func<DmsReply, Task<T>> read, CancellationToken cancellationToken)
    {
        // The invoker owns the handler and disposes it with itself, so no connection outlives this
        // call.
        using var invoker = new HttpMessageInvoker(Handlers(message.Auth));
        using var request = new HttpRequestMessage(message.Action is null ? HttpMethod.Get : HttpMethod.Post, message.Url);

        if (message.Authorization is { } authorization)
        {
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }

        var body = message.Action is { } action ? new WholeContent(DmsForm.Body(action, message.Form, message.File)) : null;
        request.Content = body;

        // With 100-continue the server can answer the Kerberos challenge before the file is
        // streamed, rather than after a full upload on the unauthenticated attempt.
        if (message is { File: not null, Auth: DmsAuth.Negotiate })
        {
            request.Headers.ExpectContinue = true;
        }

        // A failure after the content has been sent may or may not have made the change.
        HttpResponseMessage response;
        try
        {
            response = await invoker.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (body is { Sent: true })
        {
            throw new ChangeUnconfirmedException(exception);
        }

        using (response)
        {
            // The stream is disposed before the response, and both are disposed after read
            // returns.
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return await read(new DmsReply(
                (int)response.StatusCode,
                Bounded(response.Headers.NonValidated, "Location", 2048),
                Bounded(response.Content.Headers.NonValidated, "Content-Type", 255),
                response.Content.Headers.ContentLength,
                stream)).ConfigureAwait(false);
        }
    }

    /// <summary>The one value if there is one, or <see langword="null" /> if it is empty, not single or too long.</summary>
    private static string? Bounded(HttpHeadersNonValidated headers, string name, int maxLength) =>
        headers.TryGetValues(name, out var values) && values.Count == 1 && values.ToString() is { Length: > 0 } value && value.Length <= maxLength ? value : null;

    // Wraps the request body and records once it has been written out completely.
    private sealed class WholeContent : HttpContent
    {
        private readonly HttpContent inner;

        public WholeContent(HttpContent inner)
        {
            this.inner = inner;
            // Only the content type is copied, which for multipart carries the boundary. The
            // length comes from TryComputeLength.
            Headers.ContentType = inner.Headers.ContentType;
        }

        public bool Sent { get; private set; }

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            await inner.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
            // This is reached only if the copy completes, so a partial write leaves Sent false. It
            // is never reset, so it stays true through any resend.
            Sent = true;
        }

        protected override bool TryComputeLength(out long length)
        {
            // When the inner length is unknown the result is -1 and false, which leaves the body
            // to be sent without a Content-Length.
            length = inner.Headers.ContentLength ?? -1;
            return length >= 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the wrapper also disposes the inner body it was given.
                inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}

/// <summary>What one relayed call needs to reach the DMS: where it is, what to say, and how to read what came back.</summary>
public sealed record DmsCall(
    string Url,
    string Action,
    IReadOnlyList<FormField> Form,
    DmsContent? Content,
    string? Authorization,
    Func<DmsReply, CancellationToken, Task<Delivered>> Deliver);

/// <summary>A file to send: its name, its type, and how to open it.</summary>
public sealed record DmsContent(
    string Name,
    string MimeType,
    Func<CancellationToken, Task<Download>> Open);

/// <summary>One read of the content.</summary>
public sealed record Download(Stream Content, long? Length) : IAsyncDisposable
{
    public ValueTask DisposeAsync() => Content.DisposeAsync();
}

/// <summary>What the DMS answered.</summary>
public sealed record DmsReply(int Status, string? Location, string? ContentType, long? Length, Stream? Body);

/// <summary>The DMS answered with more than the gateway passes on.</summary>
public sealed class AnswerTooLargeException : IOException
{
    /// <summary>
    /// Only the status and Location are kept; the body and content type of the reply are dropped.
    /// </summary>
    public AnswerTooLargeException(DmsReply reply) : base("The DMS answered with more than the gateway passes on.")
    {
        Status = reply.Status;
        Location = reply.Location;
    }

    public int Status { get; }
    public string? Location { get; }
}
