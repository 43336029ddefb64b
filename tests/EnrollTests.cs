namespace Lanromex.Tests;

public sealed class EnrollTests
{
    [Fact]
    public void EnrollStoresTheCredentialTheApiGaveAndRestartsTheService()
    {
        using var site = new Site();

        var (exit, output) = site.Machine.Run(["enroll"], $"{Servers.Gateway}.{Servers.Code}\n", site.Servers.Environment);

        Assert.Equal(0, exit);
        Assert.Contains("was restarted", output);
        var credential = site.Machine.Read("credential.txt")!.Split('\n');
        // credential.txt holds the gateway ID, the secret and the API origin, one per line.
        Assert.Equal([Servers.Gateway, site.Servers.Origin], [credential[0], credential[2]]);
        Assert.Equal($"{Servers.Gateway}.{credential[1]}", File.ReadAllText(Path.Combine(site.Servers.State, "bearers.txt")).Trim());
    }

    [Fact]
    public void AWrongOrEmptyCodeIsRefusedAndLeavesTheCredential()
    {
        using var site = new Site(enrolled: true);
        var credential = site.Machine.Read("credential.txt");

        var (used, usedOutput) = site.Machine.Run(["enroll"], $"{Servers.Gateway}.{Servers.Code}\n", site.Servers.Environment);
        var (empty, emptyOutput) = site.Machine.Run(["enroll"], "\n", site.Servers.Environment);

        Assert.Equal((1, 1), (used, empty));
        Assert.Contains("lorvibex did not take the code: This code is not valid, or it was used already.", usedOutput);
        Assert.Contains("That is not an enrollment code", emptyOutput);
        // Neither refusal may rewrite the stored credential.
        Assert.Equal(credential, site.Machine.Read("credential.txt"));
    }
}
