/*
 * Logs a user on by their UPN alone (a Kerberos S4U logon, which WindowsIdentity makes from a UPN)
 * and runs the gateway's work for them impersonated, so the shares' own permissions decide.
 */
using System.Security;
using System.Security.Principal;

namespace Lanromex.Service;

/// <summary>The user's own Windows logon, made without their password; the gateway must run as LocalSystem to act under it.</summary>
internal sealed class WindowsLogon : IUserLogon
{
    public IUserSession LogOn(string userPrincipalName)
    {
        WindowsIdentity identity;
        try
        {
            identity = new WindowsIdentity(userPrincipalName);
        }
        catch (Exception refused) when (refused is SecurityException or UnauthorizedAccessException)
        {
            throw new LogonRefusedException($"Windows did not log {userPrincipalName} on: {refused.Message}", refused);
        }

        try
        {
            LogonToken.RequireImpersonation(identity.ImpersonationLevel);
            return new Session(identity);
        }
        catch
        {
            identity.Dispose();
            throw;
        }
    }

    private sealed class Session(WindowsIdentity identity) : IUserSession
    {
        public Sid User { get; } = Sid.Parse(identity.User!.Value);

        public IReadOnlySet<Sid> Groups { get; } = LogonToken.Groups(identity.Claims);

        public T Run<T>(Func<T> action) => WindowsIdentity.RunImpersonated(identity.AccessToken, action);

        public Task<T> RunAsync<T>(Func<Task<T>> action) => WindowsIdentity.RunImpersonatedAsync(identity.AccessToken, action);

        public void Dispose() => identity.Dispose();
    }
}
