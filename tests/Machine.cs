using System.Diagnostics;

namespace Lanromex.Tests;

/// <summary>A stand-in machine folder with the built gateway unpacked under its Program Files, run the way a person runs it.</summary>
internal sealed class Machine : IDisposable
{
    public const string Tenant = "7f8c1c2e-0000-4000-8000-000000000001";

    public const string Alice = "S-1-5-21-1000-2000-3000-1201";

    public Machine()
    {
        Directory.CreateDirectory(Program);
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory))
        {
            File.Copy(file, Path.Combine(Program, Path.GetFileName(file)));
        }

        Write("machine.json", """{ "name": "GW01", "dnsName": "gw01.corp.example", "productType": "ServerNT" }""");
        Write("groups.txt", "S-1-5-21-1000-2000-3000-1105 Gateway Users");
        // Alice's file access runs as nobody, so the trash's permission bits are hers.
        Write("accounts.txt", $"{Alice} alice@corp.example - S-1-5-21-1000-2000-3000-1105 65534\nS-1-5-21-1000-2000-3000-1202 bob@corp.example - -\n");
        // Alice may reach the shares' folders, and write to the team share; its trash she may write to and not list.
        File.SetUnixFileMode(Root, (UnixFileMode)0b111_101_101);
        Directory.CreateDirectory(Path.Combine(Root, "srv", "docs"));
        Directory.CreateDirectory(Path.Combine(Root, "srv", "team", "lorvibex-trash"));
        File.SetUnixFileMode(Path.Combine(Root, "srv", "team"), (UnixFileMode)0b111_111_111);
        File.SetUnixFileMode(Path.Combine(Root, "srv", "team", "lorvibex-trash"), (UnixFileMode)0b111_011_011);
    }

    /// <summary>The API the install names: the servers' stand-in's origin, where a test started it.</summary>
    public string Api { get; set; } = "https://localhost:8443";

    public string Root { get; } = Directory.CreateTempSubdirectory("lanromex-machine-").FullName;

    public string Program => Path.Combine(Root, "C", "Program Files", "lorvibex");

    public string Settings => Path.Combine(Program, "settings.json");

    /// <summary>The install arguments for this machine's two shares, the second writable.</summary>
    public string[] Install(params string[] more) =>
        ["install", "--tenant", Tenant, "--group", "Gateway Users", "--share", @"\\GW01\docs=" + Path.Combine(Root, "srv", "docs"),
         "--writable-share", @"\\fs01.corp.example\team=" + Path.Combine(Root, "srv", "team"), "--api-url", Api, .. more];

    public void Write(string name, string text) => File.WriteAllText(Path.Combine(Root, name), text);

    public string? Read(string name) => File.Exists(Path.Combine(Root, name)) ? File.ReadAllText(Path.Combine(Root, name)) : null;

    /// <summary>The Event Log stand-in's text once it holds this, waited for ten seconds at most.</summary>
    public string LogOnceItHolds(string text)
    {
        for (var waited = 0; waited < 100 && !(Read("EventLog.txt") ?? string.Empty).Contains(text, StringComparison.Ordinal); waited++)
        {
            Thread.Sleep(100);
        }

        return Read("EventLog.txt") ?? string.Empty;
    }

    public string Share(string share, string name) => Path.Combine(Root, "srv", share, name);

    public (int Exit, string Output) Run(string[] arguments, string input = "", IDictionary<string, string>? environment = null)
    {
        using var process = Process.Start(Start(arguments, environment))!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>The gateway with no command word: the service, in a console.</summary>
    public Process Serve(IDictionary<string, string> environment)
    {
        var process = Process.Start(Start([], environment))!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private ProcessStartInfo Start(string[] arguments, IDictionary<string, string>? environment)
    {
        var start = new ProcessStartInfo(Path.Combine(Program, "lorvibex-gateway"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        start.Environment["LANROMEX_MACHINE"] = Root;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }

        return start;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
