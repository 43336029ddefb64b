namespace Lanromex;

/// <summary>
/// A share the gateway serves, the local folder it lives in, and whether it may be written to.
/// </summary>
public sealed record ShareArgument(SharePath Share, string LocalFolder, bool Writable = false);
