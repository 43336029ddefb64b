/*
 * Declares the identity steps: finding an account by SID, validating a token, logging on by user
 * principal name, and a disposable session that exposes its user and groups and runs synchronous
 * or async work.
 */
namespace Lanromex;

public interface IAccountDirectory
{
    AdAccount FindBySid(Sid sid);
}

public interface ITokenValidator
{
    Task<TokenVerdict> ValidateAsync(string token, CancellationToken cancellationToken);
}

public interface IUserLogon
{
    IUserSession LogOn(string userPrincipalName);
}

public interface IUserSession : IDisposable
{
    Sid User { get; }
    IReadOnlySet<Sid> Groups { get; }
    T Run<T>(Func<T> action);
    Task<T> RunAsync<T>(Func<Task<T>> action);
}
