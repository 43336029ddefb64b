/*
 * Runs the gateway's update command against a machine with 1.0.0 installed, using a download
 * container kept in a folder under the machine root and named through LANROMEX_DOWNLOADS. Publish
 * writes a release manifest and a text package whose fields the package checks read. Each test
 * asserts the command's exit code and output, the attempt folder under updates, and whether the
 * installation task file was written. A later run reads the task's state file to report how an
 * installation ended.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanromex.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// A path relative to the machine root: update runs write its .xml, and a test writes its
    /// .state.
    /// </summary>
    private const string Task = "tasks/lorvibex On-Premises Gateway installation";

    /// <summary>An installed 1.0.0 whose download container, a folder of the machine, offers a package of the stand-in's format.</summary>
    private static Machine Installed()
    {
        var machine = new Machine();
        machine.Run(machine.Install());
        // Records 1.0.0 as the installed version that the update compares against.
        machine.Write("products.txt", "1.0.0 5");
        return machine;
    }

    /// <summary>
    /// Points the update command at the dl folder, under which Publish lays out
    /// downloads/gateway/&lt;version&gt;.
    /// </summary>
    private static Dictionary<string, string> Downloads(Machine machine) => new() { ["LANROMEX_DOWNLOADS"] = Path.Combine(machine.Root, "dl") };

    /// <summary>Publishes a release; the package is signed (its digest holds) unless <paramref name="tamper"/> changes it afterwards.</summary>
    private static void Publish(Machine machine, string version, string date, string? sha256 = null, string signer = "1.3.6.1.4.1.311.97.979459534.235188540.103261973.570605684", string tamper = "")
    {
        var folder = Directory.CreateDirectory(Path.Combine(machine.Root, "dl", "downloads", "gateway", version)).FullName;
        // The package is plain text: upgrade code, version, signer usages and timestamp count,
        // followed by a digest of exactly those lines. A matching digest is what counts as the
        // signature holding.
        var package = $"upgradeCode: 22DABB33-1758-4AAC-9F89-BF6F8A7DE344\nproductVersion: {version}\nsignerUsages: {signer}\ntimestamps: 1\n";
        package += $"digest: {Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(package)))}\n{tamper}";
        File.WriteAllText(Path.Combine(folder, "gateway.msi"), package);
        // The manifest sits one folder above the version folder, so each Publish replaces the
        // previous one. The size is the character count, which equals the byte count because the
        // text is ASCII.
        File.WriteAllText(Path.Combine(folder, "..", "release.json"),
            $$"""{ "version": "{{version}}", "date": "{{date}}", "msi": { "file": "gateway.msi", "size": {{package.Length}}, "sha256": "{{sha256 ?? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(package)))}}" } }""");
    }

    [Fact]
    public void ANewerVersionWhoseDayHasComeIsDownloadedCheckedAndHandedToTheInstallationTask()
    {
        using var machine = Installed();
        Publish(machine, "1.1.0", "2026-01-05");

        var (exit, output) = machine.Run(["update"], environment: Downloads(machine));

        Assert.Equal(0, exit);
        Assert.Contains("1.1.0 was downloaded and checked, and is handed to Windows Installer", output);
        // Each attempt gets its own folder under updates. Exactly one exists after one run, and it
        // holds an identical copy of the package.
        var attempt = Assert.Single(Directory.GetDirectories(Path.Combine(machine.Program, "updates")));
        Assert.Equal(File.ReadAllText(Path.Combine(machine.Root, "dl", "downloads", "gateway", "1.1.0", "gateway.msi")), File.ReadAllText(Path.Combine(attempt, "gateway.msi")));
        // The task runs Windows Installer on that copy, quietly and without a restart.
        Assert.Contains($"""<Arguments>/i "C:\Program Files\lorvibex\updates\{Path.GetFileName(attempt)}\gateway.msi" /qn /norestart</Arguments>""", machine.Read(Task + ".xml"));
    }

    [Fact]
    public void TheSameVersionOrOneBeforeItsRolloutDayIsNotDownloaded()
    {
        using var machine = Installed();
        Publish(machine, "1.0.0", "2026-01-05");
        // Publishing the installed version leaves nothing to do.
        var same = machine.Run(["update"], environment: Downloads(machine)).Output;
        Publish(machine, "1.1.0", "2026-12-25");
        // machine.json fixes the machine name and sets the current time to the day before the new
        // release. GW01's due moment falls three days after the release day, so this run only
        // announces the release.
        machine.Write("machine.json", """{ "name": "GW01", "now": "2026-12-24T10:00:00Z" }""");

        var early = machine.Run(["update"], environment: Downloads(machine)).Output;

        Assert.Contains("1.0.0 is installed, and the newest version is 1.0.0: nothing to do.", same);
        Assert.Contains("1.1.0 is out; this gateway takes it from 2026-12-28 00:00 UTC.", early);
        // Neither run downloads anything: there is no attempt folder and no task.
        Assert.False(Directory.Exists(Path.Combine(machine.Program, "updates")) && Directory.GetDirectories(Path.Combine(machine.Program, "updates")).Length > 0);
        Assert.Null(machine.Read(Task + ".xml"));
    }

    [Fact]
    public void APackageThatDoesNotMatchTheManifestOrItsSignatureIsRefused()
    {
        using var machine = Installed();

        // The manifest's sha256 differs from the package's real digest.
        Publish(machine, "1.1.0", "2026-01-05", sha256: new string('a', 64));
        var sha256 = machine.Run(["update"], environment: Downloads(machine));
        // The manifest matches, but the package changed after its digest, so the signature check
        // reports it invalid.
        Publish(machine, "1.1.0", "2026-01-05", tamper: "note: changed after signing\n");
        var tampered = machine.Run(["update"], environment: Downloads(machine));
        // Signed with a usage other than Publish's default, so not with the signing profile.
        Publish(machine, "1.1.0", "2026-01-05", signer: "1.3.6.1.5.5.7.3.3");
        var signer = machine.Run(["update"], environment: Downloads(machine));

        // Each refusal exits with 1 and writes no task.
        Assert.Equal((1, 1, 1), (sha256.Exit, tampered.Exit, signer.Exit));
        Assert.Contains("not the aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa the download host names.", sha256.Output);
        Assert.Contains("Windows does not call its signature valid (0x80096010).", tampered.Output);
        Assert.Contains("It is signed, but not with a certificate of lorvibex's signing profile.", signer.Output);
        Assert.Null(machine.Read(Task + ".xml"));
    }

    [Fact]
    public void ALaterRunReportsHowTheInstallationEnded()
    {
        using var machine = Installed();
        Publish(machine, "1.1.0", "2026-01-05");
        machine.Run(["update"], environment: Downloads(machine));
        // Writes the task's state as an ended installation, with 1603 as the installer's exit
        // code. The next run reports the failure and gives up 1.1.0 until a newer version is out.
        machine.Write(Task + ".state", "3 2026-12-25T14:33:00 1603");

        var (exit, output) = machine.Run(["update"], environment: Downloads(machine));

        Assert.Equal(0, exit);
        Assert.Contains("The installation of 1.1.0 failed (Windows Installer ended with 1603). 1.1.0 is given up until a newer version is out.", output);
        Assert.Contains("The installation of 1.1.0 failed", machine.Read("EventLog.txt"));
    }
}
