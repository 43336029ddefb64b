using System;
using System.Collections.Generic;
using System.IO;
namespace Lanromex;
public abstract record Response
{
    /// <summary>
    /// Private, so only the records nested here can derive from Response, and the set of answers
    /// stays closed.
    /// </summary>
    private Response()
    {
    }
    /// <summary>
    /// One shared instance each; the field-less records compare equal by type alone.
    /// </summary>
    public static Response NotAccessible { get; } = new NotAccessibleResponse();
    public static Response Unavailable { get; } = new UnavailableResponse();
    public static Response Exists { get; } = new ExistsResponse();
    public static Response Unconfirmed { get; } = new UnconfirmedResponse();
    private sealed record NotAccessibleResponse: Response;
    private sealed record UnavailableResponse: Response;
    private sealed record ExistsResponse: Response;
    private sealed record UnconfirmedResponse: Response;
    public sealed record Done(SharePath Path, Boolean Changed = true): Response;
    public sealed record Entries(IReadOnlyList<Entry> Items, Boolean Incomplete): Response;
    public sealed record File(Stream Content, Int64 Length): Response;
}
