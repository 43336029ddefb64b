/*
 * Declares the file-system layer beneath the commands: enumerate a directory, open a file, rename
 * with an into-trash flag, and create a folder.
 */
namespace Lanromex;

public interface IFileSystem
{
    IEnumerable<DirectoryItem> Enumerate(SharePath directory);
    Response.File Open(SharePath file);

    Response.Done Rename(SharePath from, SharePath destination, bool intoTrash, CancellationToken cancellationToken);

    void CreateFolder(SharePath folder, CancellationToken cancellationToken);
}
