using System.Reflection;

namespace Lanromex.Service;

/// <summary>What the running copy is, for the gateway to report.</summary>
internal static class ThisBuild
{
    /// <summary>The version of the running copy, taken from its informational version.</summary>
    public static string Version { get; } = ProductVersion.From(
        typeof(ThisBuild).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
}
