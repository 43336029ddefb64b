namespace Lanromex;

/// <summary>The shares the gateway serves, and which of them it may change.</summary>
public sealed class Allowlist
{
    private readonly Dictionary<SharePath, bool> shares = [];

    /// <summary>Every entry must be a share (<c>\\server\share</c>); a writable one must be among the shares.</summary>
    /// <exception cref="ArgumentException">An entry is no share, or a writable share is not served.</exception>
    public Allowlist(IEnumerable<string?> served, IEnumerable<string?>? writable)
    {
        foreach (var text in served)
        {
            shares[Root(text)] = false;
        }

        foreach (var text in writable ?? [])
        {
            var share = Root(text);
            if (!shares.ContainsKey(share))
            {
                throw new ArgumentException($"'{text}' is writable but not served.");
            }

            shares[share] = true;
        }
    }

    public IReadOnlyCollection<SharePath> Shares => shares.Keys;

    /// <summary>The path, under the share's own spelling, when its share is served; otherwise null.</summary>
    public SharePath? Resolve(SharePath path)
    {
        var share = shares.Keys.FirstOrDefault(share => share.Equals(path.Root));
        return share is null ? null : path.Segments.Aggregate<string, SharePath?>(share, (folder, name) => folder?.Child(name));
    }

    public bool IsWritable(SharePath path) => shares.TryGetValue(path.Root, out var writable) && writable;

    private static SharePath Root(string? text) =>
        SharePath.TryParse(text, out var path) && path.IsRoot ? path : throw new ArgumentException($"'{text}' is not a share (\\\\server\\share).");
}
