/*
 * Drives the installed gateway service end to end. Each test builds a Site, starts the service
 * with Serve, writes JSON command frames to the relay's standard input through Send, and waits for
 * the relay's printed hello, upload and result lines. Results are matched by frame id, so the
 * waits need not follow the order of the sends. Side effects are checked in the machine's share
 * folders and in EventLog.txt, where changes are audited.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanromex.Tests;

public sealed class ServiceTests
{
    /// <summary>
    /// Serializes an anonymous object as a one-line frame; its property names become the frame's
    /// field names.
    /// </summary>
    private static void Send(Site site, object frame) => site.Servers.Send(JsonSerializer.Serialize(frame));

    [Fact]
    public void TheServiceSaysHelloAndAnswersEachCommandFrame()
    {
        // The extra relay arguments make it report the team share as already served by another
        // gateway of the tenant.
        using var site = new Site(enrolled: true, "--refuse", @"\\fs01.corp.example\team");

        site.Serve();
        // A list without a path answers with the share roots.
        Send(site, new { id = "1", command = "list" });
        // The expired token makes this list come back as not_accessible.
        Send(site, new { id = "2", command = "list", path = @"\\GW01\docs", token = site.Token(expired: true) });

        var hello = site.Servers.WaitFor("hello ");
        Assert.Contains(JsonSerializer.Serialize(new[] { @"\\fs01.corp.example\team", @"\\GW01\docs" }), hello);
        // The hello carries the writable DMS endpoint that Site installed, one port above the
        // relay's.
        Assert.Contains($"https://localhost:{site.Servers.Port + 1}/cmis/browser", hello);
        Assert.Equal([@"\\fs01.corp.example\team", @"\\GW01\docs"], site.Servers.Result("1").GetProperty("entries").EnumerateArray().Select(entry => entry.GetProperty("path").GetString()));
        Assert.Equal("not_accessible", site.Servers.Result("2").GetProperty("outcome").GetString());
        // The reported share still appears in the hello and in the list; the conflict is written
        // to the log.
        Assert.Contains(@"Another gateway of this tenant already serves \\fs01.corp.example\team", site.Machine.LogOnceItHolds("Another gateway"));
    }

    [Fact]
    public void AFileReadReachesTheUploadTicketWithItsSizeAndSha256()
    {
        using var site = new Site(enrolled: true);
        site.Serve();
        // This is the hash the relay should see after upload. The file Site writes is 31 bytes:
        // "Quarterly numbers: revenue up." plus a newline.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(site.Machine.Share("docs", "report.txt"))));

        Send(site, new { id = "read-1", command = "read", path = @"\\GW01\docs\report.txt" });

        // The upload line and the result frame carry the same size and digest.
        Assert.Equal($"upload read-1: 31 bytes, sha256 {sha256}", site.Servers.WaitFor("upload read-1"));
        var result = site.Servers.Result("read-1");
        Assert.Equal(("file", 31, sha256), (result.GetProperty("outcome").GetString(), result.GetProperty("size").GetInt64(), result.GetProperty("sha256").GetString()));
    }

    [Fact]
    public void ASearchFindsFilesByTheirWordsAndAFindByTheirNames()
    {
        using var site = new Site(enrolled: true);
        // A search looks at contents, so only report.txt matches "revenue". A find looks at names,
        // so only notes.txt matches "notes".
        File.WriteAllText(site.Machine.Share("docs", "notes.txt"), "Nothing about money.");
        site.Serve();

        Send(site, new { id = "s", command = "search", path = @"\\GW01\docs", query = "revenue" });
        Send(site, new { id = "f", command = "find", path = @"\\GW01\docs", query = "notes" });

        Assert.Equal([@"\\GW01\docs\report.txt"], site.Servers.Result("s").GetProperty("entries").EnumerateArray().Select(entry => entry.GetProperty("path").GetString()));
        Assert.Equal([@"\\GW01\docs\notes.txt"], site.Servers.Result("f").GetProperty("entries").EnumerateArray().Select(entry => entry.GetProperty("path").GetString()));
    }

    [Fact]
    public void ChangesAreAuditedBeforeAndAfterAndRefusedOutsideAWritableShare()
    {
        using var site = new Site(enrolled: true);
        File.WriteAllText(site.Machine.Share("team", "draft.txt"), "draft");
        site.Serve();

        // Each change waits for its result before the next is sent, because the move needs the
        // folder from mkdir and the delete needs the moved file.
        Send(site, new { id = "m1", command = "mkdir", path = @"\\fs01.corp.example\team\plans" });
        Assert.Equal("done", site.Servers.Result("m1").GetProperty("outcome").GetString());
        Send(site, new { id = "m2", command = "move", path = @"\\fs01.corp.example\team\draft.txt", to = @"\\fs01.corp.example\team\plans\draft.txt" });
        Assert.Equal("done", site.Servers.Result("m2").GetProperty("outcome").GetString());
        Send(site, new { id = "m3", command = "delete", path = @"\\fs01.corp.example\team\plans\draft.txt" });
        var trashed = site.Servers.Result("m3");
        Send(site, new { id = "m4", command = "mkdir", path = @"\\GW01\docs\plans" });

        // Delete moves the file into a trash folder at the share root, and the result names the
        // file's new path.
        Assert.StartsWith(@"\\fs01.corp.example\team\lorvibex-trash\", trashed.GetProperty("path").GetString());
        // Trashed names carry a 21-character prefix before the original file name.
        Assert.Equal(["draft.txt"], Directory.GetFiles(site.Machine.Share("team", "lorvibex-trash")).Select(file => Path.GetFileName(file)[21..]));
        Assert.Empty(Directory.GetFileSystemEntries(site.Machine.Share("team", "plans")));
        // docs is not a writable share, so mkdir there is refused and logged with
        // ShareNotWritable.
        Assert.Equal("not_accessible", site.Servers.Result("m4").GetProperty("outcome").GetString());
        var log = site.Machine.Read("EventLog.txt")!;
        foreach (var (id, command) in new[] { ("m1", "mkdir"), ("m2", "move"), ("m3", "delete") })
        {
            // Log entries are separated by blank lines. An entry belongs to a request when one of
            // its lines is exactly "Request: <id>". Each change must have exactly two such
            // entries, with the before entry first.
            var entries = log.Split("\n\n").Where(entry => entry.Split('\n').Contains($"Request: {id}")).ToList();
            Assert.Equal(2, entries.Count);
            Assert.Contains($"change about to be made\nCommand: {command}\n", entries[0]);
            Assert.Contains($"change made\nCommand: {command}\n", entries[1]);
        }

        Assert.Contains("Reason: ShareNotWritable", log);
    }

    [Fact]
    public void ADmsCallIsRelayedWithContentFromItsDownloadTicket()
    {
        using var site = new Site(enrolled: true);
        File.WriteAllText(site.Machine.Share("content", "ticket-7"), "Q4 figures");
        site.Serve();
        // The DMS answers one port above the relay and keeps its documents in the machine's dms
        // share, which is where reports/q4.txt appears.
        var dms = $"https://localhost:{site.Servers.Port + 1}/cmis/browser/root/reports";
        var login = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:secret"));

        // The content is not inside the frame. Its download field names a ticket that the relay
        // serves from the content share, where ticket-7 was just written.
        Send(site, new
        {
            id = "c1", command = "cmis", url = dms, action = "createDocument", authorization = login,
            form = new[] { new { name = "propertyId[0]", value = "cmis:objectTypeId" }, new { name = "propertyValue[0]", value = "cmis:document" },
                new { name = "propertyId[1]", value = "cmis:name" }, new { name = "propertyValue[1]", value = "q4.txt" } },
            content = new { name = "q4.txt", mimeType = "text/plain", download = "ticket-7" },
        });
        var created = site.Servers.Result("c1");
        // The gateway does not refuse a wrong password; the DMS's 401 comes back as the result's
        // status.
        Send(site, new { id = "c2", command = "cmis", url = dms, authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:wrong")) });

        Assert.Equal(201, created.GetProperty("status").GetInt32());
        Assert.Equal("Q4 figures", File.ReadAllText(site.Machine.Share("dms", "reports/q4.txt")));
        Assert.StartsWith("upload c1: ", site.Servers.WaitFor("upload c1"));
        Assert.Equal(401, site.Servers.Result("c2").GetProperty("status").GetInt32());
    }

    [Fact]
    public void TheLinkRedialsAfterADropAndWritesTheNoteOfEachCloseCode()
    {
        using var site = new Site(enrolled: true);
        site.Serve();

        site.Servers.WaitFor("hello ");
        // Close code 1000 ends the link and the service dials again, which produces a second
        // hello. Close 4002 carries the lowest version the relay accepts.
        site.Servers.Send("close 1000");
        site.Servers.WaitFor("hello ");
        site.Servers.Send("close 4002 1.4.0");
        // Waits until the log holds the version note; together with the earlier note, this shows
        // that both close codes were written.
        var log = site.Machine.LogOnceItHolds("lorvibex accepts this gateway from version 1.4.0 on");

        Assert.Contains("The connection to lorvibex ended. The next attempt is in", log);
        Assert.Contains("lorvibex accepts this gateway from version 1.4.0 on, and this one is 1.0.0", log);
    }

    [Fact]
    public void ACredentialTheRelayRefusesGetsTheNoteOf4001()
    {
        using var site = new Site();
        // The credential is written by hand with a wrong secret, so the relay refuses the link.
        // The service then logs the refusal with the relay's host, port and gateway id.
        site.Machine.Write("credential.txt", $"{Servers.Gateway}\nnot-the-secret\n{site.Servers.Origin}");
        site.Serve();

        site.Servers.WaitFor("link refused");

        Assert.Contains($"localhost:{site.Servers.Port} refused this gateway's credential (gateway {Servers.Gateway})", site.Machine.LogOnceItHolds("refused this gateway's credential"));
    }
}
