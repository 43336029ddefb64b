namespace Lanromex;

public interface IMachine
{
    bool IsElevated { get; }
    string Name { get; }
    string DnsName { get; }
    string ProductType { get; }
    string ProgramFiles { get; }
    string ProgramFolder { get; }
    string ProcessPath { get; }
    PathAccess Access(string path);
    IEnumerable<string> Inside(string folder);
    string SettingsPath { get; }
    bool HasSettings { get; }
    /// <summary>
    /// replace decides whether settings that already exist may be overwritten.
    /// </summary>
    void WriteSettings(string text, bool replace);
    LanromexSettings LoadSettings();
    /// <summary>
    /// Nullable result: null when no group of that name is found.
    /// </summary>
    Sid? FindGroup(string name);
    IReadOnlyList<string> LocalShare(string share);
    string RegisteredService();
    void CreateService(string programPath);
    void ConfigureService();
    void StopService();
    ServiceStart StartService();
    void DeleteService();
    ComputerAccount FindComputer(string name);
    /// <summary>
    /// The account a service principal name is registered to; null when none is.
    /// </summary>
    ComputerAccount? FindServiceAccount(string servicePrincipalName);
    /// <summary>
    /// The name DNS resolves a host name to; a SocketException when it resolves none.
    /// </summary>
    string CanonicalHostName(string host);
}
