namespace Lanromex;

/// <summary>One entry of a directory listing: enough to tell a file from a directory from a symlink.</summary>
public sealed record DirectoryItem(string Name, bool IsDirectory, long? Size, DateTimeOffset? Modified, bool IsLink = false);
