/*
 * Runs the gateway link as a hosted background task. It loads the stored credential and checks
 * that it belongs to the configured API. It then builds the HTTP transfer pieces and a
 * GatewayLink, and awaits the link until the host's stopping token fires. Every failure before
 * that point is written once to the Event Log and ends ExecuteAsync normally instead of throwing.
 * Status messages go through the nested Log, which writes under the same source as EventLogAudit.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Lanromex.Service;

/// <summary>Keeps the link to lorvibex for the life of the service.</summary>
/// <remarks>
/// A connection that works once is not a connection: the network changes under it, the server is updated, a laptop wakes up on
/// another link, and none of that can be special-cased away. So this never gives up, and it never gives up quietly - one thing
/// is written to the Event Log the first time the link is down, and one when it comes back, instead of a line on every retry.
/// An unenrolled gateway does not fail the service; it writes a note and stays running.
/// </remarks>
internal sealed class LinkService : BackgroundService
{
    private readonly LanromexSettings settings;
    private readonly Pipeline pipeline;
    private readonly ICredentialStore file;
    private readonly ILinkLog log;

    /// <summary>The credential store and the log are the start's: Windows's own, or the stand-ins elsewhere.</summary>
    public LinkService(LanromexSettings settings, Pipeline pipeline, ICredentialStore file, ILinkLog log)
    {
        this.settings = settings;
        this.pipeline = pipeline;
        this.file = file;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        GatewayCredential? credential;
        try
        {
            // A LanromexSettingsException carries a message meant for the administrator, about bad
            // permissions or an undecryptable file, and becomes CredentialUnusable; any other
            // exception, such as an I/O error, is reported together with the file's path.
            credential = file.Load();
        }
        catch (Exception ex)
        {
            // An unreadable credential file is something to be told about once, plainly - and it is not worth taking the service
            // down over, because the very next enrollment writes a new one.
            log.Problem(ex is LanromexSettingsException
                ? GatewayLink.CredentialUnusable(ex.Message, this.settings.Api)
                : GatewayLink.CredentialUnreadable(file.Path, ex.Message, this.settings.Api));
            return;
        }

        if (credential == null)
        {
            log.Note(GatewayLink.NotEnrolled);
            return;
        }

        if (!credential.IsFor(this.settings.Api))
        {
            // Stays running rather than failing: fixing the API address means reinstalling, and an administrator who did exactly
            // that should find a running service, not one that failed last time.
            log.Problem(GatewayLink.EnrolledElsewhere(credential, this.settings.Api));
            return;
        }

        // The infinite timeout switches off HttpClient's own per-request limit, so long uploads
        // and downloads are not cut short by it; the uploader and the downloader share this one
        // client.
        using var http = new HttpClient(ApiHttp.Handler()) { Timeout = Timeout.InfiniteTimeSpan };
        var runner = new CommandRunner(this.pipeline, new HttpUploader(http, credential), new HttpDownloader(http, credential, new SpoolFolder()), this.settings.Api);

        // The share list is sorted with a case-insensitive ordinal comparer, so it is reported in
        // the same order each time. Random.Shared.NextDouble and Task.Delay are passed in as
        // functions, so Backoff and GatewayLink take their randomness and their waits from
        // outside.
        await new GatewayLink(
            new WebSocketDialer(this.settings.Api),
            runner.RunAsync,
            credential,
            [.. this.settings.Allowlist.Shares.Select(share => share.ToString()).Order(System.StringComparer.OrdinalIgnoreCase)],
            [.. this.settings.DmsEndpoints.Select(WireEndpoint.From)],
            ThisBuild.Version,
            new Backoff(System.Random.Shared.NextDouble),
            log,
            Task.Delay).RunAsync(stoppingToken).ConfigureAwait(false);
    }

    /// <summary>What the link has to say, written once per change of mind rather than on every retry.</summary>
    internal sealed class Log : ILinkLog, System.IDisposable
    {
        /// <summary>
        /// The link's own ids set notes apart from problems for anyone filtering the Application log.
        /// </summary>
        private readonly EventLog log = new("Application") { Source = EventLogAudit.Source };

        public void Note(string message) => this.log.WriteEntry(message, EventLogEntryType.Information, GatewayLink.NoteEventId);

        public void Problem(string message) => this.log.WriteEntry(message, EventLogEntryType.Error, GatewayLink.ProblemEventId);

        public void Dispose() => this.log.Dispose();
    }
}
