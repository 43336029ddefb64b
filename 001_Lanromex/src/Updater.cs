using System.Globalization;

namespace Lanromex;



public sealed record TaskFacts(string Definition, int State, DateTime LastRun, int LastResult);



public sealed record SignatureFacts(
    int TrustResult,
    IReadOnlyList<string> SignerUsages,
    int TimestampCount);



public sealed record PackageFacts(
    string UpgradeCode,
    string ProductVersion);



public sealed record RelatedProduct(string Version, int State)
{
    private const int Installed = 5;

    /// <summary>
    /// Keeps only products in the Installed state, in their given order.
    /// </summary>
    public static IReadOnlyList<string> InstalledVersions(
        IEnumerable<RelatedProduct> products) =>
        new List<string>(products
            .Where(product => product.State == Installed)
            .Select(product => product.Version));
}



/// <summary>
/// Runs one update pass: checks rights and the program folder, looks back at a previous handover,
/// then fetches, checks and schedules a newer release.
/// </summary>
public sealed class Updater
{
    private readonly IMachine machine;

    private readonly IUpdateMachine updates;

    private readonly IUpdateLog log;

    private readonly TextWriter output;

    public const int NoteEventId = 1300;

    public const int ProblemEventId = 1301;

    public const int MaxTries = 5;

    private const int ServiceStopped = 1;

    private const int ServiceRunning = 4;

    /// <summary>
    /// How long after this update's run the handed-over installation may start.
    /// </summary>
    public static readonly TimeSpan HandOverDelay = TimeSpan.FromMinutes(1);

    private readonly UpdateFolder folder;

    public Updater(
        IMachine machine,
        IUpdateMachine updates,
        IUpdateLog log,
        TextWriter output)
    {
        this.machine = machine;
        this.updates = updates;
        this.log = log;
        this.output = output;
        this.folder = new UpdateFolder(this.machine, this.updates, this.output);
    }

    /// <summary>
    /// One update: downloads what is missing, checks it, and hands it over. The
    /// code is 1 when the update could not go on.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        // Checked before anything is written, so a refused run leaves the machine as it was.
        if (!this.machine.IsElevated)
        {
            this.output.WriteLine(
                "Updating needs administrator rights: run this from an elevated prompt (Run as administrator). Nothing was changed.");
            return 1;
        }

