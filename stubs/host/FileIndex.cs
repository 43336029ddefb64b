/*
 * STAND-IN for Windows Search: answers the query SearchSql builds by reading the files under its
 * scope. A file is a hit when every word of the query is in its name or its text; hits come newest
 * first, at most TOP of them. Scopes on other machines are not indexed here.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanromex.Stubs;

internal sealed partial class FileIndex : IContentIndex
{
    public IReadOnlyList<IndexHit> Query(string sql)
    {
        var top = int.Parse(Top().Match(sql).Groups[1].Value, CultureInfo.InvariantCulture);
        var scope = Scope().Match(sql).Groups[1].Value.Replace("''", "'", StringComparison.Ordinal);
        var words = Word().Matches(sql).Select(match => match.Groups[1].Value.Replace("''", "'", StringComparison.Ordinal).Replace("\"\"", "\"", StringComparison.Ordinal)).ToList();
        // A scope on this machine is file: and its folder; one with a machine name (file://) is not indexed here.
        if (scope.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var location = scope["file:".Length..];
        var folder = location.Length >= 2 && location[1] == ':' ? MachineFolder.Local(location.Replace('/', '\\')) : "/" + location;
        if (!Directory.Exists(folder))
        {
            return [];
        }

        return [.. new DirectoryInfo(folder).EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
            .Where(item => words.All(word => item.Name.Contains(word, StringComparison.OrdinalIgnoreCase) || Holds(item, word)))
            .OrderByDescending(item => item.LastWriteTimeUtc)
            .Take(top)
            .Select(item => new IndexHit(
                scope.TrimEnd('/') + "/" + Path.GetRelativePath(folder, item.FullName),
                item is FileInfo file ? file.Length : null,
                item.LastWriteTimeUtc,
                item is DirectoryInfo,
                item.LinkTarget is not null))];
    }

    private static bool Holds(FileSystemInfo item, string word) =>
        item is FileInfo && item.LinkTarget is null && File.ReadAllText(item.FullName).Contains(word, StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"SELECT TOP (\d+)")]
    private static partial Regex Top();

    [GeneratedRegex(@"SCOPE='((?:[^']|'')*)'")]
    private static partial Regex Scope();

    [GeneratedRegex(@"CONTAINS\(System\.Search\.Contents, '""((?:[^""]|"""")*)""'\)")]
    private static partial Regex Word();
}
