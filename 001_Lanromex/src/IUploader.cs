/*
 * Declares an async upload of a stream against a ticket, with an optional length.
 */
namespace Lanromex;

public interface IUploader
{
    Task UploadAsync(UploadTicket ticket, Stream content, long? length, CancellationToken cancellationToken);
}
