namespace Lanromex;

/// <summary>Where shares are mounted on this machine: a share served from a local folder is read there rather than over
/// the network, and the content index knows it under that folder.</summary>
public sealed class ShareMounts(IReadOnlyDictionary<SharePath, string> folders)
{
    /// <summary>The local folder the share is mounted at, or null when it is reached over the network.</summary>
    public string? LocalFolder(SharePath share) => folders.TryGetValue(share.Root, out var folder) ? folder : null;

    /// <summary>The path the operating system opens for a place in a share: below the share's local folder where it has one,
    /// its network path otherwise.</summary>
    public string LocalPath(SharePath path) =>
        LocalFolder(path) is { } folder
            ? path.Segments.Aggregate(folder, (parent, name) => parent.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar + name)
            : path.ToString();

    /// <summary>The content index's scope for a folder in a share.</summary>
    public IndexScope ToIndexScope(SharePath scope) =>
        LocalFolder(scope) is not null
            ? new IndexScope(scope, null, LocalPath(scope).Replace('\\', '/'))
            : new IndexScope(scope, scope.Server, string.Join('/', [scope.Server, scope.Share, .. scope.Segments]));

    /// <summary>Whether two paths name the same item: equal but for letter case, a trailing separator and the long-path prefix.</summary>
    public static bool IsSameFile(string first, string second) =>
        string.Equals(Plain(first), Plain(second), StringComparison.OrdinalIgnoreCase);

    private static string Plain(string path)
    {
        var plain = path.Replace('/', '\\');
        plain = plain.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + plain[8..]
            : plain.StartsWith(@"\\?\", StringComparison.Ordinal) ? plain[4..] : plain;
        return plain.Length > 3 ? plain.TrimEnd('\\') : plain;
    }
}
