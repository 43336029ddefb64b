namespace Lanromex;

/// <summary>
/// Members have implicit numbers; inserting one shifts the values of those after it.
/// </summary>
public enum Command { Login, List, Read, Write, Move, Mkdir, Delete, Find }

public static class CommandExtensions
{
    /// <summary>Whether the command moves, creates or deletes something.</summary>
    public static bool Changes(this Command command) => command is Command.Move or Command.Mkdir or Command.Delete;
}

public sealed record Request(string Token, Command Command, string Path, string Query, string? To = null, string? Id = null);

/// <summary>What the browser shows of a file or folder.</summary>
public sealed record Entry(string Path, bool IsDirectory, long? Size, DateTimeOffset? Modified, bool? Writable = null);
