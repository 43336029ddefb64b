/*
 * Each request is decided in a fixed order: validate the token, check the request's shape and
 * paths without any account, find the directory account and apply account policy, log on, check
 * the session, and then serve a file request or relay a DMS call inside that session. Expected
 * failures are folded into an Outcome that carries the response, caller, target, refusal, error,
 * status and a Recorded flag, and HandleAsync records any outcome that was not recorded on the
 * way. Each change is audited twice under the request id: once at the Requested stage before it
 * runs, and once with the stage it settled at. The session is disposed after serving. When a
 * response cannot be given, whatever it holds open is released through Discard.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Lanromex;

/// <summary>
/// Turns a <see cref="Request"/> into a <see cref="Response"/>: verifies the token, works out who
/// is asking, maps them onto a file server account, checks every rule, and only then touches the
/// files or relays the call to the DMS.
/// </summary>
public sealed class Pipeline
{
    private readonly ITokenValidator tokens;
    private readonly IAccountDirectory directory;
    private readonly IUserLogon logon;
    private readonly IdentityPolicy policy;
    private readonly Allowlist allowlist;
    private readonly IFileCommands files;
    /// <summary>
    /// Used only for Cmis requests, through Resolve, RelayAsync and SendAsync.
    /// </summary>
    private readonly DmsRelay? dms;
    /// <summary>
    /// Every record goes through Record into this log; each caller decides what a throw from it
    /// means for the outcome.
    /// </summary>
    private readonly IAuditLog audit;

    public Pipeline(
        ITokenValidator tokens,
        IAccountDirectory directory,
        IUserLogon logon,
        IdentityPolicy policy,
        Allowlist allowlist,
        IFileCommands files,
        DmsRelay? dms,
        IAuditLog audit)
    {
        this.tokens = tokens;
        this.directory = directory;
        this.logon = logon;
        this.policy = policy;
        this.allowlist = allowlist;
        this.files = files;
        this.dms = dms;
        this.audit = audit;
    }

    /// <summary>
    /// The largest search phrase that will be run or recorded.
    /// </summary>
    private const int MaxQueryLength = 1024;

    /// <summary>
    /// The largest path or destination that will be recorded as it was asked for.
    /// </summary>
    private const int MaxAuditedPathLength = 512;

    /// <summary>
    /// The key under which a failure to record is kept on the failure already being reported.
    /// </summary>
    public const string AuditFailure = "Lanromex.AuditFailure";

    /// <summary>
    /// The key under which a failure to clean up is kept on the failure already being reported.
    /// </summary>
    public const string CleanupFailure = "Lanromex.CleanupFailure";

    /// <summary>
    /// The whole of a change: the record that it was asked for, the change itself, and the record
    /// of how it went.
    /// </summary>
    private Outcome Change(
        IUserSession session,
        Request request,
        Caller caller,
        Target target,
        CancellationToken cancellationToken)
    {
        // A change that is done is recorded where the item ended up — the folder made, or the
        // destination it went to — when that path can be logged whole.
        if (Announce(request, caller, target, cancellationToken) is { } announced)
        {
            return announced;
        }

        // Make marks its outcome as Recorded because the Settle call at the end of this method
        // writes it, so HandleAsync will not write it again.
        Outcome outcome = Make(session, request, caller, target, cancellationToken);
        // For a Mkdir that returns Done, the recorded Path becomes the folder that was actually
        // made. For Move and Delete, the recorded Destination becomes where the item went; for
        // Delete, the target's Destination came from the trash path in Resolve.
        if (outcome.Response is Response.Done done)
        {
            outcome = AuditText.RecordsWhole(done.Path.ToString())
                ? outcome with
                {
                    Target = request.Command == Command.Mkdir
                        ? target with { Path = done.Path }
                        : target with { Destination = done.Path },
                }
                // The change is done, but where the item is now cannot be recorded whole, so it
                // is reported as unconfirmed.
                : outcome with
                {
                    Response = Response.Unconfirmed,
                    Error = new ChangeUnconfirmedException(new IOException(
                        "The change was made, and where the item is now cannot be logged whole.")),
                };
        }

        // A Done response whose Changed is false settles as Unchanged. Unconfirmed covers both a
        // ChangeUnconfirmedException and a finished change whose path could not be logged whole.
        // Any other outcome, such as a refusal or Exists, settles as Failed.
        ChangeStage stage = outcome.Response switch
        {
            Response.Done { Changed: false } => ChangeStage.Unchanged,
            Response.Done => ChangeStage.Made,
            _ when outcome.Response == Response.Unconfirmed => ChangeStage.Unconfirmed,
            _ => ChangeStage.Failed,
        };
        // The Requested record and this settling record share request.Id, because Record passes
        // the id whenever a stage is given.
        return Settle(request, outcome, stage);
    }

    /// <summary>
    /// Records that a change was asked for. Returns null once that is recorded, or the outcome
    /// that ends the change before it is made.
    /// </summary>
    private Outcome? Announce(Request request, Caller caller, Target target, CancellationToken cancellationToken)
    {
        // Nothing has been done yet, so a cancellation ends the change here.
        if (cancellationToken.IsCancellationRequested)
        {
            // This outcome is not marked Recorded, so HandleAsync records it without any stage.
            return Outcome.Undecided(new OperationCanceledException(cancellationToken), caller, target);
        }

        try
        {
            // The Requested record carries Unavailable because the change has no answer yet.
            Record(request, new Outcome(Response.Unavailable, caller, target), ChangeStage.Requested);
            return null;
        }
        catch (Exception error)
        {
            // If the request cannot be recorded, the change is never made. HandleAsync then tries
            // once more to record this undecided outcome, without a stage.
            return Outcome.Undecided(error, caller, target);
        }
    }

    /// <summary>
    /// Records how a change went. When a failed change cannot be recorded, it is reported as
    /// undecided; otherwise the outcome stands, and recording is tried once more with the failure
    /// kept under <see cref="AuditFailure"/>.
    /// </summary>
    private Outcome Settle(Request request, Outcome changed, ChangeStage stage)
    {
        try
        {
            // After a successful write, the outcome still has Recorded set from Make or
            // RelayAsync, so HandleAsync skips it.
            Record(request, changed, stage);
            return changed;
        }
        catch (Exception error) when (stage == ChangeStage.Failed)
        {
            // This undecided outcome has Recorded false, so HandleAsync makes one more attempt at
            // recording it, this time without a stage.
            return Outcome.Undecided(error, changed.Caller, changed.Target);
        }
        catch (Exception error)
        {
            // A change that was made, left unchanged or left unconfirmed keeps its response even
            // when the audit write fails. The retry keeps the outcome's own error, or the audit
            // error if there was none, and if the retry also throws, that later failure is stored
            // in the first error's Data.
            Attempt(
                error,
                AuditFailure,
                () => Record(request, changed with { Error = changed.Error ?? error }, stage));
            return changed;
        }
    }

    /// <summary>
    /// The change itself, run in the user's session. Every failure is folded into the outcome,
    /// which is marked as recorded because <see cref="Settle"/> records it.
    /// </summary>
    private Outcome Make(
        IUserSession session,
        Request request,
        Caller caller,
        Target target,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            // Marked Recorded because Settle records it; its Unavailable response settles at the
            // Failed stage.
            return Outcome.Undecided(new OperationCanceledException(cancellationToken), caller, target)
                with { Recorded = true };
        }

        try
        {
            // session.Run runs Execute under the user's logon, so share access is checked against
            // that account.
            return new Outcome(
                session.Run(() => Execute(request, target, cancellationToken)),
                caller,
                target,
                Recorded: true);
        }
        // A change that may have been made is reported as unconfirmed.
        catch (ChangeUnconfirmedException unconfirmed)
        {
            // Kept apart from the general catch so that Change settles it at the Unconfirmed stage
            // instead of Failed.
            return new Outcome(
                Response.Unconfirmed, caller, target, Error: unconfirmed, Recorded: true);
        }
        catch (Exception error)
        {
            // Failed maps known exceptions onto refusals or Exists; the Recorded flag stops
            // HandleAsync from writing a second record.
            return Failed(error, caller, target) with { Recorded = true };
        }
    }

    /// <summary>
    /// Handles one request and records its outcome. Failures met while deciding are folded into
    /// the <see cref="Response"/>; whatever escapes is recorded, if it can be, and rethrown.
    /// </summary>
    public async Task<Response> HandleAsync(Request request, CancellationToken cancellationToken)
    {
        Outcome outcome;
        try
        {
            // Cancellation is not folded into an outcome while the token is validated, so it
            // arrives here along with any exception thrown by DecideAsync itself.
            outcome = await DecideAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // What escapes deciding is recorded as undecided, and passed on.
            Attempt(
                error,
                AuditFailure,
                () => Record(request, Outcome.Undecided(error, target: default)));
            // The original exception propagates. Because the target is default, the record's path
            // falls back to the cleaned request path, and a failure to write it is stored under
            // AuditFailure in the exception's Data.
            throw;
        }

        // If this write fails, any file opened for the response is disposed before rethrowing, and
        // a failure to dispose is stored under CleanupFailure.
        try
        {
            // Outcomes that were not recorded on the way are recorded here.
            if (!outcome.Recorded)
            {
                Record(request, outcome);
            }
        }
        catch (Exception error)
        {
            // A response that cannot be recorded is not given; a file opened for it is released.
            Attempt(error, CleanupFailure, outcome.Discard);
            throw;
        }

        return outcome.Response;
    }

    /// <summary>
    /// Runs a follow-up action. When it fails, its failure is kept on the primary failure under
    /// the given key instead of replacing it.
    /// </summary>
    private static void Attempt(Exception primary, string key, Action action)
    {
        try
        {
            // A failure here never replaces the primary one; it can only be attached to it.
            action();
        }
        catch (Exception later)
        {
            try
            {
                // Assigning to Data is itself guarded, so nothing thrown while attaching the later
                // failure escapes Attempt.
                primary.Data[key] = later;
            }
            catch (Exception)
            {
                // The primary failure is reported either way.
            }
        }
    }

    /// <summary>
    /// Commits one outcome, with the stage of a change (<see cref="ChangeStage"/>) — for a
    /// non-change, none.
    /// </summary>
    private void Record(Request request, Outcome outcome, ChangeStage? change = null)
    {
        // A relayed call records the DMS address in its loggable form; any other request, its path.
        audit.Record(new AuditRecord(
            request.Command,
            request.Command == Command.Cmis ? DmsUrl.ForLog(request.Dms?.Url) : outcome.Target.Path?.ToString() ?? AuditText.Clean(request.Path, MaxAuditedPathLength),
            outcome.Caller,
            outcome.Refusal,
            outcome.Error,
            outcome.Target.Destination?.ToString() ?? AuditText.Clean(request.To, MaxAuditedPathLength),
            change,
            change is null ? null : request.Id,
            request.Dms?.Action,
            outcome.Status));
    }

    /// <summary>
    /// Decides the request, folding the failures it expects into the outcome so that it can be
    /// recorded.
    /// </summary>
    private async Task<Outcome> DecideAsync(Request request, CancellationToken cancellationToken)
    {
        TokenVerdict verdict;
        try
        {
            // An OperationCanceledException is not caught here, so it reaches HandleAsync, which
            // records it and rethrows.
            verdict = await tokens.ValidateAsync(request.Token, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // This undecided outcome has no caller and no target, because nothing has been decided
            // yet.
            return Outcome.Undecided(error);
        }

        if (verdict.Caller is not { } caller)
        {
            // No caller could be established, so the refusal is recorded without one and with the
            // validator's failure as the error.
            return new Outcome(Response.NotAccessible, Refusal: Refusal.TokenInvalid, Error: verdict.Failure);
        }

        // Resolve can set target even when it refuses, so a refusal of a path or DMS call is still
        // recorded with the target it was resolved to.
        if (Resolve(request, out Target target) is { } badRequest)
        {
            return Outcome.Refused(badRequest, caller, target);
        }

        AdAccount account;
        try
        {
            // The account is looked up by the on-premises SID taken from the token, not by any
            // name in the request.
            account = directory.FindBySid(caller.OnPremSid);
        }
        catch (Exception error)
        {
            return Outcome.Undecided(error, caller, target);
        }

        // Account policy is applied before logon, so a refused account never gets a session.
        if (policy.CheckAccount(account, caller) is { } accountRefusal)
        {
            return Outcome.Refused(accountRefusal, caller, target);
        }

        IUserSession session;
        try
        {
            // Logon uses the directory account's user principal name, and everything later runs in
            // the session it returns.
            session = logon.LogOn(account.UserPrincipalName);
        }
        catch (LogonRefusedException refused)
        {
            // A refused logon counts as a refusal (NotAccessible); any other logon failure leaves
            // the request undecided.
            return new Outcome(
                Response.NotAccessible, caller, target, Refusal: Refusal.LogonRefused, Error: refused);
        }
        catch (Exception error)
        {
            return Outcome.Undecided(error, caller, target);
        }

        // RelayAsync and Serve both return outcomes instead of throwing for the failures they
        // expect, so the session reaches Dispose below on those paths.
        Outcome outcome = request.Command == Command.Cmis
            ? await RelayAsync(session, request, caller, target, cancellationToken)
                .ConfigureAwait(false)
            : Serve(session, request, caller, target, cancellationToken);
        // When the session cannot be released, an outcome already recorded stands; otherwise
        // what the outcome holds is released and the failure passed on.
        try
        {
            session.Dispose();
        }
        catch (Exception error)
        {
            // A recorded outcome already has its audit entry, so a failure to dispose is dropped
            // and the response is still given.
            if (outcome.Recorded)
            {
                return outcome;
            }

            // If the outcome was not recorded, any open file is released and the dispose failure
            // is thrown, so HandleAsync records the request as undecided with no target.
            Attempt(error, CleanupFailure, outcome.Discard);
            throw;
        }

        return outcome;
    }

    /// <summary>
    /// Serves a file request within the user's session.
    /// </summary>
    private Outcome Serve(
        IUserSession session, Request request, Caller caller, Target target, CancellationToken cancellationToken)
    {
        try
        {
            // The session itself is checked before anything runs in it.
            if (policy.CheckSession(session, caller) is { } sessionRefusal)
            {
                // A refused session returns before anything runs in it; this outcome is not
                // Recorded, so HandleAsync writes it.
                return Outcome.Refused(sessionRefusal, caller, target);
            }

            // Requests that change nothing run directly; changes go through Change.
            if (!request.Command.Changes())
            {
                // A request that changes nothing is not announced. It is recorded once by
                // HandleAsync, using the Response that Execute produced.
                return new Outcome(
                    session.Run(() => Execute(request, target, cancellationToken)), caller, target);
            }
        }
        catch (Exception error)
        {
            // Failures from the policy check or from a non-change are mapped by Failed and
            // recorded by HandleAsync.
            return Failed(error, caller, target);
        }

        // A change runs outside the try above because Change folds every failure into its own
        // settled outcome.
        return Change(session, request, caller, target, cancellationToken);
    }

    private static Outcome Failed(Exception error, Caller caller, Target target)
    {
        // Not-found errors map to AccessDenied, just like an authorization error, so a missing
        // item and a forbidden one get the same refusal.
        return error switch
        {
            RefusedException refused => Outcome.Refused(refused.Reason, caller, target),

            // The item is already there.
            ItemExistsException => new Outcome(Response.Exists, caller, target, Error: error),

            // The share answered; the user cannot act on it as asked.
            UnauthorizedAccessException
            or FileNotFoundException
            or DirectoryNotFoundException
                => Outcome.Refused(Refusal.AccessDenied, caller, target),

            // Anything else leaves the request undecided.
            _ => Outcome.Undecided(error, caller, target),
        };
    }

    /// <summary>
    /// Checks everything about a request that needs no Windows account — its shape, that its
    /// share is offered, and that its paths pass the path rules — and sets the target decided on.
    /// </summary>
    private Refusal? Resolve(Request request, out Target target)
    {
        // Every refusal returned before target is reassigned leaves it at default, so no path from
        // this step is recorded for it.
        target = default;

        // This rejects numeric command values that are not members of the enum, for example a
        // value cast from an out-of-range integer.
        if (!Enum.IsDefined(request.Command))
        {
            return Refusal.RequestMalformed;
        }

        // A request carries either a DMS call or a path, and a DMS call comes only with its own
        // command.
        if ((request.Command == Command.Cmis) != (request.Dms is not null))
        {
            // A Cmis request without a DMS call fails this check, and so does a List request that
            // carries one.
            return Refusal.RequestMalformed;
        }

        if (request.Dms is { } call)
        {
            // A relayed request carries no path fields.
            if (request.Path is not null || request.Query is not null || request.To is not null)
            {
                return Refusal.RequestMalformed;
            }

            // The DMS target is set even when DmsRules refuses the call, so the refusal is
            // recorded against it.
            Refusal? dmsRefusal = DmsRules.Check(call, dms!.Endpoints, out DmsTarget? dmsTarget);
            target = new Target(null, null, dmsTarget);
            return dmsRefusal;
        }

        // Find and search need a query fit to run.
        if (request.Command is Command.Find or Command.Search && !IsQuery(request.Query))
        {
            // The pattern "is Find or Search" is applied before &&, so only Find and Search need a
            // query that passes IsQuery.
            return Refusal.RequestMalformed;
        }

        // A change carries no query.
        if (request.Command.Changes() && request.Query is not null)
        {
            // Non-changes other than Find and Search may still carry a query here.
            return Refusal.RequestMalformed;
        }

        if ((request.Command == Command.Move) != (request.To is not null))
        {
            // A Move needs a destination, and no other command may have one. A Delete with To is
            // malformed, and so is a Move without it.
            return Refusal.RequestMalformed;
        }

        // A search phrase of too many words is refused.
        if (request.Command == Command.Search && SearchSql.Words(request.Query!).Length > SearchSql.MaxWords)
        {
            // The query is not null here, because a Search has already passed IsQuery. A phrase
            // that SearchSql splits into 17 words is refused, while one of 16 words passes.
            return Refusal.RequestMalformed;
        }

        if (request.Path is null)
        {
            // Only a listing may come without a path: it lists the shares.
            return request.Command == Command.List
                ? null
                : Refusal.RequestMalformed;
        }

        if (!SharePath.TryParse(request.Path, out SharePath path))
        {
            // A path that SharePath cannot parse is refused before the allowlist is consulted.
            return Refusal.PathMalformed;
        }

        // Only shares on the allowlist are served.
        if (allowlist.Resolve(path) is not { } share)
        {
            // Only a share path that the allowlist resolves is carried on to the path rules.
            return Refusal.ShareNotAllowed;
        }

        // The path rules settle where a move or a delete goes to.
        Refusal? pathRefusal = PathRules.Check(request.Command, share, request.To, allowlist, files.TrashPath, out SharePath? destination);
        // The target is set before the path refusal is returned, so the record keeps both the
        // share and any destination that PathRules worked out.
        target = new Target(share, destination);
        return pathRefusal;
    }

    /// <summary>
    /// Runs the requested operation. By the time this is called the request has been validated
    /// and the token has logged on as its user; every value it needs has been derived already.
    /// </summary>
    private Response Execute(Request request, Target target, CancellationToken cancellationToken) => request.Command switch
    {
        Command.List => target.Path is null ? files.ListShares(allowlist.Shares) : files.List(target.Path),
        Command.Find => files.Find(target.Path!, request.Query!),
        Command.Search => files.Search(target.Path!, request.Query!),
        Command.Read => files.Open(target.Path!),
        Command.Move => files.Move(target.Path!, target.Destination!, cancellationToken),
        Command.Mkdir => files.CreateFolder(target.Path!, cancellationToken),
        Command.Delete => files.Trash(target.Path!, target.Destination!, cancellationToken),
        _ => throw new UnreachableException($"Unhandled command {request.Command}"),
    };

    /// <summary>
    /// What a query must be: present, no longer than <see cref="MaxQueryLength"/>, and free of
    /// control characters.
    /// </summary>
    private static bool IsQuery([NotNullWhen(true)] string? query) =>
        !string.IsNullOrWhiteSpace(query)
        && query.Length <= MaxQueryLength
        && !query.Any(char.IsControl);

    /// <summary>
    /// Relays a DMS call from inside the user's session. A call that changes nothing is recorded
    /// before it is sent; one that changes something is announced and settled like a file change.
    /// </summary>
    private async Task<Outcome> RelayAsync(
        IUserSession session, Request request, Caller caller, Target target, CancellationToken cancellationToken)
    {
        try
        {
            // The session itself is checked before anything is sent in it.
            if (policy.CheckSession(session, caller) is { } sessionRefusal)
            {
                // As in Serve, the session is checked before anything is sent; unlike Serve, any
                // exception from the check leaves the request undecided.
                return Outcome.Refused(sessionRefusal, caller, target);
            }
        }
        catch (Exception error)
        {
            return Outcome.Undecided(error, caller, target);
        }

        DmsCall call = request.Dms!;
        // SendAsync sets this value through its callback as soon as a reply arrives. That is how
        // the catches below tell a DMS that never answered from one that did.
        int? status = null;

        // A call with no Action changes nothing. It is recorded once before sending, with no stage
        // and no status.
        if (call.Action is null)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Outcome.Undecided(new OperationCanceledException(cancellationToken), caller, target);
            }

            try
            {
                // Nothing is sent unless this record is written.
                Record(request, new Outcome(Response.Unavailable, caller, target));
            }
            catch (Exception error)
            {
                return Outcome.Undecided(error, caller, target);
            }

            try
            {
                Response.Answered answer = await SendAsync(
                    session, call, target.Dms!, null, answered => status = answered, cancellationToken)
                    .ConfigureAwait(false);
                // Marked Recorded because of the record written before sending, so HandleAsync
                // writes no second record with the status.
                return new Outcome(answer, caller, target, Recorded: true, Status: status);
            }
            catch (Exception error)
            {
                // This outcome is not Recorded, so HandleAsync records it together with any status
                // that arrived. An oversized answer becomes TooLarge, keeping its status and
                // location.
                Outcome undecided = Outcome.Undecided(error, caller, target) with { Status = status };
                return error is AnswerTooLargeException tooLarge
                    ? undecided with { Response = new Response.TooLarge(tooLarge.Status, tooLarge.Location) }
                    : undecided;
            }
        }

        // A call with an Action is announced at the Requested stage and then settled at the end,
        // the same way a file change is.
        if (Announce(request, caller, target, cancellationToken) is { } announced)
        {
            return announced;
        }

        Outcome outcome;
        try
        {
            // The content is opened only when the call carries some, and await using disposes the
            // download after the send, whether or not the send succeeds.
            await using (Download? download = call.Content is null
                ? null
                : await call.Content.Open(cancellationToken).ConfigureAwait(false))
            {
                DmsFile? file = download is null
                    ? null
                    : new DmsFile(call.Content!.Name, call.Content.MimeType, download);
                // A cancellation here happens before sending, so status is still null and the
                // change settles as Failed.
                cancellationToken.ThrowIfCancellationRequested();
                Response.Answered answer = await SendAsync(
                    session, call, target.Dms!, file, answered => status = answered, cancellationToken)
                    .ConfigureAwait(false);
                outcome = new Outcome(answer, caller, target, Recorded: true, Status: status);
            }
        }
        // The DMS never answered: the change is recorded as failed.
        catch (Exception error) when (status is null && error is not ChangeUnconfirmedException)
        {
            // A ChangeUnconfirmedException is excluded here even when no status arrived, so it
            // falls through to the unconfirmed catch below.
            outcome = Outcome.Undecided(error, caller, target) with { Recorded = true };
        }
        // Once the DMS has answered, the change may have been made.
        catch (Exception error)
        {
            // For example, a reply with status 42 sets status, and the InvalidDataException thrown
            // in SendAsync then lands here as Unconfirmed.
            outcome = new Outcome(
                Response.Unconfirmed, caller, target, Error: error, Recorded: true, Status: status);
        }

        // Any Answered response counts as Made, whatever its status value. Undecided outcomes
        // settle as Failed.
        ChangeStage stage = outcome.Response switch
        {
            Response.Answered => ChangeStage.Made,
            _ when outcome.Response == Response.Unconfirmed => ChangeStage.Unconfirmed,
            _ => ChangeStage.Failed,
        };
        return Settle(request, outcome, stage);
    }

    /// <summary>
    /// Sends one DMS call within the user's session, reporting the status as soon as it arrives
    /// and handing the reply to the call's own delivery.
    /// </summary>
    private Task<Response.Answered> SendAsync(
        IUserSession session,
        DmsCall call,
        DmsTarget target,
        DmsFile? file,
        Action<int> answered,
        CancellationToken cancellationToken)
    {
        DmsMessage message = new DmsMessage(
            target.Url, target.Endpoint.Auth, call.Action, call.Form, call.Authorization, file);
        // The whole exchange, including delivery of the reply, runs inside the user's session.
        return session.RunAsync<Response.Answered>(() => dms!.Requests.SendAsync<Response.Answered>(
            message,
            async reply =>
            {
                // The status is reported before it is checked, so the caller still knows that the
                // DMS answered even when the status value is then rejected.
                answered(reply.Status);
                if (reply.Status is < 100 or > 599)
                {
                    // Only values from 100 through 599 are accepted. For example, 600 is reported
                    // and then thrown on.
                    throw new InvalidDataException($"The DMS answered with status {reply.Status}, which is none.");
                }

                // The call's own delivery consumes the reply; its size and SHA-256 go into the
                // response.
                Delivered delivered = await call.Deliver(reply, cancellationToken).ConfigureAwait(false);
                return new Response.Answered(
                    reply.Status, reply.Location, reply.ContentType, delivered.Size, delivered.Sha256);
            },
            cancellationToken));
    }

    /// <summary>
    /// What a request was decided to act on: a share path and its destination, or a DMS target.
    /// </summary>
    private readonly record struct Target(SharePath? Path, SharePath? Destination, DmsTarget? Dms = null);

    /// <summary>
    /// What deciding a request came to, with what is recorded about it.
    /// </summary>
    private sealed record Outcome(
        Response Response,
        Caller? Caller = null,
        Target Target = default,
        Refusal? Refusal = null,
        Exception? Error = null,
        bool Recorded = false,
        int? Status = null)
    {
        /// <summary>
        /// A request that was wrong, or one the user may not make: not accessible, and why.
        /// </summary>
        public static Outcome Refused(Refusal refusal, Caller? caller = null, Target target = default) =>
            new(Response.NotAccessible, caller, target, Refusal: refusal);

        /// <summary>
        /// A failure that leaves the request undecided: unavailable, with the failure, and with
        /// the caller and target of whatever part of the request was decided.
        /// </summary>
        public static Outcome Undecided(Exception error, Caller? caller = null, Target target = default) =>
            new(Response.Unavailable, caller, target, Error: error);

        /// <summary>
        /// Releases the file a response holds open.
        /// </summary>
        public void Discard()
        {
            // A File response is the only kind that holds something to dispose; Discard does
            // nothing for any other response.
            if (Response is Response.File file)
            {
                file.Content.Dispose();
            }
        }
    }
}
