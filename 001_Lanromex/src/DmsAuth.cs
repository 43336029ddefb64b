namespace Lanromex;

/// <summary>How the gateway signs in at a DMS: as itself for the user through Kerberos, or with the user's own login passed through.</summary>
public enum DmsAuth
{
    Negotiate,
    Passthrough,
}

/// <summary>One field of a DMS form, by name.</summary>
public sealed record FormField(string Name, string Value);

/// <summary>The content a DMS action sends: its name, its type and the ticket it is downloaded with.</summary>
public sealed record CmisContent(string Name, string MimeType, UploadTicket Download);

/// <summary>Sends one message to a DMS and hands its reply to <c>read</c>.</summary>
public interface IDmsRequests
{
    Task<T> SendAsync<T>(DmsMessage message, Func<DmsReply, Task<T>> read, CancellationToken cancellationToken);
}

/// <summary>Fetches the content behind a download ticket.</summary>
public interface IDownloader
{
    Task<Download> OpenAsync(UploadTicket ticket, CancellationToken cancellationToken);
}

/// <summary>Where downloaded content waits until it is sent on.</summary>
public interface ISpool
{
    /// <summary>A new, empty, readable and writable stream that is gone once disposed.</summary>
    Stream Create();
}
