namespace Lanromex;

using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Lists, finds, searches and opens items inside a share, and moves, creates and trashes them.
/// </summary>
public sealed class FileCommands : IFileCommands
{
    private readonly IFileSystem files;
    private readonly IContentIndex index;
    private readonly ShareMounts mounts;
    private readonly Allowlist allowlist;
    private readonly FileLimits limits;
    private readonly TimeProvider time;

    /// <summary>
    /// A random number that tags an item's name in the trash, so that trashing an item whose name is
    /// already in the trash does not collide with it.
    /// </summary>
    internal Func<int> Tag { get; init; }

    public Response.Done Move(SharePath from, SharePath destination, CancellationToken cancellationToken)
        => RenameOrTaken(from, destination, intoTrash: false, cancellationToken);

    public Response.Done CreateFolder(SharePath folder, CancellationToken cancellationToken)
    {
        try
        {
            files.CreateFolder(folder, cancellationToken);
            return new(folder, Changed: true);
        }
        catch (ItemExistsException taken)
        {
            var seen = Seen(folder);
            // Only a real directory counts as already done; a file or a link under that name is a
            // conflict.
            if (seen is { IsDirectory: true, IsLink: false })
            {
                // What the caller asked for is here: the same as creating it, except that nothing was.
                return new(folder, Changed: false);
            }

            throw Taken(seen, taken);
        }
    }

    public Response.Done Trash(SharePath item, SharePath at, CancellationToken cancellationToken)
    {
        try
        {
            // Trashing into a folder the gateway can list would put a share's own files where the share
            // says it keeps nothing.
            if (Listable(TrashFolder.Of(item))) throw new RefusedException(Refusal.TrashListable);
        }
        catch (Exception missing) when (missing is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new RefusedException(Refusal.TrashMissing);
        }

        // at is expected to be the path TrashPath gave, since each TrashPath call draws a new tag
        // and a new time.
        return RenameOrTaken(item, at, intoTrash: true, cancellationToken);
    }

    /// <summary>Where Trash would put it: the caller words the reply before the effect happens.</summary>
    public SharePath TrashPath(SharePath item) => TrashFolder.PathFor(item, time.GetUtcNow(), Tag());

    private Response.Done RenameOrTaken(SharePath from, SharePath destination, bool intoTrash,
        CancellationToken cancellationToken)
    {
        Response.Done result;
        try
        {
            result = files.Rename(from, destination, intoTrash, cancellationToken);
        }
        catch (ItemExistsException taken)
        {
            throw Taken(Seen(destination), taken);
        }

        // Checked after the rename has taken effect: when this throws the item has moved, and the
        // exception says the move could not be confirmed, not that it failed.
        if (!ShareMounts.IsSameFile(destination.Parent.ToString(), result.Path.Parent.ToString()))
        {
            throw new ChangeUnconfirmedException(new IOException(
                $"The renamed item is not in the folder it was to go into: {result.Path}"));
        }

        return result;
    }

    /// <summary>
    /// The name asked for is taken. Called on the catch path, after the failure is known: an item seen
    /// under that name keeps the original error; a name taken by nothing visible is refused as such.
    /// </summary>
    private static Exception Taken(DirectoryItem? seen, ItemExistsException taken) => seen is null
        ? new RefusedException(Refusal.NameTakenUnseen)
        : taken;

