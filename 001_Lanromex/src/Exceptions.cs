namespace Lanromex;

/// <summary>The name a change asked for is already taken.</summary>
public sealed class ItemExistsException(string message, Exception? inner = null) : IOException(message, inner);

/// <summary>A change may have been made, and it cannot be said whether it was.</summary>
public sealed class ChangeUnconfirmedException(Exception inner) : IOException("The change may have been made: " + inner.Message, inner);
