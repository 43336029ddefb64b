namespace Lanromex;

/// <summary>What the browser shows of a file or folder.</summary>
public sealed record Entry(string Path, bool IsDirectory, long? Size, DateTimeOffset? Modified, bool? Writable = null);