        try
        {
            // Any exception, cancellation included, is logged as a problem and gives code 1.
            return await this.RunElevatedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            this.Problem("The update stopped: " + e.Message);
            return 1;
        }
    }

    private async Task<int> RunElevatedAsync(CancellationToken cancellationToken)
    {
        var installed = this.Installed();
        if (installed is null)
        {
            return 1;
        }

        var complaint = ProgramFolderRule.Problem(this.machine, "update");
        if (complaint is not null)
        {
            this.Problem(complaint + " Nothing was updated.");
            return 1;
        }

        // No registered service is allowed; a service running another program's executable stops
        // the update.
        var registered = this.machine.RegisteredService();
        if (registered is not null
            && !Installer.RunsProgram(registered, Installer.ProgramPath(this.machine)))
        {
            this.Problem(
                $"The service 'lorvibex On-Premises Gateway' runs {registered}, not the program in this folder. Nothing was updated.");
            return 1;
        }

        // The folder must exist first, since the lock file lives in it.
        this.updates.CreateFolder(this.folder.Path);
        // A zero wait means a second concurrent run ends at once with code 0 instead of blocking;
        // the lock is held until this method returns.
        using var held = this.updates.Lock(this.folder.LockPath, TimeSpan.Zero);
        if (held is null)
        {
            this.output.WriteLine("Another update runs; this one ends.");
            return 0;
        }

        UpdateRecord record;
        try
        {
            record = this.folder.Read();
        }
        catch (UpdateRecordException e)
        {
            this.Problem(
                this.folder.RecordPath + " is not a record this program wrote (" + e.Message +
                "). Nothing was updated. Delete it to start afresh.");
            return 1;
        }

        // Null means an installation still runs; this run ends with 0 and changes nothing.
        var lookedBack = this.LookBack(record, registered is not null);
        if (lookedBack is null)
        {
            return 0;
        }

        record = lookedBack;
        // Comes after LookBack, which still uses the handed-over attempt's package path.
        this.folder.ClearOldAttempts();
        if (!this.Runs(ref record))
        {
            return 0;
        }

        (var release, var checkProblem) =
            await ReleaseManifest.FetchAsync(this.updates, cancellationToken).ConfigureAwait(false);
        if (release is null)
        {
            this.Problem(
                $"{ReleaseManifest.Address} cannot be used: {checkProblem}. Nothing was updated.");
            return 1;
        }

        if (!this.Wanted(release, installed.Value, ref record))
        {
            return 0;
        }

        return await this
            .HandOverAsync(release, installed.Value, record, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The version and build of the installed package, from what Windows Installer
    /// keeps; when there is none, the message pointing to the package.
    /// </summary>
    private GatewayVersion? Installed()
    {
        var versions = RelatedProduct.InstalledVersions(this.updates.RelatedProducts());
        if (versions.Count == 0)
        {
            this.Problem(
                "This gateway was not installed by the installer package, and only the package can update it. " +
                "Remove it (lorvibex-gateway uninstall) and install the package: " +
                "msiexec /i lorvibex-on-premises-gateway-<version>.msi. settings.json is used again.");
            return null;
        }

        // Versions that are not major.minor.patch are skipped; with several installed, the highest
        // is used.
        var installed = versions
            .Select(text => GatewayVersion.TryParse(text, out var version) ? version : (GatewayVersion?)null)
            .OfType<GatewayVersion>()
            .ToList();
        if (installed.Count > 0)
        {
            return installed.Max();
        }

        this.Problem(
            "The installed package's version (" + string.Join(", ", versions) +
            ") is not major.minor.patch. Nothing was updated.");
        return null;
    }

    /// <summary>
    /// What to make of the attempt a previous run handed over: <c>null</c> is a
    /// Windows Installer still runs, so there is nothing to do now; otherwise the
    /// record to start again from, written down when a result has been met. What
    /// error 3010 means is said here: until the restart, the old program may
    /// still be the one that runs.
    /// </summary>
    private UpdateRecord? LookBack(UpdateRecord record, bool serviceRegistered)
    {
        // No attempt pending: the record comes back unchanged and is not saved.
        if (record.Starting is not { } starting)
        {
            return record;
        }

        var facts = this.updates.Task(GatewayTasks.Installation);
        var version = record.Version ?? "?";
        switch (LastAttempt.Of(
            facts,
            this.folder.PackagePath(starting),
            record.LastRunBefore,
            record.StartsAt ?? DateTimeOffset.MinValue,
            this.updates.Now))
        {
            case AttemptOutcome.Running:
                this.output.WriteLine($"The installation of {version} has not ended yet.");
                return null;

            case AttemptOutcome.Done:
                record = record with { Starting = null, StartsAt = null };
                // 3010 still counts as done; only the message differs.
                if (facts!.LastResult == LastAttempt.InstalledRestartWanted)
                {
                    this.Note(
                        $"The gateway was updated to {version}. Windows wants a restart to finish it: until then the older program may still run.");
                }
                else
                {
                    this.Note($"The gateway was updated to {version}.");
                }

                break;

            case AttemptOutcome.NeverBegan:
                record = record with { Starting = null, StartsAt = null };
                this.output.WriteLine(
                    $"The installation of {version} did not begin; it may be tried again.");
                break;

            // Any other outcome gives the version up and tries to start a service the failure left
            // stopped.
            default:
                record = record.GiveUp(version);
                this.Problem(
                    $"The installation of {version} failed (Windows Installer ended with {facts!.LastResult}). " +
                    $"{version} is given up until a newer version is out.{this.Heal(serviceRegistered)}");
                break;
        }

        // Saved for every outcome except Running, which returned above.
        this.folder.Save(record);
        return record;
    }

    /// <summary>
    /// A failed installation can leave a registered service stopped; this starts
    /// it again and says how that went.
    /// </summary>
    private string Heal(bool serviceRegistered)
    {
        // Only a registered service that is stopped is started; the result is appended to a
        // sentence, hence the leading space and the empty string.
        if (!serviceRegistered || this.updates.ServiceStatus() != ServiceStopped)
        {
            return "";
        }

        try
        {
            var start = this.machine.StartService();
            return start is { WindowsError: null } && start.Running
                ? " The service was stopped, and was started again."
                : " The service was stopped and did not start again: " +
                    (start.WindowsError ?? "the reason is in the Event Log.");
        }
        catch (Exception e)
        {
            return " The service was stopped and could not be started again: " + e.Message;
        }
    }

    /// <summary>
    /// Whether a program that doesn't run gets updated: only a registered service's
    /// stop is a deliberate state. Every later run of a service that is down logs
    /// again, so that an update missed is not missed for good.
    /// </summary>
    private bool Runs(ref UpdateRecord record)
    {
        var running = this.machine.RegisteredService() is not null &&
            this.updates.ServiceStatus() == ServiceRunning;
        if (!running)
        {
            var text =
                "The service 'lorvibex On-Premises Gateway' does not run, so updates wait until it does. To keep it down across updates, disable the service.";
            if (record.Waiting)
            {
                this.output.WriteLine(text);
                return false;
            }

            this.Note(text);
        }
        else if (!record.Waiting)
        {
            return true;
        }

        // The record is saved only when Waiting flips, so a stretch of downtime is noted in the
        // log once and later runs only write to the output.
        record = record with { Waiting = !running };
        this.folder.Save(record);
        return running;
    }

    /// <summary>
    /// Whether the published release is one to take on this run.
    /// </summary>
    private bool Wanted(ReleaseManifest release, GatewayVersion installed, ref UpdateRecord record)
    {
        var wanted = release.Version;
        if (wanted <= installed)
        {
            this.output.WriteLine($"{installed} is installed, and the newest version is {wanted}: nothing to do.");
            return false;
        }

        // A given-up version is skipped before its tries are counted; only a newer release leaves
        // this state.
        if (record.HasGivenUp(wanted))
        {
            this.output.WriteLine(
                $"{wanted} was given up after a failed installation; the next version is tried.");
            return false;
        }

        // With MaxTries 5, five handovers already recorded give the version up instead of a sixth.
        if (record.TriesOf(wanted) >= MaxTries)
        {
            record = record.GiveUp(wanted.ToString());
            this.folder.Save(record);
            this.Problem(
                $"{wanted} was handed to Windows Installer {MaxTries} times and is not installed. " +
                $"It is given up until a newer version is out.");
            return false;
        }

        // The start depends on the release date and this machine's name, so gateways take a
        // release at different times.
        var rolloutStart = Rollout.Due(release.Date, this.machine.Name);
        if (this.updates.Now < rolloutStart)
        {
            this.output.WriteLine(
                $"{wanted} is out; this gateway takes it from {rolloutStart.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} UTC.");
            return false;
        }

        // States 2 and 4 count as a busy task; replacing it then would cut into an installation.
        var taskRunning = this.updates.Task(GatewayTasks.Installation) is { State: GatewayTasks.Queued or GatewayTasks.Running };
        if (taskRunning)
        {
            this.output.WriteLine("An installation by the task runs; the update waits for the next run.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Downloads the release, checks it, and hands it over to a new attempt.
    /// </summary>
    private async Task<int> HandOverAsync(
        ReleaseManifest release,
        GatewayVersion installed,
        UpdateRecord record,
        CancellationToken cancellationToken)
    {
        var attempt = this.folder.NewAttempt();
        var attemptPath = this.folder.PackagePath(attempt);
        var handed = false;
        try
        {
            this.updates.CreateFolder(this.folder.AttemptPath(attempt));
            var fetchProblem = await PackageDownload
                .FetchAsync(this.updates, release, attemptPath, installed, cancellationToken)
                .ConfigureAwait(false);
            if (fetchProblem is not null)
            {
                this.Problem($"{release.Version} from the download host is not installed: {fetchProblem}");
                return 1;
            }

            // Checked again because the download can take long enough for the service to stop
            // meanwhile.
            if (!this.Runs(ref record))
            {
                return 0;
            }

            // The task's last run before the handover lets the next run tell a new run of the task
            // from an older one.
            var lastRun = this.updates.Task(GatewayTasks.Installation)?.LastRun;
            this.Note(
                $"{release.Version} was downloaded and checked, and is handed to Windows Installer: the task 'lorvibex On-Premises Gateway installation' installs it a minute from now. The next run says how it ended.");
            var movesOn = this.updates.Now + HandOverDelay;
            var previous = record;
            // Saved before the task is replaced, so a process that ends right after still leaves a
            // record the next run can look back on.
            record = record.Tried(release.Version) with
            {
                Version = release.Version.ToString(),
                Starting = attempt,
                StartsAt = movesOn,
                LastRunBefore = lastRun,
            };
            this.folder.Save(record);

            // Trigger gets the start time already saved and a fresh now plus delay; null means the
            // save took too long for that start to be kept.
            var trigger = LastAttempt.Trigger(movesOn, this.updates.Now + HandOverDelay);
            if (trigger is null)
            {
                // Restores the record from before this try, so the try is not counted and Starting
                // never names the attempt the finally block discards.
                this.folder.Save(previous);
                this.Problem(
                    $"Writing the attempt down took longer than its installation may wait to start, so {release.Version} was not handed over. A later run tries again.");
                return 1;
            }

            // Set before ReplaceTask: once the task may have been replaced, the saved record names
            // this attempt, so its package is kept even if ReplaceTask throws.
            handed = true;
            this.updates.ReplaceTask(
                GatewayTasks.Installation,
                GatewayTasks.InstallationTask(
                    this.updates.SystemFolder,
                    attemptPath,
                    trigger.Value.Start,
                    trigger.Value.End));
            return 0;
        }
        finally
        {
            if (!handed)
            {
                this.folder.Discard(attempt);
            }
        }
    }

    private void Note(string message)
    {
        this.Tell(message, this.log.Note);
    }

    private void Problem(string message)
    {
        this.Tell(message, this.log.Problem);
    }

    private void Tell(string message, Action<string> logged)
    {
        this.output.WriteLine(message);
        logged(message);
    }
}



/// <summary>
/// Thrown when the update record cannot be read as one this program wrote; RunElevatedAsync turns
/// it into a logged problem.
/// </summary>
public sealed class UpdateRecordException : Exception
{
    public UpdateRecordException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
