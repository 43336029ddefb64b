using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Lanromex;

/// The decision about one request: who may see what, doing it within that, and what is known about it.
public sealed class Pipeline(
    ITokenValidator tokens,
    IAccountDirectory directory,
    IUserLogon logon,
    IdentityPolicy policy,
    Allowlist allowlist,
    IFileCommands files,
    IAuditLog audit)
{
    private const int MaxQueryLength = 1024;
    private const int MaxAuditedPathLength = 512;
    /// <summary>
    /// Keys under which a secondary failure is stored in the Data of the exception that is kept, so
    /// a failed audit or cleanup never replaces it.
    /// </summary>
    public const string AuditFailure = "Lanromex.AuditFailure";
    public const string CleanupFailure = "Lanromex.CleanupFailure";

    /// Reports the change, and the missing trail of it when the two disagree.
    private Outcome Change(IUserSession session, Request request, Caller caller, Target target,
        CancellationToken cancellationToken)
    {
        // Honored before the change, not only between its steps. Relocating a folder walks the whole
        // subtree at the OS and can run far past a connection abandoned at the start.
        if (cancellationToken.IsCancellationRequested)
        {
            // Returned unrecorded, so HandleAsync writes it as a plain outcome with no change
            // stage.
            return Outcome.Undecided(new OperationCanceledException(cancellationToken), caller, target);
        }

        // The intended change is written first: this increase must never be crossed silently. Its
        // marker is the one that cannot be faked by an item named like it.
        try
        {
            // Logged as Requested with an Unavailable outcome, so a process that stops during the
            // change leaves an open attempt in the log. If this write throws, nothing has been
            // touched and the request ends undecided.
            Record(request, new Outcome(Response.Unavailable, caller, target),
                ChangeStage.Requested);
        }
        catch (Exception error)
        {
            return Outcome.Undecided(error, caller, target);
        }

        var changed = Make(session, request, caller, target, cancellationToken);

        // The name that is logged is where the item is now, not where the caller says its address
        // is: every client then names the same thing, and never a step that was never taken.
        if (changed.Response is Response.Done done)
        {
            // Mkdir reports the folder it created as the path; a move or trash reports it as the
            // destination.
            changed = AuditText.RecordsWhole(done.Path.ToString())
                ? changed with
                {
                    Target = request.Command == Command.Mkdir
                        ? target with { Path = done.Path }
                        : target with { Destination = done.Path },
                }
                // Taken but not written whole: the carrier of the record, not the record itself.
                : new Outcome(Response.Unconfirmed, caller, target,
                    Error: new ChangeUnconfirmedException(new IOException(
                        "The change was made, and where the item is now cannot be logged whole.")),
                    Recorded: true);
        }

        // Any other response, including refusals and Exists, counts as Failed.
        var stage = changed.Response switch
        {
            Response.Done { Changed: false } => ChangeStage.Unchanged,
            Response.Done => ChangeStage.Made,
            _ when changed.Response == Response.Unconfirmed => ChangeStage.Unconfirmed,
            _ => ChangeStage.Failed,
        };

        // Stated again, so the two agree even when the name is logged. The attempt is in the log
        // first though, because either marker says the result happened one way or the other.
        try
        {
            Record(request, changed, stage);
            return changed;
        }
        // The result itself happens; a trail that cannot be read says so, and never stops it.
        // Had the change not been taken, nothing would have happened: nothing to keep.
        catch (Exception error) when (stage == ChangeStage.Failed)
        {
            // The fresh outcome is not marked recorded, so HandleAsync tries the audit once more,
            // this time without a stage.
            return Outcome.Undecided(error, caller, target);
        }
        catch (Exception error)
        {
            // The change stands, so the audit is retried once with its error attached. The
            // returned outcome stays marked recorded, so HandleAsync writes nothing further.
            Attempt(error, AuditFailure, () => Record(request, changed with { Error = changed.Error ?? error },
                stage));
            return changed;
        }
    }

    private Outcome Make(IUserSession session, Request request, Caller caller, Target target,
        CancellationToken cancellationToken)
    {
        // Claimed again: settling the attempt can take longer than the connection waits.
        if (cancellationToken.IsCancellationRequested)
        {
            // Marked recorded because Change writes the final Failed entry for it, and HandleAsync
            // must not add a second.
            return Outcome.Undecided(new OperationCanceledException(cancellationToken), caller, target) with
            {
                Recorded = true,
            };
        }

        try
        {
            var done = session.Run(() => Execute(request, target, cancellationToken));
            return new Outcome(done, caller, target, Recorded: true);
        }
        // The change may already have been taken, so its own result is kept: the attempt is
        // unwound even when the session is not, and nothing is claimed that did not hold.
        catch (ChangeUnconfirmedException error)
        {
            return new Outcome(Response.Unconfirmed, caller, target, Error: error, Recorded: true);
        }
        // A refusal judged inside by code whose job depends on an item staying put reads as a
        // failure from here: the caller cannot make it, and must be told it did not happen. Nothing
        // when it fires; the record changed but may yet not be recorded, so nothing is claimed.
        catch (Exception error)
        {
            // Every failure maps through Failed but stays marked recorded; Change logs it under
            // the Failed stage.
            return Failed(error, caller, target) with { Recorded = true };
        }
    }

    /// One dispatch: once, whatever else is true, ending in exactly one answer.
    public async Task<Response> HandleAsync(Request request, CancellationToken cancellationToken)
    {
        Outcome decided;
        try
        {
            decided = await DecideAsync(request, cancellationToken).ConfigureAwait(false);
        }
        // Honored anywhere along the way. Told apart from a failure in settling the account:
        // a dead connection is no requester to answer.
        catch (Exception error)
        {
            // Cancellation and other errors escaping DecideAsync are still audited. A failing
            // audit is attached to the error rather than hiding it.
            Attempt(error, AuditFailure, () => Record(request, Outcome.Undecided(error), null));
            throw;
        }

        try
        {
            // Outcomes from Change were already audited with a stage; writing them again would
            // duplicate the entry.
            if (!decided.Recorded)
            {
                Record(request, decided);
            }
        }
        // The trail broke, but nothing was gone into: tidy it away before the refusal is reported.
        catch (Exception error)
        {
            // The response will not be sent, so an opened file is disposed before the audit error
            // propagates.
            Attempt(error, CleanupFailure, decided.Discard);
            throw;
        }

        return decided.Response;
    }

    /// A failure here is never allowed to cover the one reason a call did not complete: where a
    /// caller's connection died, the two are the same thing, and closing the request over it never
    /// settles the wait for the caller to return.
    private static void Attempt(Exception primary, string key, Action action)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            // Best effort recorded. Attached in data, not thrown: the original is the reason the
            // call did not complete. Where even that record cannot be taken, nothing is lost.
            try
            {
                // Setting Data is itself guarded, so nothing from here escapes.
                primary.Data[key] = error;
            }
            catch (Exception)
            {
            }
        }
    }

    /// Writes the outcome as far as it is known now. Whoever asks twice books it twice.
    private void Record(Request request, Outcome outcome, ChangeStage? change = null)
    {
        // Whoever has the request says what it asked: the audit names the very thing that was asked for,
        // not a re-encoding of it that the caller cannot match. An address that was not a valid name
        // is cleaned, not blanked: its shape is what says what was asked at all.
        audit.Record(new AuditRecord(
            request.Command,
            outcome.Target.Path?.ToString() ?? AuditText.Clean(request.Path, MaxAuditedPathLength),
            outcome.Caller,
            outcome.Refusal,
            outcome.Error,
            outcome.Target.Destination?.ToString() ?? AuditText.Clean(request.To, MaxAuditedPathLength),
            change,
            change is null ? null : request.Id));
    }

    /// Everything the rules are asked about, reduced to conclusions: no credential and no session.
    private async Task<Outcome> DecideAsync(Request request, CancellationToken cancellationToken)
    {
        // An unreadable token never reaches the directory and is never answered with our own
        // failure, which would say more than "this is not something you may do".
        TokenVerdict verdict;
        try
        {
            // Cancellation passes through to HandleAsync. Any other validator error becomes
            // Unavailable with no caller.
            verdict = await tokens.ValidateAsync(request.Token, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return Outcome.Undecided(error);
        }

        if (verdict.Caller is not { } caller)
        {
            // The verdict's own failure is kept for the audit, while the caller sees only
            // NotAccessible.
            return new Outcome(Response.NotAccessible, Refusal: Refusal.TokenInvalid, Error: verdict.Failure);
        }

        // The path is judged where we see it: on a machine that judges the user, another address
        // for the same thing is another name, not a shortcut past the rules.
        var refused = Resolve(request, out var target);
        if (refused is not null)
        {
            // Refused before the directory is asked, so a malformed or unallowed path costs no
            // lookup. The target may still carry the resolved path for the audit.
            return Outcome.Refused(refused.Value, caller, target);
        }

        // The directory is asked only about this caller, and only by search attribute: never an
        // LDAP query string built out of input.
        AdAccount account;
        try
        {
            account = directory.FindBySid(caller.OnPremSid);
        }
        catch (Exception error)
        {
            return Outcome.Undecided(error, caller, target);
        }

        refused = policy.CheckAccount(account, caller);
        if (refused is not null)
        {
            return Outcome.Refused(refused.Value, caller, target);
        }

        // Every answer afterwards comes from this user profile: never from LDAP, whose evidence is
        // older than the permissions and cloud documents that decide.
        IUserSession session;
        try
        {
            session = logon.LogOn(account.UserPrincipalName);
        }
        // The user's inability to log on is a statement about them, not about us: the right answer
        // to give is "this caller may not do this". Naming it is what a log needs in order to say
        // where the cause is, which a bare refusal never can.
        catch (LogonRefusedException error)
        {
            return new Outcome(Response.NotAccessible, caller, target, Refusal.LogonRefused, error);
        }
        catch (Exception error)
        {
            return Outcome.Undecided(error, caller, target);
        }

        var served = Serve(session, request, caller, target, cancellationToken);
        try
        {
            // A session that refuses to close under a result that stands is not a result withheld.
            session.Dispose();
        }
        catch (Exception error)
        {
            // A recorded outcome already has its change in the log, so it is returned despite the
            // dispose failure. Otherwise any opened file is released and the error goes up to
            // HandleAsync, which audits it.
            if (served.Recorded)
            {
                return served;
            }

            Attempt(error, CleanupFailure, served.Discard);
            throw;
        }

        return served;
    }

    /// Everything that can be asked of one caller, inside the session that carries its rights.
    private Outcome Serve(IUserSession session, Request request, Caller caller, Target target,
        CancellationToken cancellationToken)
    {
        try
        {
            if (policy.CheckSession(session, caller) is { } refused)
            {
                return Outcome.Refused(refused, caller, target);
            }

            if (!request.Command.Changes())
            {
                var answer = session.Run(() => Execute(request, target, cancellationToken));
                // Read results are not marked recorded; HandleAsync writes their single audit
                // entry.
                return new Outcome(answer, caller, target);
            }
        }
        // Only an error's own refusal is the user's answer: anything else in here is trouble of
        // ours, and the caller must not be told the operation cannot be made.
        catch (Exception error)
        {
            return Failed(error, caller, target);
        }

        // Kept apart from the rest: a caller is only ever told the change did not happen where
        // nothing was changed, and the log puts the attempt and the result side by side.
        return Change(session, request, caller, target, cancellationToken);
    }

    /// How a failure becomes the one thing a caller is told.
    private static Outcome Failed(Exception error, Caller caller, Target target) => error switch
    {
        RefusedException refusal => Outcome.Refused(refusal.Reason, caller, target),
        ItemExistsException => new Outcome(Response.Exists, caller, target, Error: error),
        // A target the user has no rights to, or one taken away as he runs.
        UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException =>
            Outcome.Refused(Refusal.AccessDenied, caller, target),
        _ => Outcome.Undecided(error, caller, target),
    };

    /// Turns the address and the arguments into a fixed naming, or into the first reason to stop.
    private Refusal? Resolve(Request request, out Target target)
    {
        target = default;

        // Nothing is decided about a shape we do not know.
        var command = request.Command;
        // Rejects numbers cast to Command outside its members, which would otherwise reach the
        // UnreachableException in Execute.
        if (!Enum.IsDefined(command))
        {
            return Refusal.RequestMalformed;
        }

        // IsQuery also proves the query non-null for the word count below.
        if (command is Command.Find or Command.Search && !IsQuery(request.Query))
        {
            return Refusal.RequestMalformed;
        }

        // A query belongs only to the commands that read.
        if (command.Changes() && request.Query != null)
        {
            return Refusal.RequestMalformed;
        }

        // A destination is required for Move and rejected for every other command.
        if ((command == Command.Move) != (request.To is not null))
        {
            return Refusal.RequestMalformed;
        }

        // Work turns on the number of words: the work per request has to have a ceiling of its own.
        if (command == Command.Search && SearchSql.Words(request.Query).Length > 16)
        {
            // A seventeen-word query is refused before any share is touched.
            return Refusal.RequestMalformed;
        }

        // Without an address, only a listing is asked for: that of the shares themselves.
        if (request.Path is null)
        {
            // With no path only List is valid, and it leaves the target empty so Execute lists the
            // allowlisted shares.
            return command == Command.List ? null : Refusal.RequestMalformed;
        }

        // The path is judged where we see it: on a machine that judges the user, another address
        // for the same thing is another name, not a shortcut past the rules.
        if (!SharePath.TryParse(request.Path, out var path))
        {
            return Refusal.PathMalformed;
        }

        // No share answers, instead of telling it exists and would not let it be named.
        if (allowlist.Resolve(path) is not { } resolved)
        {
            return Refusal.ShareNotAllowed;
        }

        var refused = PathRules.Check(command, resolved, request.To, allowlist, files.TrashPath, out var destination);
        // Set even when a rule refused, so the audit names the resolved path rather than the raw
        // text.
        target = new Target(resolved, destination);
        return refused;
    }

    private Response Execute(Request request, Target target, CancellationToken cancellationToken) =>
        request.Command switch
        {
            // No address: the shares themselves.
            Command.List when target.Path is null => files.ListShares(allowlist.Shares),
            Command.List => files.List(target.Path!),
            Command.Find => files.Find(target.Path, request.Query!),
            Command.Search => files.Search(target.Path, request.Query!),
            Command.Read => files.Open(target.Path!),
            // Always there: Move takes a destination, Mkdir never has one.
            Command.Move => files.Move(target.Path!, target.Destination!, cancellationToken),
            Command.Mkdir => files.CreateFolder(target.Path!, cancellationToken),
            Command.Delete => files.Trash(target.Path!, target.Destination!, cancellationToken),
            _ => throw new UnreachableException($"Unhandled command {request.Command}"),
        };

    /// <summary>
    /// Valid when not blank, at most 1024 characters and free of control characters; exactly 1024
    /// passes.
    /// </summary>
    private static bool IsQuery([NotNullWhen(true)] string? query) =>
        !string.IsNullOrWhiteSpace(query)
        && query.Length <= MaxQueryLength
        && !query.Any(char.IsControl);

    /// Where a request points, and where a change takes it.
    private readonly record struct Target(SharePath? Path, SharePath? Destination);

    /// <summary>
    /// Recorded means the audit for a change was already written inside Change, so HandleAsync must
    /// skip it.
    /// </summary>
    private sealed record Outcome(
        Response Response,
        Caller? Caller = null,
        Target Target = default,
        Refusal? Refusal = null,
        Exception? Error = null,
        bool Recorded = false)
    {
        /// <summary>
        /// Refused always answers NotAccessible and Undecided always Unavailable; the reason or
        /// exception reaches only the audit.
        /// </summary>
        public static Outcome Refused(Refusal refusal, Caller? caller = null, Target target = default) =>
            new(Response.NotAccessible, caller, target, Refusal: refusal);

        public static Outcome Undecided(Exception error, Caller? caller = null, Target target = default) =>
            new(Response.Unavailable, caller, target, Error: error);

        /// Gives back what the caller will not be sent: an opened file.
        public void Discard()
        {
            if (Response is Response.File file)
            {
                // Only a file response holds something to release.
                file.Content.Dispose();
            }
        }
    }
}
