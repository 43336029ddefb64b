namespace Lanromex.Tests;

/// <summary>A machine with the gateway installed against the servers' stand-in, its DMS over a folder of the machine.</summary>
internal sealed class Site : IDisposable
{
    public Site(bool enrolled = false, params string[] servers)
    {
        Servers = new Servers(Machine, ["--dms", Machine.Share("dms", ""), "--dms-user", "alice:secret", "--downloads", Machine.Share("content", ""),
            "--token-file", Path.Combine(Machine.Root, "token.txt"), .. servers]);
        Machine.Api = Servers.Origin;
        Directory.CreateDirectory(Machine.Share("dms", "reports"));
        Directory.CreateDirectory(Machine.Share("content", ""));
        File.WriteAllText(Machine.Share("docs", "report.txt"), "Quarterly numbers: revenue up.\n");
        Machine.Run(Machine.Install("--writable-dms-endpoint", $"https://localhost:{Servers.Port + 1}/cmis/browser", "--dms-auth", "passthrough"));
        File.WriteAllText(Path.Combine(Machine.Root, "token.txt"), Token());
        if (enrolled)
        {
            Machine.Run(["enroll"], $"{Servers.Gateway}.{Servers.Code}\n", Servers.Environment);
        }
    }

    private System.Diagnostics.Process? gateway;

    public Machine Machine { get; } = new();

    public Servers Servers { get; }

    /// <summary>Alice's token, or another user's.</summary>
    public string Token(string sid = Machine.Alice, string upn = "alice@corp.example", bool expired = false) => Servers.Token(sid, upn, expired);

    /// <summary>lorvibex-gateway check with the words given and a token on standard input.</summary>
    public (int Exit, string Output) Check(string[] words, string? token = null) =>
        Machine.Run(["check", .. words], token ?? Token(), Servers.Environment);

    /// <summary>Starts the service, which dials the relay; the frames sent before it is there wait for it.</summary>
    public void Serve() => gateway = Machine.Serve(Servers.Environment);

    public void Dispose()
    {
        gateway?.Kill();
        gateway?.WaitForExit();
        Servers.Dispose();
        Machine.Dispose();
    }
}
