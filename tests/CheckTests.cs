namespace Lanromex.Tests;

public sealed class CheckTests
{
    [Fact]
    public void CheckListsTheSharesWithAUsersToken()
    {
        using var site = new Site();

        var (exit, output) = site.Check(["list"]);

        Assert.Equal(0, exit);
        Assert.StartsWith("served\n    <folder>  \\\\fs01.corp.example\\team\n    <folder>  \\\\GW01\\docs\n", output);
    }

    [Fact]
    public void CheckPrintsWhatAFolderAFileAndASearchHold()
    {
        using var site = new Site();

        var folder = site.Check(["list", @"\\GW01\docs"]).Output;
        var file = site.Check(["read", @"\\GW01\docs\report.txt"]).Output;
        var search = site.Check(["search", @"\\GW01\docs", "revenue"]).Output;
        var missed = site.Check(["search", @"\\GW01\docs", "losses"]).Output;

        Assert.Contains(@"31  \\GW01\docs\report.txt", folder);
        Assert.Contains("size: 31 bytes", file);
        Assert.Contains("sha256: " + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(site.Machine.Share("docs", "report.txt")))), file);
        Assert.Contains(@"\\GW01\docs\report.txt", search);
        Assert.DoesNotContain("report.txt", missed);
    }

    [Fact]
    public void TheRulesRefuseTokensAccountsAndPaths()
    {
        using var site = new Site();
        site.Machine.Write("accounts.txt", string.Join('\n',
            $"{Machine.Alice} alice@corp.example - S-1-5-21-1000-2000-3000-1105",
            "S-1-5-21-1000-2000-3000-1202 bob@corp.example - -",
            "S-1-5-21-1000-2000-3000-1203 carol@corp.example disabled S-1-5-21-1000-2000-3000-1105",
            "S-1-5-21-1000-2000-3000-1204 dave@corp.example notdelegated S-1-5-21-1000-2000-3000-1105",
            "S-1-5-21-1000-2000-3000-1205 erin@corp.example admin S-1-5-21-1000-2000-3000-1105"));

        string Refusal(string[] words, string? token = null) => site.Check(words, token).Output.Split('\n')[0];

        Assert.Equal("refused: TokenInvalid", Refusal(["list"], site.Token(expired: true)));
        Assert.Equal("refused: TokenInvalid", Refusal(["list"], "not a token"));
        Assert.Equal("refused: NotInAccessGroup", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1202", "bob@corp.example")));
        Assert.Equal("refused: AccountDisabled", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1203", "carol@corp.example")));
        Assert.Equal("refused: AccountNotDelegable", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1204", "dave@corp.example")));
        Assert.Equal("refused: AccountPrivileged", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1205", "erin@corp.example")));
        Assert.Equal("refused: AccountUnknown", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1299", "zoe@corp.example")));
        Assert.Equal("refused: UpnMismatch", Refusal(["list"], site.Token(Machine.Alice, "bob@corp.example")));
        Assert.Equal("refused: PathMalformed", Refusal(["list", @"\\GW01\docs\..\..\etc"]));
        Assert.Equal("refused: ShareNotAllowed", Refusal(["list", @"\\GW01\private"]));
        Assert.Equal("refused: ShareNotWritable", Refusal(["mkdir", @"\\GW01\docs\plans"]));
    }
}
