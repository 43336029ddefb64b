/*
 * Queries the Windows Search system index over OLE DB and turns each result row into an IndexHit.
 */
using System.Data.OleDb; // OleDbConnection
namespace Lanromex.Service;

/// <summary>Windows Search: runs a query against the system index over OLE DB.</summary>
internal sealed class WindowsSearchIndex : IContentIndex
{
    private const string ConnectionString = "Provider=Search.CollatorDSO;Extended Properties='Application=Windows';OLE DB Services=-4;";
    private const int TimeoutSeconds = 20;

    /// <summary>
    /// Each call opens its own connection with a 20-second command timeout; the query must return
    /// at least four columns, and only the first four of each row are passed to IndexHit.FromRow.
    /// </summary>
    public IReadOnlyList<IndexHit> Query(string sql)
    {
        var hits = new List<IndexHit>();
        using var connection = new OleDbConnection(ConnectionString);
        connection.Open();
        using var command = new OleDbCommand(sql, connection) { CommandTimeout = TimeoutSeconds };
        using var reader = command.ExecuteReader();
        while (reader.Read())
            hits.Add(IndexHit.FromRow(reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3)));
        return hits;
    }
}
