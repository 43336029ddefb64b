/*
 * STAND-IN for the DPAPI-protected credential file: the credential is kept as its stored text in
 * credential.txt in the machine folder, unencrypted.
 */
namespace Lanromex.Stubs;

internal sealed class FileCredentialStore : ICredentialStore
{
    public string Path => System.IO.Path.Combine(MachineFolder.Root, "credential.txt");

    public GatewayCredential? Load() =>
        !File.Exists(Path) ? null
        : GatewayCredential.FromStored(File.ReadAllText(Path)) ?? throw new LanromexSettingsException($"{Path} cannot be read: it is damaged.");

    public void Save(GatewayCredential credential) => File.WriteAllText(Path, credential.ToStored());
}
