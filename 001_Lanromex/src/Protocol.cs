using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanromex;

public sealed record HelloFrame(int Protocol, string Version, IReadOnlyList<string> Shares, IReadOnlyList<WireEndpoint>? Endpoints = null);
public sealed record WelcomeFrame(IReadOnlyList<string> RefusedShares, IReadOnlyList<string>? RefusedEndpoints = null);
public sealed record UploadTicket(string Url, string Ticket);

/// <summary>A DMS endpoint as the hello names it: its service URL and whether it may be changed.</summary>
public sealed record WireEndpoint(string Url, bool Writable)
{
    public static WireEndpoint From(DmsEndpoint endpoint) => new(endpoint.Url, endpoint.Writable);
}
