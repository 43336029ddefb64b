using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanromex;

public sealed record HelloFrame(int Protocol, string Version, IReadOnlyList<string> Shares);
public sealed record WelcomeFrame(IReadOnlyList<string> RefusedShares);
public sealed record UploadTicket(string Url, string Ticket);
