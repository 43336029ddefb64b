namespace Lanromex.Tests;

public sealed class InstallTests
{
    [Fact]
    public void InstallWritesTheSettingsStartsTheServiceAndRegistersTheUpdateTask()
    {
        using var machine = new Machine();
        // Each row is a computer's name, SID and DNS name followed by more fields; dns.txt
        // resolves fs02's name to itself.
        machine.Write("computers.txt", "GW01 S-1-5-21-1000-2000-3000-2001 gw01.corp.example 4096 - -\nFS02 S-1-5-21-1000-2000-3000-2003 fs02.corp.example 4096 - -");
        machine.Write("dns.txt", "fs02.corp.example fs02.corp.example");

        var (exit, output) = machine.Run(machine.Install("--share", @"\\fs02.corp.example\projects", "--dms-endpoint", "https://dms.corp.example/cmis/browser"));

        Assert.Equal(0, exit);
        Assert.Contains("https://dms.corp.example/cmis/browser", File.ReadAllText(machine.Settings));
        // The first two lines of service.txt are the service's quoted image path in Windows form
        // and its state.
        Assert.Equal(["\"C:\\Program Files\\lorvibex\\lorvibex-gateway.exe\"", "running"], machine.Read("service.txt")!.Split('\n', StringSplitOptions.RemoveEmptyEntries)[..2]);
        Assert.NotNull(machine.Read("tasks/lorvibex On-Premises Gateway update.xml"));
        Assert.Contains(@"\\GW01\docs", output);
        // fs02 has no delegation to GW01, so install warns and names fs02's SID.
        Assert.Contains("No delegation from fs02.corp.example to this machine was found.", output);
        Assert.Contains("'S-1-5-21-1000-2000-3000-2003'", output);
    }

    [Fact]
    public void ASecondInstallWithoutOverwriteAndWrongArgumentsChangeNothing()
    {
        using var machine = new Machine();
        // The first install succeeds, so the second one below finds settings already there.
        machine.Run(machine.Install());
        var settings = File.ReadAllText(machine.Settings);

        var (again, againOutput) = machine.Run(machine.Install("--dms-endpoint", "https://dms.corp.example/cmis/browser"));
        // One wrong run reports all three faults together: a server with no share name, the
        // missing --group and a tenant that is not a GUID.
        var (wrong, wrongOutput) = machine.Run(["install", "--tenant", "not-a-guid", "--share", @"\\GW01", "--overwrite"]);

        Assert.Equal((1, 1), (again, wrong));
        Assert.Contains("add --overwrite to replace it. Nothing was changed.", againOutput);
        Assert.Contains(@"--share '\\GW01' is not a share", wrongOutput);
        Assert.Contains("--group is missing", wrongOutput);
        Assert.Contains("--tenant 'not-a-guid' is not an ID", wrongOutput);
        // Neither failed run may change the settings written by the first install.
        Assert.Equal(settings, File.ReadAllText(machine.Settings));
    }

    [Fact]
    public void NoAutoUpdateRegistersNoTask()
    {
        using var machine = new Machine();

        machine.Run(machine.Install("--no-auto-update"));

        Assert.Null(machine.Read("tasks/lorvibex On-Premises Gateway update.xml"));
        Assert.NotNull(machine.Read("service.txt"));
    }

    [Fact]
    public void UninstallRemovesTheServiceAndTasksAndSaysWhatStays()
    {
        using var machine = new Machine();
        // --from-installer makes install record rollback.json; uninstall must remove that record
        // too.
        machine.Run(machine.Install("--from-installer"));

        var (exit, output) = machine.Run(["uninstall"]);

        Assert.Equal(0, exit);
        Assert.Null(machine.Read("service.txt"));
        // Uninstall removes every task file but leaves the tasks folder itself.
        Assert.Empty(Directory.GetFiles(Path.Combine(machine.Root, "tasks")));
        Assert.False(File.Exists(Path.Combine(machine.Program, "rollback.json")));
        Assert.Contains(@"The gateway's files in C:\Program Files\lorvibex, settings file included.", output);
    }

    [Fact]
    public void RollbackUndoesWhatTheFailedPackageInstallRecorded()
    {
        using var machine = new Machine();
        machine.Run(machine.Install("--from-installer"));
        Assert.True(File.Exists(Path.Combine(machine.Program, "rollback.json")));

        var (exit, output) = machine.Run(["rollback"]);

        Assert.Equal(0, exit);
        Assert.Null(machine.Read("service.txt"));
        Assert.Null(machine.Read("tasks/lorvibex On-Premises Gateway update.xml"));
        Assert.False(File.Exists(Path.Combine(machine.Program, "rollback.json")));
        // Rollback removes the service and the task, but the settings file stays.
        Assert.True(File.Exists(machine.Settings));
        // A second rollback finds no record left and says so.
        Assert.Contains("Nothing to take back", machine.Run(["rollback"]).Output);
        Assert.Contains("Removed the task", output);
    }

    [Fact]
    public void AWrongCommandWordPrintsTheUsage()
    {
        using var machine = new Machine();

        var (exit, output) = machine.Run(["instal"]);

        // A command word that is not known exits with 2 and prints the usage.
        Assert.Equal(2, exit);
        Assert.Contains("Usage: lorvibex-gateway <command>", output);
    }
}
