namespace Lanromex;

/// <summary>
/// Windows refused to log the user on, so the request is refused rather than left undecided.
/// </summary>
public sealed class LogonRefusedException(string message, Exception? inner = null) : Exception(message, inner);
