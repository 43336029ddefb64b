using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Lanromex.Tests;

/// <summary>The outside servers' stand-in (stubs/servers) on a free port, its state in a folder of the machine, and what it prints.</summary>
internal sealed class Servers : IDisposable
{
    public const string Code = "7G4K-9QX2";

    public const string Gateway = "9d2f6a1e-0000-4000-8000-000000000001";

    private readonly Process process;

    private readonly List<string> printed = [];

    public Servers(Machine machine, string[] more)
    {
        State = Path.Combine(machine.Root, "relay");
        using (var free = new TcpListener(IPAddress.Loopback, 0))
        {
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
        }

        process = Process.Start(Start(["serve", "--state", State, "--code", Code, "--port", Port.ToString(), .. more]))!;
        process.OutputDataReceived += (_, line) =>
        {
            lock (printed)
            {
                printed.Add(line.Data ?? string.Empty);
            }
        };
        process.BeginOutputReadLine();
        WaitFor("Listening on");
    }

    public string State { get; }

    public int Port { get; }

    public string Origin => $"https://localhost:{Port}";

    /// <summary>What a gateway process needs to trust the certificate and find the identity provider here.</summary>
    public Dictionary<string, string> Environment => new()
    {
        ["SSL_CERT_FILE"] = Path.Combine(State, "cert.pem"),
        ["LANROMEX_LOGIN_URL"] = Origin,
    };

    /// <summary>The first printed line not taken yet that starts so, waited for half a minute at most.</summary>
    public string WaitFor(string start)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(50))
        {
            lock (printed)
            {
                var at = printed.FindIndex(line => line.StartsWith(start, StringComparison.Ordinal));
                if (at >= 0)
                {
                    var line = printed[at];
                    printed.RemoveAt(at);
                    return line;
                }
            }
        }

        throw new TimeoutException($"The servers printed no line starting '{start}'.");
    }

    /// <summary>The result frame the gateway sent for a command frame, as the relay printed it.</summary>
    public JsonElement Result(string id) =>
        JsonDocument.Parse(WaitFor($"result {{\"event\":\"result\",\"data\":{{\"id\":\"{id}\"")["result ".Length..]).RootElement.GetProperty("data");

    /// <summary>A line on the servers' standard input: a command frame for the link, or a close.</summary>
    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>A token the identity provider signs for the gateway's tenant and clients.</summary>
    public string Token(string sid, string upn, bool expired = false)
    {
        using var token = Process.Start(Start(["token", "--state", State, "--tenant", Machine.Tenant, "--audience", "11111111-1111-1111-1111-111111111111",
            "--azp", "22222222-2222-2222-2222-222222222222", "--sid", sid, "--upn", upn, .. expired ? ["--expired"] : Array.Empty<string>()]))!;
        var text = token.StandardOutput.ReadToEnd();
        token.WaitForExit();
        return text;
    }

    private static ProcessStartInfo Start(string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "lanromex-servers"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}
