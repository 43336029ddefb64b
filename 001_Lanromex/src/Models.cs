/*
 * Records for the enrollment exchange: the request's id, code and version, and the secret
 * returned.
 */
namespace Lanromex;

public sealed record EnrollRequest(string Id, string Code, string Version);

public sealed record EnrollResponse(string Secret);
