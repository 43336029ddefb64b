namespace Lanromex;

/// <summary>The shares' files as the operating system opens them: under a share's local folder where it is mounted here,
/// over its network path otherwise. Every call runs as whoever the caller runs as, so the share's own permissions apply.</summary>
public sealed class LocalFiles(ShareMounts mounts) : IFileSystem
{
    public IEnumerable<DirectoryItem> Enumerate(SharePath directory)
    {
        var folder = new DirectoryInfo(mounts.LocalPath(directory));
        // Lazy, as the callers expect: the folder is opened by the first move.
        foreach (var item in folder.EnumerateFileSystemInfos())
        {
            var link = item.LinkTarget is not null;
            yield return item is FileInfo file
                ? new DirectoryItem(item.Name, false, file.Length, item.LastWriteTimeUtc, link)
                : new DirectoryItem(item.Name, true, null, item.LastWriteTimeUtc, link);
        }
    }

    public Response.File Open(SharePath file)
    {
        var path = mounts.LocalPath(file);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var info = new FileInfo(path);
        // What was opened must be the plain file asked for, not a link to something else.
        var opened = new OpenedHandle(true, info.LinkTarget is not null, (info.Attributes & FileAttributes.Directory) != 0, info.FullName);
        if (OpenedHandle.Refusal(opened, path, folder: false) is { } refusal)
        {
            stream.Dispose();
            throw new UnauthorizedAccessException(refusal);
        }

        return new Response.File(stream, stream.Length);
    }

    public Response.Done Rename(SharePath from, SharePath destination, bool intoTrash, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var source = mounts.LocalPath(from);
        var target = mounts.LocalPath(destination);
        if (Path.Exists(target))
        {
            throw new ItemExistsException($"{destination} is already there.");
        }

        if (Directory.Exists(source))
        {
            Directory.Move(source, target);
        }
        else
        {
            File.Move(source, target, overwrite: false);
        }

        return new Response.Done(destination);
    }

    public void CreateFolder(SharePath folder, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = mounts.LocalPath(folder);
        if (Path.Exists(path))
        {
            throw new ItemExistsException($"{folder} is already there.");
        }

        // The folder it goes into must be there: a change makes one folder, not a chain of them.
        if (!Directory.Exists(Path.GetDirectoryName(path)))
        {
            throw new DirectoryNotFoundException($"{folder.Parent} is not there.");
        }

        Directory.CreateDirectory(path);
    }
}
