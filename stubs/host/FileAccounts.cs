/*
 * STAND-IN for Active Directory's user accounts and the LSA logon: accounts.txt in the machine
 * folder holds a row per account (SID, UPN, flags disabled/notdelegated/admin or -, group SIDs or
 * -). A logon yields that user's SID and groups and runs the action as this process.
 */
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

        return new Session(Sid.Parse(row[0]), MachineFolder.List(row[3]).Select(Sid.Parse).ToHashSet());
    }

    private sealed class Session(Sid user, IReadOnlySet<Sid> groups) : IUserSession
    {
        public Sid User => user;

        public IReadOnlySet<Sid> Groups => groups;

        public T Run<T>(Func<T> action) => action();

        public Task<T> RunAsync<T>(Func<Task<T>> action) => action();

        public void Dispose()
        {
        }
    }
}
