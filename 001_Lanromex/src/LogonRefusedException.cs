namespace Lanromex;

/// <summary>
/// Opening a directory connection failed with the listener refusing — nothing there on the port —
/// the one condition a caller recovers from by retrying, which is why it is not left to whichever
/// transport-specific exception type happens to carry it.
/// </summary>
public sealed class LogonRefusedException(string message, Exception? inner = null) : Exception(message, inner);
