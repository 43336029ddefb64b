namespace Lanromex;

/// <summary>The size and SHA-256 hash of what was delivered.</summary>
public sealed record Delivered(long Size, string Sha256);
