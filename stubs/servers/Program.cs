/*
 * STAND-IN, not product code: small working replacements for the servers the gateway talks to and
 * that cannot be had here, on one local https port with a self-signed certificate made at start
 * (its PEM is written to <state>/cert.pem, for SSL_CERT_FILE).
 *   - lorvibex's API and relay: the enrollment route (takes the code given with --code once, for a
 *     new secret), the link (checks the bearer, reads the hello, answers welcome, sends the command
 *     frames typed on standard input one JSON a line, prints each result frame; "close 4001|4002|4003
 *     [reason]" closes the link so), the upload route (stores the body, prints its size and sha256)
 *     and the download route (serves a file of --downloads named by the ticket);
 *   - the identity provider: discovery document and signing keys, and the "token" command, which
 *     signs a token with the same key;
 *   - a DMS: a CMIS browser binding over the folder --dms names, at /cmis/browser, for the users of
 *     --dms-user name:password (Basic login passed through by the gateway).
 * It answers on the port after --port too, so two DMS endpoints can have origins of their own.
 * Usage: lanromex-servers serve --state DIR --code CODE [--port 8443] [--refuse \\srv\share,...]
 *          [--downloads DIR] [--dms DIR] [--dms-user name:password] [--token-file FILE]
 *        lanromex-servers token --state DIR --tenant ID --audience ID --azp ID --sid SID --upn UPN [--expired]
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var options = Options(args.Skip(1));
var state = Directory.CreateDirectory(options.GetValueOrDefault("state") ?? throw new ArgumentException("--state DIR is needed.")).FullName;
var key = SigningKey(state);
if (args.FirstOrDefault() == "token")
{
    var now = DateTime.UtcNow - (options.ContainsKey("expired") ? TimeSpan.FromHours(2) : TimeSpan.Zero);
    Console.WriteLine(new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = $"https://login.microsoftonline.com/{options["tenant"]}/v2.0",
        Audience = options["audience"],
        IssuedAt = now, NotBefore = now, Expires = now.AddHours(1),
        SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
        Claims = new Dictionary<string, object>
        {
            ["ver"] = "2.0", ["tid"] = options["tenant"], ["azp"] = options["azp"], ["scp"] = "User.Read Shares.Read",
            ["onprem_sid"] = options["sid"], ["upn"] = options["upn"],
        },
    }));
    return;
}

var port = int.Parse(options.GetValueOrDefault("port") ?? "8443");
var origin = $"https://localhost:{port}";
var certificate = Certificate(state);
var enrolled = new HashSet<string>(File.Exists(Path.Combine(state, "bearers.txt")) ? File.ReadAllLines(Path.Combine(state, "bearers.txt")) : []);
var code = options["code"];
var frames = Channel.CreateUnbounded<string>();
_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } line)
    {
        if (line.Trim().Length > 0) await frames.Writer.WriteAsync(line.Trim());
    }
});

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
// The next port serves too, so a second DMS endpoint can have an origin of its own.
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate));
    kestrel.ListenLocalhost(port + 1, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/api/internal/lanromex/enroll", async (HttpContext http) =>
{
    var body = await JsonNode.ParseAsync(http.Request.Body);
    var id = (string?)body?["id"];
    if (code is null || (string?)body?["code"] != code || !Guid.TryParse(id, out _))
    {
        return Results.Json(new { message = "This code is not valid, or it was used already." }, statusCode: 403);
    }

    code = null;
    var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    enrolled.Add(id + "." + secret);
    File.AppendAllLines(Path.Combine(state, "bearers.txt"), [id + "." + secret]);
    Console.WriteLine($"enrolled gateway {id} (version {(string?)body?["version"]})");
    return Results.Json(new { secret });
});

app.Map("/api/internal/lanromex/link", async (HttpContext http) =>
{
    if (!http.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var socket = await http.WebSockets.AcceptWebSocketAsync();
    if (!enrolled.Contains(Bearer(http) ?? ""))
    {
        Console.WriteLine("link refused: the bearer is no enrolled gateway's");
        await socket.CloseAsync((WebSocketCloseStatus)4001, "credential refused", default);
        return Results.Empty;
    }

    var hello = await Receive(socket);
    Console.WriteLine("hello " + hello);
    var refused = (options.GetValueOrDefault("refuse") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
    await Send(socket, JsonSerializer.Serialize(new { @event = "welcome", data = new { refusedShares = refused } }));
    using var gone = new CancellationTokenSource();
    var reading = Task.Run(async () =>
    {
        while (await Receive(socket) is { } result) Console.WriteLine("result " + result);
        gone.Cancel();
    });
    try
    {
        while (await frames.Reader.ReadAsync(gone.Token) is { } line)
        {
            if (line.StartsWith("close ", StringComparison.Ordinal))
            {
                var words = line.Split(' ', 3);
                await socket.CloseOutputAsync((WebSocketCloseStatus)int.Parse(words[1]), words.ElementAtOrDefault(2), default);
                break;
            }

            await Send(socket, JsonSerializer.Serialize(new { @event = "command", data = Command(JsonNode.Parse(line)!.AsObject()) }));
        }
    }
    catch (OperationCanceledException)
    {
    }

    await reading;
    return Results.Empty;
});

app.MapPost("/upload", async (HttpContext http) =>
{
    if (!enrolled.Contains(Bearer(http) ?? "")) return Results.Unauthorized();
    var ticket = Path.GetFileName(http.Request.Headers["X-Lanromex-Ticket"].ToString());
    var path = Path.Combine(Directory.CreateDirectory(Path.Combine(state, "uploads")).FullName, ticket);
    await using (var file = File.Create(path)) await http.Request.Body.CopyToAsync(file);
    Console.WriteLine($"upload {ticket}: {new FileInfo(path).Length} bytes, sha256 {Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))}");
    return Results.Ok();
});

app.MapGet("/download", (HttpContext http) =>
{
    if (!enrolled.Contains(Bearer(http) ?? "")) return Results.Unauthorized();
    var path = Path.Combine(options.GetValueOrDefault("downloads") ?? state, Path.GetFileName(http.Request.Headers["X-Lanromex-Ticket"].ToString()));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant) => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = $"https://login.microsoftonline.com/{tenant}/v2.0",
    ["jwks_uri"] = origin + "/keys",
    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
}));

app.MapGet("/keys", () =>
{
    var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", kid = key.KeyId, n = jwk.N, e = jwk.E } } });
});

app.Map("/cmis/browser/{**path}", async (HttpContext http, string? path) =>
{
    var root = options.GetValueOrDefault("dms") is { } folder ? Path.GetFullPath(folder) : null;
    var user = options.GetValueOrDefault("dms-user");
    if (root is null) return Results.NotFound();
    if (user is null || http.Request.Headers.Authorization.ToString() != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user)))
    {
        return Results.Text("The DMS does not know this login.", statusCode: 401);
    }

    // Paths below root/ are the repository's objects by path.
    var local = Path.GetFullPath(Path.Combine(root, (path ?? "").StartsWith("root", StringComparison.Ordinal) ? path![4..].TrimStart('/') : path ?? ""));
    if (!local.StartsWith(root, StringComparison.Ordinal)) return Results.NotFound();
    if (HttpMethods.IsGet(http.Request.Method))
    {
        if (File.Exists(local) && http.Request.Query["cmisselector"] == "content") return Results.File(local, "application/octet-stream");
        if (File.Exists(local)) return Results.Json(Properties(local, root));
        return Directory.Exists(local)
            ? Results.Json(new { objects = Directory.EnumerateFileSystemEntries(local).Order().Select(entry => new { @object = Properties(entry, root) }) })
            : Results.NotFound();
    }

    var form = await http.Request.ReadFormAsync();
    var name = form.Keys.Where(field => field.StartsWith("propertyId[", StringComparison.Ordinal) && form[field] == "cmis:name")
        .Select(field => (string?)form["propertyValue" + field["propertyId".Length..]]).FirstOrDefault();
    if (!Directory.Exists(local) || name is null || name.Contains('/') || name is "." or "..") return Results.BadRequest();
    var created = Path.Combine(local, name);
    if (Path.Exists(created)) return Results.Conflict();
    switch ((string?)form["cmisaction"])
    {
        case "createFolder":
            Directory.CreateDirectory(created);
            break;
        case "createDocument" when form.Files["content"] is { } content:
            await using (var file = File.Create(created)) await content.CopyToAsync(file);
            break;
        default:
            return Results.BadRequest();
    }

    Console.WriteLine($"dms: {form["cmisaction"]} {Path.GetRelativePath(root, created)}");
    return Results.Json(Properties(created, root), statusCode: 201);
});

Console.WriteLine($"Listening on {origin} and port {port + 1}; trust {Path.Combine(state, "cert.pem")} through SSL_CERT_FILE.");
app.Run();

// A command frame as the relay sends it: the token from --token-file and an upload ticket at this
// origin where the line leaves them out, and a budget for a DMS call.
JsonObject Command(JsonObject frame)
{
    if (!frame.ContainsKey("token") && options.GetValueOrDefault("token-file") is { } tokenFile) frame["token"] = File.ReadAllText(tokenFile).Trim();
    frame["upload"] ??= new JsonObject { ["url"] = origin + "/upload", ["ticket"] = (string?)frame["id"] };
    if ((string?)frame["command"] == "cmis") frame["budgetMs"] ??= 60000;
    if (frame["content"] is JsonObject content && content["download"] is JsonValue ticket)
    {
        content["download"] = new JsonObject { ["url"] = origin + "/download", ["ticket"] = (string?)ticket };
    }

    return frame;
}

static object Properties(string entry, string root) => new Dictionary<string, object?>
{
    ["cmis:name"] = Path.GetFileName(entry),
    ["cmis:path"] = "/" + Path.GetRelativePath(root, entry),
    ["cmis:baseTypeId"] = Directory.Exists(entry) ? "cmis:folder" : "cmis:document",
    ["cmis:contentStreamLength"] = File.Exists(entry) ? new FileInfo(entry).Length : null,
};

static string? Bearer(HttpContext http) =>
    http.Request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value[7..] : null;

static async Task<string?> Receive(WebSocket socket)
{
    using var message = new MemoryStream();
    var buffer = new byte[16384];
    while (true)
    {
        WebSocketReceiveResult received;
        try { received = await socket.ReceiveAsync(buffer, default); }
        catch (WebSocketException) { return null; }
        if (received.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, received.Count);
        if (received.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
    }
}

static Task Send(WebSocket socket, string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);

static Dictionary<string, string> Options(IEnumerable<string> words)
{
    var found = new Dictionary<string, string>();
    string? name = null;
    foreach (var word in words)
    {
        if (word.StartsWith("--", StringComparison.Ordinal)) found[name = word[2..]] = "";
        else if (name is not null) { found[name] = word; name = null; }
    }

    return found;
}

// The identity provider's signing key, kept in the state folder so the token command signs with it.
static RsaSecurityKey SigningKey(string state)
{
    var path = Path.Combine(state, "signing-key.pem");
    var rsa = RSA.Create(2048);
    if (File.Exists(path)) rsa.ImportFromPem(File.ReadAllText(path));
    else File.WriteAllText(path, rsa.ExportRSAPrivateKeyPem());
    return new RsaSecurityKey(rsa) { KeyId = Convert.ToHexStringLower(SHA256.HashData(rsa.ExportRSAPublicKey()))[..16] };
}

// A self-signed certificate for localhost, made at each start; its PEM is what the runs trust.
static X509Certificate2 Certificate(string state)
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    File.WriteAllText(Path.Combine(state, "cert.pem"), made.ExportCertificatePem());
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}
