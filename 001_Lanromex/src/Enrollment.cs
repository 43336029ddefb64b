/*
 * Declares how the gateway credential is loaded and saved at a path, and how an enrollment request
 * is exchanged with an API for a string.
 */
namespace Lanromex;

public interface ICredentialStore
{
    string Path { get; }
    GatewayCredential Load();
    void Save(GatewayCredential credential);
}

public interface IEnrollmentClient
{
    Task<string> ExchangeAsync(Uri api, EnrollRequest request, CancellationToken cancellationToken);
}
