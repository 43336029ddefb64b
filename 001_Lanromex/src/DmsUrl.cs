/*
 * Checks whether a document-server URL can be forwarded exactly as written, and splits it by plain
 * string search with no decoding. Split returns null for anything that could read differently once
 * decoded. ForLog reuses Split, so a logged URL drops its query. NamesCmisAction looks for the
 * actions parameter under any case or escaping.
 */
namespace Lanromex;

using System.Linq;

/// <summary>Splits a CMIS endpoint URL into scheme, authority, path and query.</summary>
public static class DmsUrl
{
	// Encodings of ".", "/", "\", ";" and "%", which a site may decode before it checks the path.
	private static readonly string[] Ambiguous = new[] { "%2e", "%2f", "%5c", "%3b", "%25" };

	/// <summary>
	/// The query parameter that carries the CMIS actions of a browser binding.
	/// </summary>
	public const string CmisAction = "cmisaction";

	/// <summary>
	/// Splits a URL into scheme, authority, path and query.
	///
	/// Null for anything the policy may not forward: control characters, a fragment, credentials ("@" in
	/// the authority), "\" in the authority or the path, an ambiguous percent-encoding in the path, or a
	/// "." or ".." segment, since a site may decode either before it checks. What is forwarded is therefore
	/// exactly what is checked.
	/// </summary>
	public static Parts? Split(string url)
	{
		// The range test refuses spaces, control characters, DEL and every non-ASCII character, so
		// a tab or a Unicode lookalike anywhere makes the whole URL null.
		if (url.Any(c => c <= ' ' || c > '~') || url.Contains('#', StringComparison.Ordinal))
		{
			return null;
		}

		var slashes = url.IndexOf("://", StringComparison.Ordinal);
		if (slashes <= 0)
		{
			return null;
		}

		var rest = url[(slashes + 3)..];
		var queryAt = rest.IndexOf('?', StringComparison.Ordinal);
		var beforeQuery = queryAt < 0 ? rest : rest[..queryAt];

		var pathAt = beforeQuery.IndexOf('/', StringComparison.Ordinal);
		var authority = pathAt < 0 ? beforeQuery : beforeQuery[..pathAt];
		var path = pathAt < 0 ? string.Empty : beforeQuery[pathAt..];

		if (
			authority.Length == 0
			|| authority.Contains('@', StringComparison.Ordinal)
			|| authority.Contains('\\', StringComparison.Ordinal)
			|| !IsClean(path)
		)
		{
			return null;
		}

		return new Parts(
			url[..slashes],
			authority,
			path,
			queryAt < 0 ? null : rest[(queryAt + 1)..]
		);
	}

	/// <summary>
	/// Whether a query names the CMIS actions parameter. Each parameter name is unescaped, with "+" read as
	/// a space, and a parameter named in any case is the parameter named: "CmisAction" does not slip past.
	/// </summary>
	public static bool NamesCmisAction(string query)
	{
		// Both "&" and ";" separate pairs, and only the text before the first "=" is the name. For
		// example, "a=1;CMIS%61ction=x" unescapes to "CMISaction", which matches.
		return query
			.Split('&', ';')
			.Any(pair => IsCmisAction(Uri.UnescapeDataString(pair.Split('=', 2)[0].Replace('+', ' '))));
	}

	/// <summary>The name is the parameter, whatever its case.</summary>
	public static bool IsCmisAction(string name) =>
		string.Equals(name, CmisAction, StringComparison.OrdinalIgnoreCase);

	/// <summary>A url as the logs may print it: the scheme, the authority and the path, the query never.</summary>
	public static string? ForLog(string? url)
	{
		if (url is null)
		{
			return null;
		}

		var parts = Split(url);
		if (parts is not null)
		{
			return $"{parts.Scheme}://{parts.Authority}{parts.Path}";
		}

		// A URL that Split refuses is still logged as host, port and path from Uri, which leaves
		// out the query. Anything without a host prints as a fixed marker rather than being
		// echoed.
		return Uri.TryCreate(url, UriKind.Absolute, out var fallback) && fallback.Host.Length > 0
			? $"{fallback.Scheme}://{fallback.Host}:{fallback.Port}{fallback.AbsolutePath}"
			: "(not a URL)";
	}

	/// <summary>A path that may leave unchanged: nothing that could decode to another request.</summary>
	private static bool IsClean(string path)
	{
		if (path.Contains('\\', StringComparison.Ordinal))
		{
			return false;
		}

		// The match ignores case, so "%2E" is refused like "%2e". Refusing "%25" stops a double
		// encoding such as "%252e" from decoding into one of the others.
		if (Ambiguous.Any(encoded => path.Contains(encoded, StringComparison.OrdinalIgnoreCase)))
		{
			return false;
		}

		// A "." or ".." segment, parameters after ";" aside, is refused: the path forwarded is the path checked.
		return !path.Split('/').Any(segment =>
		{
			// "/a/..;x/b" has the segment "..;x", whose name ".." is refused. An empty path gives
			// a single empty segment and passes.
			var name = segment.Split(';')[0];
			return name is "." or "..";
		});
	}

	/// <summary>A URL split into the parts used for prefix matching.</summary>
	public sealed record Parts(string Scheme, string Authority, string Path, string? Query);
}
