namespace Lanromex;

/// <summary>
/// One share's place in the index lorvibex keeps: the file URL of the share's location, and the local
/// paths the URLs below it name.
/// </summary>
public sealed class IndexScope
{
    private const string Scheme = "file:";

    private readonly SharePath folder;
    private readonly string location;

    internal IndexScope(SharePath folder, string? machine, string location)
    {
        this.folder = folder;
        Machine = machine;
        // Trimmed of slashes at both ends: "/srv/docs/" is kept as "srv/docs".
        this.location = location.Trim('/');
    }

    public string? Machine { get; }

    /// The share root's address in lorvibex's index.
    public string Url
    {
        get
        {
            if (Machine is null)
            {
                // A bare drive gets its slash back: "C:" gives "file:C:/".
                string drive_root = location[^1] == ':' ? location + "/" : location;
                return Scheme + drive_root;
            }

            return Scheme + "//" + location;
        }
    }

    /// The local path an address from lorvibex's index names, or null when the address does not lie
    /// below this scope.
    public SharePath? ToPath(string url)
    {
        if (!url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var within = url.AsSpan(Scheme.Length).TrimStart('/');

        // There must be a '/' and at least one character after location: with "srv/docs", the root
        // itself and "srv/docsold/a" are refused.
        if (within.Length <= location.Length + 1
            || !within.StartsWith(location, StringComparison.OrdinalIgnoreCase)
            || within[location.Length] != '/')
        {
            return null;
        }

        var path = folder;
        foreach (var segment in within[(location.Length + 1)..].ToString().Split('/'))
        {
            path = path.Child(segment);
            if (path is null)
            {
                return null;
            }
        }

        return path;
    }
}