    private DirectoryItem? Seen(SharePath target)
    {
        try
        {
            // Matched ordinally, so an item differing only in letter case is not seen and the name
            // counts as taken by nothing visible.
            return files.Enumerate(target.Parent).FirstOrDefault(item =>
                string.Equals(item.Name, target.Segments[^1], StringComparison.Ordinal));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private bool Listable(SharePath folder)
    {
        try
        {
            using var items = files.Enumerate(folder).GetEnumerator();
            // Enumeration may be lazy: the first move is what opens the folder. An empty folder is
            // still listable.
            items.MoveNext();
            return true;
        }
        // Unlistable is not listable: the trash is where things stop being kept, whatever the mechanism.
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public FileCommands(IFileSystem files, IContentIndex index, ShareMounts mounts, Allowlist allowlist,
        FileLimits limits, TimeProvider time)
    {
        this.files = files;
        this.index = index;
        this.mounts = mounts;
        this.allowlist = allowlist;
        this.limits = limits;
        this.time = time;

        Tag = () => RandomNumberGenerator.GetInt32(1 << 16);
    }

    /// <summary>One entry per share, sorted; a share that cannot be listed is left out.</summary>
    public Response.Entries ListShares(IReadOnlyCollection<SharePath> shares)
    {
        var entries = new List<Entry>();
        var truncated = false;
        // Sorted ignoring case, as List sorts its entries.
        foreach (var share in shares.OrderBy(share => share.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var items = files.Enumerate(share).GetEnumerator();
                items.MoveNext();
                // The share's own directory and nothing about it, ever: kind and access say which tile to show.
                entries.Add(new(share.ToString(), IsDirectory: true, Size: null, Modified: null,
                    Writable: allowlist.IsWritable(share) ? true : null));
            }
            catch (Exception error) when (IsNotAccessible(error))
            {
                // Gone, or no longer one we may list: nothing to show.
            }
            catch (IOException)
            {
                // A share root that will not open makes the answer incomplete.
                truncated = true;
            }
        }

        return new(entries, truncated);
    }

    /// <summary>One level of the directory, sorted by path, held to the listing and path budgets.</summary>
    public Response.Entries List(SharePath directory)
    {
        var entries = new List<Entry>();
        var visited = 0;
        var length = 0;
        var truncated = false;

        foreach (var item in files.Enumerate(directory))
        {
            // One past the maximum, so a directory larger than it says so.
            if (++visited > limits.MaxListed)
            {
                truncated = true;
                break;
            }

            var path = Served(directory, item);
            if (path is null)
            {
                truncated = true;
                continue;
            }

            // Trash items are dropped without making the answer truncated.
            if (TrashFolder.Holds(path)) continue;

            // The budget is the sum of all paths kept so far; the path that would exceed it is not
            // added.
            if ((length += path.ToString().Length) > limits.MaxPathChars)
            {
                truncated = true;
                break;
            }

            entries.Add(ToEntry(path, item));
        }

        // Sorted after the cut, so a truncated answer holds the first items enumerated, not the
        // first alphabetically.
        entries.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path));

        return new(entries, truncated);
    }

    /// <summary>
    /// Breadth-first, shallowest first, held to the find's time, scan, match, path and depth budgets. A
    /// directory below the one asked about that cannot be listed is skipped.
    /// </summary>
    public Response.Entries Find(SharePath directory, string name)
    {
        var started = time.GetTimestamp();
        bool OutOfTime() => time.GetElapsedTime(started) > limits.FindBudget;
        var entries = new List<Entry>();
        var scanned = 0;
        var length = 0;
        var truncated = false;

        var queue = new Queue<(SharePath Path, int Depth)>();
        queue.Enqueue((directory, 0));

        while (queue.TryDequeue(out var reached))
        {
            if (OutOfTime())
            {
                return new(entries, Incomplete: true);
            }

            // Only below the directory the caller asked about is one that cannot be listed skipped.
            IEnumerable<DirectoryItem> children;
            try
            {
                children = files.Enumerate(reached.Path);
            }
            catch (Exception error) when (reached.Depth > 0 && IsNotAccessible(error))
            {
                continue;
            }

            using var cursor = new Cursor(children, mayFail: reached.Depth > 0);
            while (cursor.MoveNext())
            {
                // Every item counts against the scan budget, including links, trash items and
                // non-matches.
                if (++scanned > limits.MaxScanned || OutOfTime())
                {
                    return new(entries, Incomplete: true);
                }

                var item = cursor.Current;
                var path = Served(reached.Path, item);
                if (path is null)
                {
                    truncated = true;
                    continue;
                }

                if (TrashFolder.Holds(path)) continue;

                if (item.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                {
                    // The cap is tested only when another match turns up, so an answer of exactly
                    // MaxFound matches is not truncated by this check.
                    if (entries.Count == limits.MaxFound || (length += path.ToString().Length) > limits.MaxPathChars)
                    {
                        return new(entries, Incomplete: true);
                    }

                    entries.Add(ToEntry(path, item));
                }

                // A link entry is never recursed into.
                if (item.IsDirectory)
                {
                    // With MaxDepth 0 only the directory asked about is read; its subdirectories
                    // mark the answer truncated instead.
                    if (reached.Depth == limits.MaxDepth)
                    {
                        truncated = true;
                    }
                    else
                    {
                        queue.Enqueue((path, reached.Depth + 1));
                    }
                }
            }
        }

        return new(entries, truncated);
    }

    /// <summary>
    /// Asks the content index for one row more than the cap, so that an answer with more rows than the cap
    /// reads as truncated.
    /// </summary>
    public Response.Entries Search(SharePath scope, string text)
    {
        var inScope = mounts.ToIndexScope(scope);

        // Items in the trash are left out, as in List and Find.
        var entries = new List<Entry>();
        var length = 0;
        var truncated = false;
        var rows = 0;
        // With MaxFound 50 the query asks for 51 rows.
        foreach (var hit in index.Query(SearchSql.Build(inScope, text, limits.MaxFound + 1)))
        {
            rows++;
            // A link or a URL outside the scope is not served and makes the answer incomplete.
            if (hit.IsLink || inScope.ToPath(hit.Url) is not { } path)
            {
                truncated = true;
                continue;
            }

            if (TrashFolder.Holds(path)) continue;

            if (entries.Count == limits.MaxFound || (length += path.ToString().Length) > limits.MaxPathChars)
            {
                return new(entries, Incomplete: true);
            }

            entries.Add(new(path.ToString(), hit.IsDirectory, hit.Size, hit.Modified, Writable: null));
        }

        // Trash rows and skipped rows count too: any 51st row from the index marks it truncated.
        return new(entries, truncated || rows > limits.MaxFound);
    }

    public Response.File Open(SharePath file) => files.Open(file);

    /// <summary>The item's path in the folder, or null for a link, which is not served.</summary>
    private static SharePath? Served(SharePath folder, DirectoryItem item) => item.IsLink ? null : folder.Child(item.Name);

    private static Entry ToEntry(SharePath path, DirectoryItem item)
        => new(path.ToString(), item.IsDirectory, item.Size, item.Modified, Writable: null);

    private static bool IsNotAccessible(Exception error) => error
        is UnauthorizedAccessException
        or FileNotFoundException
        or DirectoryNotFoundException;

    /// <summary>
    /// A directory cursor that enumerates on the first move. Where it may fail, a directory that is gone
    /// or unreadable ends early instead of throwing; not so for the directory the find began at.
    /// </summary>
    private sealed class Cursor(IEnumerable<DirectoryItem> items, bool mayFail) : IDisposable
    {
        private IEnumerator<DirectoryItem>? source;

        /// <summary>
        /// Valid only after MoveNext has returned true.
        /// </summary>
        public DirectoryItem Current => source!.Current;

        public bool MoveNext()
        {
            try
            {
                // Getting the enumerator sits inside the try, as either step may be where an
                // unreadable or vanished directory throws.
                source ??= items.GetEnumerator();
                return source.MoveNext();
            }
            catch (Exception error) when (mayFail && IsNotAccessible(error))
            {
                return false;
            }
        }

        public void Dispose() => source?.Dispose();
    }
}
