using System.Diagnostics.CodeAnalysis;

namespace Lanromex;

/// <summary>A place within a share, <c>\\server\share\folder\file</c>: the server, the share and the segments below its root.
/// Compared ignoring case, as Windows compares them.</summary>
public sealed class SharePath : IEquatable<SharePath>
{
    private static readonly char[] Invalid = [.. Path.GetInvalidFileNameChars(), '\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    private SharePath(string server, string share, IReadOnlyList<string> segments)
    {
        Server = server;
        Share = share;
        Segments = segments;
    }

    public string Server { get; }

    public string Share { get; }

    /// <summary>The names below the share's root, outermost first; none for the root itself.</summary>
    public IReadOnlyList<string> Segments { get; }

    public bool IsRoot => Segments.Count == 0;

    public SharePath Root => IsRoot ? this : new(Server, Share, []);

    /// <summary>The folder the item is in; the root is its own parent.</summary>
    public SharePath Parent => IsRoot ? this : new(Server, Share, [.. Segments.Take(Segments.Count - 1)]);

    /// <summary>The item named <paramref name="name"/> in this folder, or null when the name is none an item can have
    /// (empty, '.', '..', or with a separator or another character Windows refuses in a name).</summary>
    public SharePath? Child(string name) => IsName(name) ? new(Server, Share, [.. Segments, name]) : null;

    public static bool TryParse([NotNullWhen(true)] string? text, [NotNullWhen(true)] out SharePath? path)
    {
        path = null;
        if (text is null || !text.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return false;
        }

        // A trailing separator is allowed on the root alone (\\server\share\); empty segments elsewhere are not.
        var parts = text[2..].Split('\\');
        if (parts.Length == 3 && parts[2].Length == 0)
        {
            parts = parts[..2];
        }

        if (parts.Length < 2 || !parts.All(IsName))
        {
            return false;
        }

        path = new SharePath(parts[0], parts[1], parts[2..]);
        return true;
    }

    private static bool IsName(string name) =>
        name.Length is > 0 and <= 255 && name is not ("." or "..") && name.IndexOfAny(Invalid) < 0 && !name.Any(char.IsControl)
        && !name.EndsWith(' ') && !name.EndsWith('.');

    public override string ToString() => @"\\" + Server + @"\" + Share + string.Concat(Segments.Select(segment => @"\" + segment));

    public bool Equals(SharePath? other) => other is not null && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => Equals(obj as SharePath);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
}
