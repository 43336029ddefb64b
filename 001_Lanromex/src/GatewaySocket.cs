/*
 * Declares how a gateway credential is dialed into an open socket that sends and receives text
 * frames and, once closed, exposes a close code and reason.
 */
using System.Net.WebSockets;

namespace Lanromex;

public interface IGatewayDialer
{
    Task<IGatewaySocket> DialAsync(GatewayCredential credential, CancellationToken cancellationToken);
}

/// <summary>One open connection: send text, receive text</summary>
public interface IGatewaySocket : IAsyncDisposable
{
    Task SendAsync(string frame, CancellationToken cancellationToken);

    /// <summary>
    /// The nullable result lets a receive yield no frame.
    /// </summary>
    Task<string?> ReceiveAsync(CancellationToken cancellationToken);

    int? CloseCode { get; }
    string CloseReason { get; }
}

/// <summary>
/// These codes fall in 4000–4999, the range the WebSocket standard leaves to applications.
/// </summary>
public static class CloseCodes
{
    public const int CredentialRefused = 4001;
    public const int ProtocolUnsupported = 4002;
    public const int SessionEnded = 4003;
}

public interface ILinkLog
{
    void Note(string message);
    void Problem(string message);
}
