namespace Lanromex;

/// <summary>
/// What one attempt to start a service ended in. A caller in the middle of taking a version out
/// reads what happened off this, rather than catching the control manager's exceptions by type.
/// </summary>
/// <param name="Running">Whether the service was running (or had been told to, at the least) when the attempt ended.</param>
/// <param name="WindowsError">Its error type, where the control manager said one and <paramref name="Running"/> is <c>false</c>.</param>
public sealed record ServiceStart(bool Running, string WindowsError)
{
    /// <summary>
    /// One shared instance. Records compare by value, so any new ServiceStart(true, null) equals it
    /// too.
    /// </summary>
    public static ServiceStart Started { get; } = new(Running: true, WindowsError: null);
}
