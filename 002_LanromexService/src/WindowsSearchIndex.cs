/*
 * Runs a query string against Windows Search through its OLE DB provider and turns every result
 * row into an IndexHit, opening and closing one connection per call.
 */
using System.Data;
using System.Data.OleDb;

namespace Lanromex.Service;

/// <summary>
/// Windows Search, queried through its OLE DB provider.
/// </summary>
internal sealed class WindowsSearchIndex : IContentIndex
{
    private const string ConnectionString =
        "Provider=Search.CollatorDSO;Extended Properties='Application=Windows';OLE DB Services=-4;";

    private const int TimeoutSeconds = 20;

    /// <summary>Runs a query and returns the first four columns of each row as a hit.</summary>
    public IReadOnlyList<IndexHit> Query(string sql)
    {
        var hits = new List<IndexHit>();
        using var connection = new OleDbConnection(ConnectionString);
        connection.Open();

        using var command = new OleDbCommand(sql, connection);
        // Each command may run for at most 20 seconds.
        command.CommandTimeout = TimeoutSeconds;
        using OleDbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Each row must have at least four columns, or GetValue throws.
            hits.Add(IndexHit.FromRow(reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3)));
        }
        // A query with no rows gives an empty list.
        return hits;
    }
}
