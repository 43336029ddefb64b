/*
 * Exercises the core's checks directly, with no process or network: DMS calls against two
 * configured endpoints, release manifests and package facts, version ordering and rollout timing,
 * retry pauses, ticket origins and enrollment codes. Each test asserts the refusal, reason text or
 * value that a single call returns, so a changed rule shows up as the first assertion that
 * differs.
 */
namespace Lanromex.Tests;

/// <summary>The rules the jobs rest on, through the core's own code.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Read-only endpoint on the default https port with passthrough authorization. The caller's
    /// own Authorization header is therefore required, and writing actions are refused here.
    /// </summary>
    private static readonly DmsEndpoint Readable = new(new Uri("https://dms.corp.example"), "/cmis/browser", DmsAuth.Passthrough, Writable: false);

    /// <summary>
    /// Writable endpoint on the explicit port 8444 using Negotiate. The assertions below show that
    /// it accepts a call with no authorization and refuses a caller-supplied Basic header.
    /// </summary>
    private static readonly DmsEndpoint Writable = new(new Uri("https://dms2.corp.example:8444"), "/cmis/browser", DmsAuth.Negotiate, Writable: true);

    /// <summary>
    /// Builds one call and checks it against both endpoints. The action may be null, the delivery
    /// callback only answers with an empty response, and the out value is discarded, so only the
    /// refusal matters; null means the call is relayed.
    /// </summary>
    private static Refusal? Dms(string url, string? action = null, string? authorization = "Basic YWxpY2U6c2VjcmV0", params FormField[] form) =>
        DmsRules.Check(new DmsCall(url, action!, form, null, authorization, (_, _) => Task.FromResult(new Delivered(0, string.Empty))), [Readable, Writable], out _);

    [Fact]
    public void ADmsCallIsRelayedOnlyWithinItsEndpointAndItsRules()
    {
        Assert.Null(Dms("https://dms.corp.example/cmis/browser/root/reports"));
        // Passing null authorization is what the Negotiate endpoint accepts, and the form field is
        // one that createFolder permits.
        Assert.Null(Dms("https://dms2.corp.example:8444/cmis/browser/root", "createFolder", null, new FormField("propertyId[0]", "cmis:name")));
        // Plain http is refused as malformed rather than merely not allowed, and so is a URL
        // carrying a user name.
        Assert.Equal(Refusal.UrlMalformed, Dms("http://dms.corp.example/cmis/browser/root"));
        Assert.Equal(Refusal.UrlMalformed, Dms("https://alice@dms.corp.example/cmis/browser/root"));
        // The host matches the readable endpoint, but port 8443 is not its 443, so no endpoint
        // owns the URL. The same refusal follows for a path outside /cmis/browser.
        Assert.Equal(Refusal.DmsNotAllowed, Dms("https://dms.corp.example:8443/cmis/browser/root"));
        Assert.Equal(Refusal.DmsNotAllowed, Dms("https://dms.corp.example/cmis/other/root"));
        // Dot segments are refused as malformed instead of being resolved, so a path cannot climb
        // out of the endpoint's root.
        Assert.Equal(Refusal.UrlMalformed, Dms("https://dms.corp.example/cmis/browser/../../admin"));
        // The action must come as its own argument; one placed in the query string is refused.
        Assert.Equal(Refusal.CmisActionGiven, Dms("https://dms.corp.example/cmis/browser/root?cmisaction=deleteTree"));
        Assert.Equal(Refusal.ActionNotAllowed, Dms("https://dms2.corp.example:8444/cmis/browser/root", "deleteObject", null));
        // createFolder is an allowed action, but the readable endpoint is not writable. On the
        // writable endpoint, deleteObject above is refused as an action.
        Assert.Equal(Refusal.DmsNotWritable, Dms("https://dms.corp.example/cmis/browser/root", "createFolder"));
        Assert.Equal(Refusal.FormFieldNotAllowed, Dms("https://dms2.corp.example:8444/cmis/browser/root", "createFolder", null, new FormField("addACEPrincipal[0]", "everyone")));
        // Form fields sent with no action make the request malformed.
        Assert.Equal(Refusal.RequestMalformed, Dms("https://dms.corp.example/cmis/browser/root", null, "Basic x", new FormField("propertyId[0]", "cmis:name")));
        // Passthrough needs an Authorization header, while the Negotiate endpoint refuses the
        // default Basic header in the next assertion.
        Assert.Equal(Refusal.AuthorizationMissing, Dms("https://dms.corp.example/cmis/browser/root", authorization: null));
        Assert.Equal(Refusal.AuthorizationNotAllowed, Dms("https://dms2.corp.example:8444/cmis/browser/root"));
    }

    [Fact]
    public void TheReleaseManifestAndThePackageMustHoldBeforeAnInstall()
    {
        // The manifest check looks only at form here: any 64 lower-case hex digits pass.
        const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        // Fills one JSON template with each field's raw JSON, so a test can swap a number for a
        // quoted string. It returns the parse reason, which is null when the manifest holds.
        static string? Manifest(string version = "1.1.0", string file = "\"g.msi\"", string size = "100", string sha = Sha) =>
            ReleaseManifest.Parse($"{{\"version\":\"{version}\",\"date\":\"2026-12-01\",\"msi\":{{\"file\":{file},\"size\":{size},\"sha256\":\"{sha}\"}}}}").Reason;
        // Both parses succeed and their return values are ignored. Only the out versions are used:
        // named as the manifest's version, installed as the current one.
        GatewayVersion.TryParse("1.1.0", out var named);
        GatewayVersion.TryParse("1.0.0", out var installed);
        var upgradeCode = PackageDownload.UpgradeCode.ToString();

        Assert.Null(Manifest());
        Assert.Equal("its version is not major.minor.patch", Manifest(version: "1.1"));
        Assert.Equal("the package's file name is not a plain name", Manifest(file: "\"../g.msi\""));
        Assert.StartsWith("the package's size is not", Manifest(size: "\"100\""));
        Assert.Equal("the package's sha256 is not 64 lower-case hex digits", Manifest(sha: Sha.ToUpperInvariant()));
        // A package passes when its upgrade code is the product's, its version equals the named
        // one, and that version exceeds the installed one. Each following assertion breaks one of
        // these.
        Assert.Null(PackageDownload.Package(new PackageFacts(upgradeCode, "1.1.0"), named, installed));
        Assert.StartsWith("It is not a package of the lorvibex On-Premises Gateway", PackageDownload.Package(new PackageFacts(Guid.NewGuid().ToString(), "1.1.0"), named, installed));
        Assert.StartsWith("Its version is 1.2.0, not the 1.1.0", PackageDownload.Package(new PackageFacts(upgradeCode, "1.2.0"), named, installed));
        // With installed equal to named, an equal version is not higher, so reinstalling the same
        // version is refused.
        Assert.StartsWith("Its version 1.1.0 is not higher", PackageDownload.Package(new PackageFacts(upgradeCode, "1.1.0"), named, named));
        // The facts carry the profile usage with zeros elsewhere, and the reason reported is the
        // missing timestamp.
        Assert.Equal("It is signed without a timestamp.", PackageDownload.Signature(new SignatureFacts(0, [PackageDownload.LorvibexProfileUsage], 0)));
    }

    [Fact]
    public void VersionsCompareByTheirNumbersAndTheRolloutWaitsUpToThreeDays()
    {
        // Using & instead of && makes both parses run, so both out variables are definitely
        // assigned for the comparison.
        Assert.True(GatewayVersion.TryParse("1.10.0", out var ten) & GatewayVersion.TryParse("1.9.0", out var nine));
        // Components compare as numbers: 10 > 9, although "1.10.0" sorts before "1.9.0" as text.
        Assert.True(ten > nine);
        // A leading zero in a component makes the version invalid.
        Assert.False(GatewayVersion.TryParse("1.01.0", out _));
        // The due moment lies between midnight UTC of the release day and three days later,
        // inclusive. It is the same for a machine name in any letter case.
        var due = Rollout.Due(new DateOnly(2026, 12, 1), "GW01");
        Assert.InRange(due, new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 12, 4, 0, 0, 0, TimeSpan.Zero));
        Assert.Equal(due, Rollout.Due(new DateOnly(2026, 12, 1), "gw01"));
    }

    [Fact]
    public void TheBackoffDoublesUpToFiveMinutesAndStartsOverOnReset()
    {
        // The random source is fixed at 0.5, at which the pauses come out as exact doublings.
        var backoff = new Backoff(() => 0.5);

        // Eleven pauses: 1 s doubled each time up to 256 s. The next doubling, 512, exceeds the
        // cap, so the last two pauses are 300 s.
        var pauses = Enumerable.Range(0, 11).Select(_ => backoff.Next().TotalSeconds).ToList();
        backoff.Reset();

        Assert.Equal([1, 2, 4, 8, 16, 32, 64, 128, 256, 300, 300], pauses);
        // After Reset the sequence starts again at 1 s.
        Assert.Equal(1, backoff.Next().TotalSeconds);
    }

    [Fact]
    public void AnUploadOrDownloadTicketMustLieAtTheApisOrigin()
    {
        var api = new Uri("https://api.lorvibex.example");

        // Only the API's exact origin counts. Another scheme, another port, a host that merely
        // starts with the API's name, or a user name in the URL are all refused.
        Assert.True(CommandRunner.IsAt(api, "https://api.lorvibex.example/upload"));
        Assert.False(CommandRunner.IsAt(api, "http://api.lorvibex.example/upload"));
        Assert.False(CommandRunner.IsAt(api, "https://api.lorvibex.example:8443/upload"));
        Assert.False(CommandRunner.IsAt(api, "https://api.lorvibex.example.evil.example/upload"));
        Assert.False(CommandRunner.IsAt(api, "https://user@api.lorvibex.example/upload"));
    }

    [Fact]
    public void AnEnrollmentCodeIsAGatewayIdADotAndTheCode()
    {
        // Surrounding spaces and a trailing carriage return are trimmed, and the text splits at
        // its single dot into gateway id and code.
        Assert.True(Enroller.TryCode(" 9d2f6a1e-0000-4000-8000-000000000001.7G4K-9QX2\r", out var id, out var code));
        Assert.Equal(("9d2f6a1e-0000-4000-8000-000000000001", "7G4K-9QX2"), (id, code));
        // More than one dot is refused, as is an id that is not a GUID.
        Assert.False(Enroller.TryCode("9d2f6a1e-0000-4000-8000-000000000001.a.b", out _, out _));
        Assert.False(Enroller.TryCode("gateway.7G4K-9QX2", out _, out _));
    }
}
