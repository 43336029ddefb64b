namespace Lanromex;

/// <summary>The rule the program folder has to keep: the service runs as SYSTEM, so only SYSTEM and Administrators may change what lies in there.
/// A download folder moved into <c>Program Files</c> still carries the permissions it had before.</summary>
public static class ProgramFolderRule
{
    /// <summary>The problem with the program folder, null where it has the required shape: the process runs from <see cref="Installer.ProgramPath"/>, the folder lies under <c>Program Files</c>, no folder in the chain down to it and no file or folder below it is a link, and each of them may be changed only by SYSTEM and Administrators.</summary>
    public static string? Problem(IMachine machine, string command)
    {
        string target = Installer.ProgramPath(machine);
        // Windows paths compare case-insensitively, so "C:\PROGRAM FILES\..." matches the expected
        // program path.
        if (!string.Equals(machine.ProcessPath, target, StringComparison.OrdinalIgnoreCase))
            return $"{command} has to be run as {target}; this process is {machine.ProcessPath}.";
        if (!Installer.IsBelow(machine.ProgramFolder, machine.ProgramFiles))
            return $"{machine.ProgramFolder} is not under {machine.ProgramFiles}. The service runs as SYSTEM, so its program has to lie where ordinary users cannot write: unpack the download under {machine.ProgramFiles}, as the guide says, and run install there.";
        // The walk runs from Program Files down to the program folder, then through everything
        // inside it. The first path that fails ends the check, so a report names one path only.
        foreach (string folder in Installer.Chain(machine.ProgramFolder, machine.ProgramFiles).Concat(machine.Inside(machine.ProgramFolder)))
        {
            PathAccess access = machine.Access(folder);
            if (access.ReparsePoint)
            {
                // A link counts whatever its target is: what lies behind it
                // is not protected by the link lying under Program Files.
                string? linked = access.LinkTarget;
                string nature = linked is null ? "not a plain file or folder (it carries a reparse point)" : $"a link to {linked}";
                return $"{folder} is {nature}. What lies behind it is not protected by its lying under {machine.ProgramFiles}. Unpack the download into a real folder there.";
            }
            // Owner and entries are only checked for paths that are not links, since a link
            // returns above.
            if (SettingsAcl.Problem(access.Owner, access.Entries) is { } got)
                return $"{folder} is not protected: {got} The service runs as SYSTEM, so only SYSTEM and Administrators may be able to change what it runs. A folder moved into {machine.ProgramFiles} keeps the permissions it had before: unpack the download there instead, as the guide says.";
        }
        // Null is reached only when every path in the chain and below passed both checks.
        return null;
    }
}
