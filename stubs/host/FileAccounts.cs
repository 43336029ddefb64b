/*
 * STAND-IN for Active Directory's user accounts and the LSA logon: accounts.txt in the machine
 * folder holds a row per account (SID, UPN, flags disabled/notdelegated/admin or -, group SIDs or
 * -, and optionally a Linux uid). A logon yields that user's SID and groups and runs the action as
 * this process; where the row names a uid, the action's file access runs under that uid (the
 * thread's setfsuid), so the folders' own permission bits apply, as NTFS permissions do under
 * Windows impersonation.
 */
using System.Runtime.InteropServices;

namespace Lanromex.Stubs;

internal sealed class FileAccounts : IAccountDirectory, IUserLogon
{
    private static IEnumerable<string[]> Rows => MachineFolder.Rows("accounts.txt").Where(row => row.Length >= 4);

    public AdAccount FindBySid(Sid sid) =>
        Rows.Where(row => Sid.TryParse(row[0], out var found) && found == sid).Select(row =>
        {
            var flags = MachineFolder.List(row[2]);
            return new AdAccount(Sid.Parse(row[0]), row[1] == "-" ? null : row[1], flags.Contains("disabled"), flags.Contains("notdelegated"), flags.Contains("admin"));
        }).FirstOrDefault()!;

    public IUserSession LogOn(string userPrincipalName)
    {
        var row = Rows.FirstOrDefault(row => string.Equals(row[1], userPrincipalName, StringComparison.OrdinalIgnoreCase))
            ?? throw new LogonRefusedException($"There is no account {userPrincipalName}.");
        if (MachineFolder.List(row[2]).Contains("disabled"))
        {
            throw new LogonRefusedException($"The account {userPrincipalName} is disabled.");
        }

        return new Session(Sid.Parse(row[0]), MachineFolder.List(row[3]).Select(Sid.Parse).ToHashSet(), row.Length > 4 ? uint.Parse(row[4], System.Globalization.CultureInfo.InvariantCulture) : null);
    }

    [DllImport("libc", EntryPoint = "setfsuid")]
    private static extern int SetFileSystemUser(uint uid);

    private sealed class Session(Sid user, IReadOnlySet<Sid> groups, uint? uid) : IUserSession
    {
        public Sid User => user;

        public IReadOnlySet<Sid> Groups => groups;

        public T Run<T>(Func<T> action)
        {
            if (uid is not { } asUser)
            {
                return action();
            }

            var was = (uint)SetFileSystemUser(asUser);
            try
            {
                return action();
            }
            finally
            {
                SetFileSystemUser(was);
            }
        }

        public Task<T> RunAsync<T>(Func<Task<T>> action) => action();

        public void Dispose()
        {
        }
    }
}
