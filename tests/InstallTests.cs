namespace Lanromex.Tests;

public sealed class InstallTests
{
    [Fact]
    public void InstallWritesTheSettingsStartsTheServiceAndRegistersTheUpdateTask()
    {
        using var machine = new Machine();

        var (exit, output) = machine.Run(machine.Install());

        Assert.Equal(0, exit);
        Assert.Contains(@"\\fs01.corp.example\team", File.ReadAllText(machine.Settings).Replace(@"\\", @"\"));
        Assert.Equal(["\"C:\\Program Files\\lorvibex\\lorvibex-gateway.exe\"", "running"], machine.Read("service.txt")!.Split('\n', StringSplitOptions.RemoveEmptyEntries)[..2]);
        Assert.NotNull(machine.Read("tasks/lorvibex On-Premises Gateway update.xml"));
        Assert.Contains(@"\\GW01\docs", output);
    }
}
