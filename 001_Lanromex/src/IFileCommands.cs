/*
 * Declares the file operations run against share paths, each returning a Response variant, plus a
 * raw SQL query against a content index that returns hits. Only Move, CreateFolder and Trash take
 * a cancellation token. TrashPath maps an item to another SharePath, and Trash takes a second path
 * besides the item.
 */
namespace Lanromex;

public interface IFileCommands
{
    Response.Entries ListShares(IReadOnlyCollection<SharePath> shares);
    Response.Entries List(SharePath directory);
    Response.Entries Find(SharePath directory, string name);
    Response.Entries Search(SharePath scope, string text);
    Response.File Open(SharePath file);
    Response.Done Move(SharePath from, SharePath destination, CancellationToken cancellationToken);
    Response.Done CreateFolder(SharePath folder, CancellationToken cancellationToken);
    Response.Done Trash(SharePath item, SharePath at, CancellationToken cancellationToken);
    SharePath TrashPath(SharePath item);
}

public interface IContentIndex
{
    IReadOnlyList<IndexHit> Query(string sql);
}
