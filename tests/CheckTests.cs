/*
 * Runs the gateway's check command through a Site and asserts on its exit code and printed output.
 * The first two tests cover how listing, reading and searching the shares print. The last two read
 * only the first output line (the second in one case) to see which refusal reason the rules name
 * for tokens, accounts, paths and changes. Each test makes its own Site and disposes it at the
 * end.
 */
namespace Lanromex.Tests;

public sealed class CheckTests
{
    [Fact]
    public void CheckListsTheSharesWithAUsersToken()
    {
        using var site = new Site();

        var (exit, output) = site.Check(["list"]);

        Assert.Equal(0, exit);
        // StartsWith pins the header line and the order the two shares print in: fs01's team share
        // before GW01's docs share.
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

        // A folder listing prints each entry's size in bytes, then its full UNC path.
        Assert.Contains(@"31  \\GW01\docs\report.txt", folder);
        Assert.Contains("size: 31 bytes", file);
        // The hash is taken from the file on disk, so this check holds whatever text report.txt
        // was given.
        Assert.Contains("sha256: " + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(site.Machine.Share("docs", "report.txt")))), file);
        Assert.Contains(@"\\GW01\docs\report.txt", search);
        // A search term the file does not contain must leave the file out of the result.
        Assert.DoesNotContain("report.txt", missed);
    }

    [Fact]
    public void TheRulesRefuseTokensAccountsAndPaths()
    {
        using var site = new Site();
        // Each row is a SID, a UPN, a flag word ("-" for none) and a group list. Carol, dave and
        // erin are all in group 1105, so their refusals come from the flag, while bob is in no
        // group.
        site.Machine.Write("accounts.txt", string.Join('\n',
            $"{Machine.Alice} alice@corp.example - S-1-5-21-1000-2000-3000-1105",
            "S-1-5-21-1000-2000-3000-1202 bob@corp.example - -",
            "S-1-5-21-1000-2000-3000-1203 carol@corp.example disabled S-1-5-21-1000-2000-3000-1105",
            "S-1-5-21-1000-2000-3000-1204 dave@corp.example notdelegated S-1-5-21-1000-2000-3000-1105",
            "S-1-5-21-1000-2000-3000-1205 erin@corp.example admin S-1-5-21-1000-2000-3000-1105"));

        // Only the first output line is kept; it carries the refusal reason.
        string Refusal(string[] words, string? token = null) => site.Check(words, token).Output.Split('\n')[0];

        Assert.Equal("refused: TokenInvalid", Refusal(["list"], site.Token(expired: true)));
        Assert.Equal("refused: TokenInvalid", Refusal(["list"], "not a token"));
        Assert.Equal("refused: NotInAccessGroup", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1202", "bob@corp.example")));
        Assert.Equal("refused: AccountDisabled", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1203", "carol@corp.example")));
        Assert.Equal("refused: AccountNotDelegable", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1204", "dave@corp.example")));
        Assert.Equal("refused: AccountPrivileged", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1205", "erin@corp.example")));
        // SID 1299 has no row in accounts.txt.
        Assert.Equal("refused: AccountUnknown", Refusal(["list"], site.Token("S-1-5-21-1000-2000-3000-1299", "zoe@corp.example")));
        // Alice's SID with bob's UPN: both are known accounts, but they do not match each other.
        Assert.Equal("refused: UpnMismatch", Refusal(["list"], site.Token(Machine.Alice, "bob@corp.example")));
        Assert.Equal("refused: PathMalformed", Refusal(["list", @"\\GW01\docs\..\..\etc"]));
        Assert.Equal("refused: ShareNotAllowed", Refusal(["list", @"\\GW01\private"]));
        // The docs share was installed through --share, not --writable-share, so mkdir there is
        // refused.
        Assert.Equal("refused: ShareNotWritable", Refusal(["mkdir", @"\\GW01\docs\plans"]));
    }

    [Fact]
    public void TheRulesOfChangesKeepShareRootsSharesAndTheTrashWhereTheyAre()
    {
        using var site = new Site();
        Directory.CreateDirectory(site.Machine.Share("team", "plans"));
        File.WriteAllText(site.Machine.Share("team", "draft.txt"), "draft");

        string Answer(params string[] words) => site.Check(words).Output.Split('\n')[0];

        // Each change that would move a share root, cross shares or enter the trash is refused
        // before anything is touched.
        Assert.Equal("refused: ShareRoot", Answer("delete", @"\\fs01.corp.example\team"));
        Assert.Equal("refused: OtherShare", Answer("move", @"\\fs01.corp.example\team\draft.txt", @"\\GW01\docs\draft.txt"));
        Assert.Equal("refused: IntoItself", Answer("move", @"\\fs01.corp.example\team\plans", @"\\fs01.corp.example\team\plans\2027"));
        Assert.Equal("refused: InTrash", Answer("list", @"\\fs01.corp.example\team\lorvibex-trash"));
        // The target plans already exists as a folder, so the move does not go into it.
        Assert.Equal("refused: the name is taken", Answer("move", @"\\fs01.corp.example\team\draft.txt", @"\\fs01.corp.example\team\plans"));
        // A mkdir of a folder that already exists is answered on the second output line, not
        // refused.
        Assert.Equal("already so: \\\\fs01.corp.example\\team\\plans", site.Check(["mkdir", @"\\fs01.corp.example\team\plans"]).Output.Split('\n')[1]);
        // A plain Delete works here because the trash folder is still empty.
        Directory.Delete(site.Machine.Share("team", "lorvibex-trash"));
        Assert.Equal("refused: TrashMissing", Answer("delete", @"\\fs01.corp.example\team\draft.txt"));
        // The refused delete must leave the file in place.
        Assert.True(File.Exists(site.Machine.Share("team", "draft.txt")));
    }
}
