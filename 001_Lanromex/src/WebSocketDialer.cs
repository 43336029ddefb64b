using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;

namespace Lanromex;

/// <summary>Dials the link at the API over a WebSocket (wss), signed in with the gateway's credential.</summary>
public sealed class WebSocketDialer(Uri api) : IGatewayDialer
{
    /// <summary>Where the link is, on the API's host.</summary>
    public const string Route = "/api/internal/lanromex/link";

    public async Task<IGatewaySocket> DialAsync(GatewayCredential credential, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", new AuthenticationHeaderValue("Bearer", credential.Bearer).ToString());
        try
        {
            using var invoker = new HttpMessageInvoker(ApiHttp.Handler());
            await socket.ConnectAsync(new UriBuilder(api) { Scheme = Uri.UriSchemeWss, Path = Route }.Uri, invoker, cancellationToken).ConfigureAwait(false);
            return new Socket(socket);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private sealed class Socket(ClientWebSocket socket) : IGatewaySocket
    {
        public int? CloseCode => (int?)socket.CloseStatus;

        public string CloseReason => socket.CloseStatusDescription ?? string.Empty;

        public Task SendAsync(string frame, CancellationToken cancellationToken) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);

        /// <summary>The next whole text message, or null once the other side has closed.</summary>
        public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
        {
            using var message = new MemoryStream();
            var buffer = new byte[16 * 1024];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }

                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage)
                {
                    return received.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(message.ToArray()) : string.Empty;
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, patience.Token).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A close that cannot be said is given up with the socket.
            }

            socket.Dispose();
        }
    }
}
