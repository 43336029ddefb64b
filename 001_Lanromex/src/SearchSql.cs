namespace Lanromex;

/// <summary>Building the shell's query over the Windows Search index: the words arrive as free text, and the scope pins the location.
/// <para>
/// Each word matches as a CONTAINS phrase over exactly two indexed properties, System.Search.Contents (the document text) and System.FileName.
/// </para></summary>
public static class SearchSql
{
    /// <summary>The most words one query takes.</summary>
    public const int MaxWords = 16;
    private const string Columns = "System.ItemUrl, System.Size, System.DateModified, System.FileAttributes";
    private static readonly string[] SearchedIn = ["System.Search.Contents", "System.FileName"];

    /// <summary>The query's words in query order, split on any whitespace; empty words never arise.</summary>
    public static string[] Words(string text)
        => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary><paramref name="scope"/> pins the location (a file: url to a folder, on the local machine or a named one), <paramref name="text"/> constrains it by its words (one necessary condition per word),
    /// <c>TOP</c> caps the rows, newest first.</summary>
    public static string Build(IndexScope scope, string text, int top)
    {
        IEnumerable<string> conditions = Words(text).Select(word =>
        {
            // Each word becomes a double-quoted phrase with inner quotes doubled, then a
            // single-quoted literal. So it's turns into '"it''s"'.
            string phrase = Literal("\"" + word.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"");
            return "(" + string.Join(" OR ", SearchedIn.Select(column => $"CONTAINS({column}, {phrase})")) + ")";
        });
        // A named machine is quoted as an identifier, with its own double quotes doubled.
        string view = scope.Machine is null ? "SystemIndex" : "\"" + scope.Machine.Replace("\"", "\"\"", StringComparison.Ordinal) + "\".SystemIndex";
        // The invariant culture keeps the TOP number free of culture-specific digit grouping.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"SELECT TOP {top} {Columns} FROM {view} WHERE {string.Join(" AND ", conditions.Prepend("SCOPE=" + Literal(scope.Url)))} ORDER BY System.DateModified DESC");
    }

    /// <summary>
    /// Doubling single quotes keeps a value inside its literal, so "O'Neil" becomes 'O''Neil'.
    /// </summary>
    private static string Literal(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
