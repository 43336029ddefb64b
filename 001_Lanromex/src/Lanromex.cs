/*
 * Turns a relayed command frame into a DMS call and streams the reply or a stored file to an
 * uploader, counting and SHA-256-hashing the bytes against a size cap and an upload deadline.
 * Separately, it judges whether a credential's owner and access entries allow only principals that
 * control the machine, and checks in Active Directory whether each target account already lists
 * the gateway computer for Kerberos delegation, producing a PowerShell grant script when it does
 * not. DmsEndpoint parses and normalizes DMS service URLs and decides which request paths an
 * endpoint covers.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Lanromex
{
    /// <summary>
    /// Holds the collaborators for one gateway connection; every upload it performs goes through
    /// SendAsync, so the byte cap, deadline and hash apply to DMS replies and to stored files
    /// alike.
    /// </summary>
    public sealed class CommandRunner
    {
        private Pipeline pipeline;

        private IUploader uploader;

        private IDownloader downloader;

        private Uri api;

        private const long MinBudgetMs = 1000L;

        private const long MaxBudgetMs = 300000L;

        public CommandRunner(Pipeline pipeline, IUploader uploader, IDownloader downloader, Uri api)
        {
            this.pipeline = pipeline;
            this.uploader = uploader;
            this.downloader = downloader;
            this.api = api;
            // Defaults: a five-minute upload deadline, result margins of 5 and 15 seconds, and an
            // answer cap of 104857600 bytes (100 × 1024 × 1024, i.e. 100 MiB).
            UploadDeadline = TimeSpan.FromMinutes(5L);
            ResultMargin = TimeSpan.FromSeconds(5L);
            ContentResultMargin = TimeSpan.FromSeconds(15L);
            MaxAnswerBytes = 104857600L;
        }

        /// <summary>
        /// These init-only properties can be overridden in an object initializer, which runs after
        /// the constructor has set the defaults above.
        /// </summary>
        internal TimeSpan UploadDeadline { get; init; }

        internal TimeSpan ResultMargin { get; init; }

        internal TimeSpan ContentResultMargin { get; init; }

        internal long MaxAnswerBytes { get; init; }

        /// <summary>
        /// Runs one command frame through the pipeline and answers it. A file or a DMS reply goes to
        /// the frame's own upload ticket, which must lie at the API; a DMS call must end within the
        /// frame's budget, counted from when the frame was received.
        /// </summary>
        public async Task<ResultFrame> RunAsync(CommandFrame frame, long received, CancellationToken cancellationToken)
        {
            // A command that is no name of the enum is handed on as no member of it, so the pipeline
            // refuses it and records that.
            Command command = Enum.TryParse(frame.Command, ignoreCase: true, out Command named) && !char.IsAsciiDigit(frame.Command.FirstOrDefault()) ? named : (Command)(-1);
            bool uploads = command is Command.Read or Command.Cmis;
            if ((uploads && (frame.Upload == null || !IsAt(api, frame.Upload.Url))) || (frame.Content != null && !IsAt(api, frame.Content.Download.Url)))
            {
                return ResultFrame.NotAccessible(frame.Id);
            }

            using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (command == Command.Cmis)
            {
                TimeSpan left = TimeLeft(frame, Stopwatch.GetElapsedTime(received));
                if (left <= TimeSpan.Zero)
                {
                    return ResultFrame.Unavailable(frame.Id);
                }

                budget.CancelAfter(left);
            }

            try
            {
                Request request = new Request(frame.Token, command, frame.Path!, frame.Query!, frame.To, frame.Id, command == Command.Cmis && frame.Url != null ? Relayed(frame) : null);
                Response response = await pipeline.HandleAsync(request, budget.Token).ConfigureAwait(continueOnCapturedContext: false);
                return response switch
                {
                    Response.Entries entries => Listed(frame.Id, entries),
                    Response.File file when uploads => await UploadAsync(frame, file, budget.Token).ConfigureAwait(continueOnCapturedContext: false),
                    Response.Done done => ResultFrame.Done(frame.Id, done.Path.ToString()),
                    Response.Answered answered => ResultFrame.Answered(frame.Id, answered),
                    Response.TooLarge tooLarge => ResultFrame.TooLarge(frame.Id, tooLarge),
                    _ when response == Response.Exists => ResultFrame.Exists(frame.Id),
                    _ when response == Response.Unconfirmed => ResultFrame.Unconfirmed(frame.Id),
                    _ when response == Response.NotAccessible => ResultFrame.NotAccessible(frame.Id),
                    _ => ResultFrame.Unavailable(frame.Id),
                };
            }
            catch (Exception)
            {
                // Whatever was not answered is unavailable; the pipeline has recorded what it decided.
                return ResultFrame.Unavailable(frame.Id);
            }
        }

        /// <summary>
        /// The content download is wrapped in a lambda, so the file is opened only when the DMS
        /// call asks for it; the reply callback uploads the answer to this frame's own upload
        /// ticket.
        /// </summary>
        private DmsCall Relayed(CommandFrame frame)
        {
            CmisContent? content = frame.Content;
            return new DmsCall(frame.Url, frame.Action, frame.Form ?? Array.Empty<FormField>(), content != null ? new DmsContent(content.Name, content.MimeType, cancellation => downloader.OpenAsync(content.Download, cancellation)) : null, frame.Authorization, (reply, cancellation) => DeliverAsync(frame.Upload, reply, cancellation));
        }

        /// <summary>
        /// A declared length over the cap fails before any byte is uploaded; passing the same cap
        /// to SendAsync still stops a body that turns out longer than it declared.
        /// </summary>
        private Task<Delivered> DeliverAsync(UploadTicket ticket, DmsReply reply, CancellationToken cancellationToken)
        {
            if (reply.Length > MaxAnswerBytes)
            {
                throw new AnswerTooLargeException(reply);
            }

            return SendAsync(ticket, reply.Body, reply.Length, MaxAnswerBytes, () => new AnswerTooLargeException(reply), cancellationToken);
        }

        /// <summary>
        /// Example: a 30000 ms budget with content attached and 4 s elapsed leaves 30 − 15 − 4 = 11
        /// s. A missing budget counts as zero, so the result is then negative, as it is whenever
        /// the margin plus the elapsed time exceeds the budget.
        /// </summary>
        internal TimeSpan TimeLeft(CommandFrame frame, TimeSpan elapsed)
        {
            return TimeSpan.FromMilliseconds(frame.BudgetMs ?? 0) - ((frame.Content == null) ? ResultMargin : ContentResultMargin) - elapsed;
        }

        /// <summary>
        /// Accepts only absolute https URLs with no user info, and only when they share an origin
        /// with the API URI.
        /// </summary>
        public static bool IsAt(Uri api, string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri result) || result.Scheme != Uri.UriSchemeHttps || result.UserInfo.Length != 0)
            {
                return false;
            }

            return ApiHttp.SameOrigin(api, result);
        }

        /// <summary>
        /// Copies each entry onto its wire form and carries the Incomplete flag through unchanged.
        /// </summary>
        private static ResultFrame Listed(string id, Response.Entries listed)
        {
            return ResultFrame.Listed(id, [.. listed.Items.Select(item => new WireEntry(item.Path, item.IsDirectory, item.Size, item.Modified, item.Writable))], listed.Incomplete);
        }

        /// <summary>
        /// The await using disposes the file stream after the upload, whether it succeeds or
        /// throws. Files get long.MaxValue as their limit, so the overflow factory is practically
        /// unreachable.
        /// </summary>
        private async Task<ResultFrame> UploadAsync(CommandFrame frame, Response.File file, CancellationToken cancellationToken)
        {
            await using (file.Content.ConfigureAwait(continueOnCapturedContext: false))
            {
                Delivered delivered = await SendAsync(frame.Upload, file.Content, file.Length, long.MaxValue, () => new InvalidOperationException("A file has no cap."), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                return ResultFrame.File(frame.Id, delivered.Size, delivered.Sha256);
            }
        }

        /// <summary>
        /// The linked source cancels when either the caller's token fires or UploadDeadline passes,
        /// whichever comes first.
        /// </summary>
        private async Task<Delivered> SendAsync(UploadTicket ticket, Stream content, long? length, long limit, Func<Exception> tooLarge, CancellationToken cancellationToken)
        {
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                HashedStream counted = new HashedStream(content, hash, limit);
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                deadline.CancelAfter(UploadDeadline);
                try
                {
                    await uploader.UploadAsync(ticket, counted, length, deadline.Token).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception) when (counted.Overflowed)
                {
                    throw tooLarge();
                }

                // Size and hash cover exactly the bytes the uploader pulled through the stream;
                // the hash is lowercase hex.
                return new Delivered(counted.Count, Convert.ToHexStringLower(hash.GetHashAndReset()));
            }
        }
        /// <summary>
        /// A read-only, forward-only wrapper that hashes and counts every byte read and fails once
        /// the total would pass the limit. Length throws, so an uploader must take the size from
        /// the separate length argument.
        /// </summary>
        private sealed class HashedStream : Stream
        {
            private Stream inner;

            private IncrementalHash hash;

            private long limit;

            public long Count { get; private set; }

            /// <summary>
            /// Once set, this flag stays true for the life of the stream; SendAsync reads it to
            /// tell an overflow from other upload failures.
            /// </summary>
            public bool Overflowed { get; private set; }

            public override bool CanRead => true;

            public override bool CanSeek => false;

            public override bool CanWrite => false;

            public override long Length => throw new NotSupportedException();

            public override long Position
            {
                get
                {
                    return Count;
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public HashedStream(Stream inner, IncrementalHash hash, long limit)
            {
                this.inner = inner;
                this.hash = hash;
                this.limit = limit;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Only the bytes actually read are passed to Took; a read of zero at end of stream
                // leaves Count and the hash unchanged.
                return Took(buffer.AsSpan(offset, inner.Read(buffer, offset, count)));
            }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default(CancellationToken))
            {
                int read = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                return Took(buffer.Span.Slice(0, read));
            }

            /// <summary>
            /// Routes array-based async reads through the Memory overload, so both async paths
            /// count and hash in Took.
            /// </summary>
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// The check runs before hashing, so the chunk that overflows is neither hashed nor
            /// counted. Example: with limit 100 and Count 90, a 10-byte read brings Count to
            /// exactly 100 and is allowed, while an 11-byte read throws.
            /// </summary>
            private int Took(ReadOnlySpan<byte> read)
            {
                if (Count + read.Length > limit)
                {
                    Overflowed = true;
                    throw new IOException($"More than {limit} bytes.");
                }

                hash.AppendData(read);
                Count += read.Length;
                return read.Length;
            }
        }
    }
    public static class CredentialAcl
    {
        /// <summary>
        /// Returns null when the credential is acceptable, otherwise one sentence giving the first
        /// reason. An unreadable owner is checked first, then the owner itself, then the access
        /// entries.
        /// </summary>
        public static string? Problem(string? owner, IEnumerable<SettingsAcl.Entry> entries)
        {
            if (owner == null)
            {
                return "Its owner cannot be read.";
            }

            if (!LocalTrust.ControlsTheMachine(owner))
            {
                return "It is owned by " + owner + ".";
            }

            // Deny entries and entries granting no rights are ignored; only the first allowing
            // entry held by another principal is reported. An empty entry list passes once the
            // owner passes.
            SettingsAcl.Entry? entry = entries.FirstOrDefault(entry => entry.Allows && entry.Rights != SettingsFolderRights.None && !LocalTrust.ControlsTheMachine(entry.Sid));
            if (entry != null)
            {
                return entry.Sid + " may open it.";
            }

            return null;
        }
    }
    public static class Delegation
    {
        public sealed record Finding(string Server, State State, string Detail);

        public enum State
        {
            Set,
            NotFound,
            Unknown,
            DomainController
        }

        /// <summary>
        /// Server names are de-duplicated case-insensitively, and an empty list returns before
        /// Active Directory is queried. The gateway's own account is looked up once, with its DNS
        /// name checked; if that lookup fails, every server gets Unknown with the same reason.
        /// </summary>
        public static IReadOnlyList<Finding> Check(IEnumerable<string> servers, IMachine machine)
        {
            List<string> names = servers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0)
            {
                return Array.Empty<Finding>();
            }

            (ComputerAccount? Account, string Problem) gatewayAccount = Find(machine, machine.Name, machine.DnsName, null);
            if (gatewayAccount.Account == null)
            {
                return [.. names.Select(server => new Finding(server, State.Unknown, gatewayAccount.Problem))];
            }

            return [.. names.Select(server => Check(server, gatewayAccount.Account, machine))];
        }

        /// <summary>
        /// Endpoints whose host DmsSpn.Host cannot turn into a name become Unknown findings,
        /// de-duplicated by IdnHost and placed first in the result. The resolved names are
        /// de-duplicated separately and checked against the gateway's account.
        /// </summary>
        public static IReadOnlyList<Finding> CheckWeb(IEnumerable<Uri> endpoints, IMachine machine)
        {
            List<(string Host, string? Name)> hosts = endpoints.Select(endpoint => (endpoint.IdnHost, DmsSpn.Host(endpoint, machine.CanonicalHostName))).ToList();
            IEnumerable<Finding> unresolved = from host in hosts.Where(entry => entry.Name == null).Select(entry => entry.Host).Distinct(StringComparer.OrdinalIgnoreCase)
                                              select new Finding(host, State.Unknown, "DNS does not resolve this name, so no Kerberos ticket can be asked for it.");
            List<string> names = hosts.Select(entry => entry.Name).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0)
            {
                return [.. unresolved];
            }

            (ComputerAccount? Account, string Problem) gatewayAccount = Find(machine, machine.Name, machine.DnsName, null);
            if (gatewayAccount.Account == null)
            {
                return [.. unresolved, .. names.Select(host => new Finding(host, State.Unknown, gatewayAccount.Problem))];
            }

            return [.. unresolved, .. names.Select(host => CheckWeb(host, gatewayAccount.Account, machine))];
        }

        public static string GrantCommands(Sid fileServer, Sid gateway, bool user = false)
        {
            // The script identifies both accounts by SID and stops at the first error. It appends
            // the gateway's distinguished name to the target's existing
            // PrincipalsAllowedToDelegateToAccount list, and the Where-Object filter drops empty
            // items, so a target with no list yet gets just the gateway. The user flag switches
            // only the target's cmdlets; the gateway is always read as a computer.
            return $"& {{\n    $ErrorActionPreference = 'Stop'\n    $fs = Get-AD{(user ? "User" : "Computer")} -Identity '{fileServer.Value}' -Properties PrincipalsAllowedToDelegateToAccount\n    $gw = Get-ADComputer -Identity '{gateway.Value}'\n    Set-AD{(user ? "User" : "Computer")} $fs -PrincipalsAllowedToDelegateToAccount (@($fs.PrincipalsAllowedToDelegateToAccount) + $gw.DistinguishedName | Where-Object {{ $_ }})\n}}";
        }

        public static string AccountName(string server)
        {
            // Takes the first DNS label: "fs01.corp.local" gives "fs01", and a name with no dot is
            // returned whole.
            return server.Split('.')[0];
        }

        private static Finding Check(string server, ComputerAccount gateway, IMachine machine)
        {
            var (account, problem) = Find(machine, AccountName(server), server.Contains('.', StringComparison.Ordinal) ? server : null, server);
            if (account == null)
            {
                return new Finding(server, State.Unknown, problem);
            }

            return Judge(server, account, gateway);
        }

        private static Finding CheckWeb(string host, ComputerAccount gateway, IMachine machine)
        {
            ComputerAccount serviceAccount;
            try
            {
                // An account registered for the HTTP SPN of the host takes precedence. A null
                // result falls back to the computer account named after the host, and a failed
                // query becomes Unknown.
                serviceAccount = machine.FindServiceAccount("HTTP/" + host);
            }
            catch (Exception ex)
            {
                return new Finding(host, State.Unknown, "Active Directory could not be asked: " + ex.Message);
            }

            if (serviceAccount != null)
            {
                return Judge(host, serviceAccount, gateway);
            }

            return Check(host, gateway, machine);
        }

        /// <summary>
        /// The order matters: an unusable SID or an unknown domain-controller flag yields Unknown,
        /// a domain controller is reported before its list is consulted, and only a target whose
        /// list lacks the gateway SID (compared ordinally) gets NotFound with the grant script as
        /// its detail. Set and DomainController carry an empty detail.
        /// </summary>
        private static Finding Judge(string server, ComputerAccount target, ComputerAccount gateway)
        {
            if (!Sid.TryParse(target.Sid, out Sid fileServer) || !Sid.TryParse(gateway.Sid, out Sid gatewaySid))
            {
                return new Finding(server, State.Unknown, "Active Directory returned a " + (target.IsUser ? "user" : "computer") + " account without a usable SID.");
            }

            if (!target.IsDomainController.HasValue)
            {
                return new Finding(server, State.Unknown, "Active Directory does not say whether " + target.Name + " is a domain controller.");
            }

            if (target.IsDomainController.Value)
            {
                return new Finding(server, State.DomainController, string.Empty);
            }

            if (target.MayDelegate.Contains(gateway.Sid, StringComparer.Ordinal))
            {
                return new Finding(server, State.Set, string.Empty);
            }

            return new Finding(server, State.NotFound, GrantCommands(fileServer, gatewaySid, target.IsUser));
        }

        /// <summary>
        /// Returns either an account with an empty problem or null with a reason, never both. A
        /// null dnsName skips the DNS host-name comparison, which is otherwise case-insensitive.
        /// </summary>
        private static (ComputerAccount? Account, string Problem) Find(IMachine machine, string name, string? dnsName, string? aliasFor)
        {
            ComputerAccount computer;
            try
            {
                computer = machine.FindComputer(name);
            }
            catch (Exception ex)
            {
                return (Account: null, Problem: "Active Directory could not be asked: " + ex.Message);
            }

            if (computer == null)
            {
                string text = ((aliasFor == null) ? string.Empty : (" If " + aliasFor + " is an alias, look at the file server behind it."));
                return (Account: null, Problem: "Active Directory has no computer account named " + name + "." + text);
            }

            if (dnsName != null && !string.Equals(computer.DnsHostName, dnsName, StringComparison.OrdinalIgnoreCase))
            {
                return (Account: null, Problem: $"The computer account {computer.Name} found in Active Directory is {computer.DnsHostName ?? "one without a DNS name"}, not {dnsName}.");
            }

            return (computer, string.Empty);
        }
    }
    /// <summary>
    /// Origin holds only scheme, host and port, and Prefix holds the path with no trailing slash,
    /// possibly empty.
    /// </summary>
    public sealed record DmsEndpoint(Uri Origin, string Prefix, DmsAuth Auth, bool Writable)
    {
        public const int MaxEndpoints = 50;

        public const int MaxUrlLength = 2048;

        public static string Name(DmsAuth auth)
        {
            // Any value other than Negotiate maps to "passthrough"; ParseAuth reverses this and
            // matches only the exact lowercase words.
            if (auth != DmsAuth.Negotiate)
            {
                return "passthrough";
            }

            return "negotiate";
        }

        public static DmsAuth? ParseAuth(string? text)
        {
            switch (text)
            {
                case "negotiate":
                    return DmsAuth.Negotiate;
                case "passthrough":
                    return DmsAuth.Passthrough;
                default:
                    return null;
            }
        }

        public string Url => Origin.GetLeftPart(UriPartial.Authority) + Prefix;

        public static bool TryParse(string? url, DmsAuth auth, bool writable, [NotNullWhen(true)] out DmsEndpoint? endpoint, out string? problem)
        {
            endpoint = null;
            // The generic message is set up front, so each early false return reports it. Only the
            // path-spelling case below replaces it.
            problem = "'" + url + "' is not the service URL of a DMS: https, a host, a path, and no user, query or fragment (https://dms.example.local/cmis/browser).";
            if (url == null || url.Length > MaxUrlLength)
            {
                return false;
            }

            DmsUrl.Parts parts = DmsUrl.Split(url);
            if (parts == null || parts.Query != null)
            {
                return false;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri result) || result.Scheme != Uri.UriSchemeHttps || result.Host.Length == 0)
            {
                return false;
            }

            // Rejects a path that Uri would rewrite, such as "/cmis/./browser", which Uri sends as
            // "/cmis/browser". An empty path skips this check.
            if (parts.Path.Length > 0 && parts.Path != result.AbsolutePath)
            {
                problem = $"'{url}' spells its path otherwise than it is sent: write it as {result.GetLeftPart(UriPartial.Path)}.";
                return false;
            }

            endpoint = new DmsEndpoint(new Uri(result.GetLeftPart(UriPartial.Authority)), parts.Path.TrimEnd('/'), auth, writable);
            return true;
        }

        /// <summary>
        /// Matches only on a segment boundary: the prefix "/cmis" covers "/cmis" and "/cmis/x" but
        /// not "/cmisx". An empty prefix covers the empty path and every path starting with '/'.
        /// </summary>
        public bool Covers(string path)
        {
            if (path.StartsWith(Prefix, StringComparison.Ordinal))
            {
                if (path.Length != Prefix.Length)
                {
                    return path[Prefix.Length] == '/';
                }

                return true;
            }

            return false;
        }
    }
}
