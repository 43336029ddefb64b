/*
 * Defines the commands the wire protocol carries and the request record that carries one; To, Id
 * and Dms default to null, so a request may leave them out.
 */
namespace Lanromex;

public static class CommandExtensions
{
    /// <summary>Whether the command moves, makes or deletes items.</summary>
    public static bool Changes(this Command command) => command is Command.Move or Command.Mkdir or Command.Delete;
}

/// <summary>One request to the gateway, as the wire protocol carries it.</summary>
public sealed record Request(
    string Token,
    Command Command,
    string Path,
    string Query,
    string? To = null,
    string? Id = null,
    DmsCall? Dms = null);
