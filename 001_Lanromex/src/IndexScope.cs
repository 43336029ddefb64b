/*
 * Translates the file: URLs of search index hits into paths inside one share's granted folder, and
 * gives the root URL those hits come under. Both work from the same location, stored without
 * leading or trailing slashes. ToPath accepts a URL only below that root and rebuilds it segment
 * by segment through the folder's Child, so each segment passes the folder's own checks.
 */
namespace Lanromex;

/// <summary>
/// Maps the file: URLs of search index hits back to paths inside a share's granted folder, and gives the root URL the index knows the folder under.
/// </summary>
public sealed class IndexScope
{
    private const string Scheme = "file:";

    private readonly SharePath folder;
    private readonly string location;

    /// <summary>The machine named with the location, or null when there is none.</summary>
    public string? Machine { get; }

    internal IndexScope(SharePath folder, string? machine, string location)
    {
        this.folder = folder;
        Machine = machine;
        // Slashes are trimmed at both ends, so "//srv/share/" and "srv/share" give the same
        // location.
        this.location = location.Trim('/');
    }

    /// <summary>The root URL the index knows the folder under: the location with the file: scheme.</summary>
    public string Url => Machine is null ? Scheme + location + (location[^1] is ':' ? "/" : "") : "file://" + location;

    /// <summary>Where a hit's URL points, or null when it is not below the root. The comparison is case-insensitive like Windows paths.</summary>
    public SharePath? ToPath(string url)
    {
        if (!url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            return null;

        var rest = url.AsSpan(Scheme.Length).TrimStart('/');
        // There must be at least one character after the root and its '/'. The root alone, or the
        // root with only a trailing slash, gives null, and so does a name that merely begins with
        // the location, such as "srv/shared".
        if (rest.Length <= location.Length + 1
            || !rest.StartsWith(location, StringComparison.OrdinalIgnoreCase)
            || rest[location.Length] != '/')
            return null;

        // Rebuild through the root's rules: a '..' segment or a rooted part would otherwise step out of the granted tree, which is what SharePath.Child refuses.
        var path = folder;
        // ToString copies the rest of the span so it can be split; each segment goes through
        // Child, and a single refusal ends in null.
        foreach (var segment in rest[(location.Length + 1)..].ToString().Split('/'))
        {
            path = path.Child(segment);
            if (path is null)
                return null;
        }
        return path;
    }
}
