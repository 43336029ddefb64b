/*
 * Builds paths inside the updater's folder under the program folder, names new attempt folders,
 * reads and writes update.json, and prunes attempt folders older than a day. An attempt name is a
 * 16-character UTC stamp, a hyphen and 32 lowercase hexadecimal digits, 49 characters in all.
 * ClearOldAttempts recognises exactly that shape, so it and NewAttempt must stay in step.
 * Deletions go through Discard, which writes a failure to the output instead of throwing.
 */
using System.Globalization;

namespace Lanromex;

/// <summary>The updater's own folder inside the program folder: one subfolder per attempt holding the package, beside update.json.</summary>
public sealed class UpdateFolder
{
    private IMachine _machine;
    private IUpdateMachine _updates;
    private System.IO.TextWriter _output;

    /// <summary>How the instant an attempt begins is written at the start of its folder's name (UTC, 16 characters).</summary>
    private const string StampFormat = "yyyyMMdd'T'HHmmss'Z'";

    /// <param name="machine">the machine whose program folder this is (IMachine.ProgramFolder).</param>
    /// <param name="updates">the machine's files and clock.</param>
    /// <param name="output">where a failure to clear an attempt is written.</param>
    public UpdateFolder(IMachine machine, IUpdateMachine updates, System.IO.TextWriter output)
    {
        _machine = machine;
        _updates = updates;
        _output = output;
    }

    /// <summary>The updater's folder: ProgramFolder + ``\updates``.</summary>
    public string Path
    {
        get => _machine . ProgramFolder . TrimEnd('\\') + "\\updates";
    }

    /// <summary>update.json in the folder (UpdateRecord).</summary>
    public string RecordPath
    {
        get => Path + "\\update.json";
    }

    /// <summary>The lock file that keeps an update and an uninstall (Uninstaller holds it through LockPathIn) from working on the folder at the same time. It sits in the program folder, outside Path.</summary>
    public string LockPath
    {
        get => LockPathIn(_machine);
    }

    /// <summary>The same file for something that has no UpdateFolder: the uninstall.</summary>
    public static string LockPathIn(IMachine machine)
    {
        // Same trimming as Path. The lock sits beside the updates folder, not in it, so discarding
        // attempt folders never touches it.
        return machine . ProgramFolder . TrimEnd('\\') + "\\update.lock";
    }

    /// <summary>A name for a new attempt: the current instant (StampFormat), a hyphen, then a random GUID as 32 hexadecimal digits.</summary>
    public string NewAttempt()
    {
        // The stamp has 16 characters (8 digits, T, 6 digits, Z), and format N gives 32 lowercase
        // hex digits, so the hyphen lands at index 16 as ClearOldAttempts expects. The invariant
        // culture keeps the digits and calendar independent of the machine's locale.
        return $"{_updates . Now . UtcDateTime . ToString(StampFormat, CultureInfo . InvariantCulture)}-{System.Guid . NewGuid():N}";
    }

    /// <summary>The folder for one attempt: Path + ``\``, then attempt.</summary>
    public string AttemptPath(string attempt)
    {
        return Path + "\\" + attempt;
    }

    /// <summary>gateway.msi inside the attempt's folder (AttemptPath).</summary>
    public string PackagePath(string attempt)
    {
        return AttemptPath(attempt) + "\\gateway.msi";
    }

    /// <summary>update.json as recorded.</summary>
    public UpdateRecord Read()
    {
        return UpdateRecord . Read(_updates . ReadText(RecordPath));
    }

    /// <summary>Writes the record to update.json.</summary>
    public void Save(UpdateRecord record)
    {
        _updates . WriteText(RecordPath, record . Write());
    }

    /// <summary>Removes the attempt folders, named as NewAttempt names them, that began more than a day ago. Anything else in the folder is left alone.</summary>
    public void ClearOldAttempts()
    {
        foreach (string attempt in _updates . Folders(Path))
        {
            // A cheap shape check comes first: anything not 49 characters long with a hyphen at
            // index 16 is skipped untouched.
            if (attempt . Length != 49 || attempt[16] != '-')
            {
                continue;
            }

            // All three checks must hold. The 32 characters after the hyphen must be lowercase
            // hex, so an uppercase GUID is skipped. The first 16 must parse as a UTC stamp. More
            // than one day must have passed by the machine's clock, so a folder exactly one day
            // old is kept.
            if (System . Linq . Enumerable . All(attempt . Substring(17), char . IsAsciiHexDigitLower) && System . DateTime . TryParseExact(attempt . Substring(0, 16), StampFormat, CultureInfo . InvariantCulture, DateTimeStyles . AssumeUniversal | DateTimeStyles . AdjustToUniversal, out System . DateTime created) && _updates . Now . UtcDateTime - created > System.TimeSpan . FromDays(1))
            {
                Discard(attempt);
            }
        }
    }

    /// <summary>Removes an attempt's folder (AttemptPath). A failure is written to the output and left for a later run.</summary>
    public void Discard(string attempt)
    {
        string folder = AttemptPath(attempt);
        try
        {
            // The exception is not rethrown, so ClearOldAttempts moves on to the next folder after
            // a failure.
            _updates . DeleteFolder(folder);
        }
        catch (System.Exception failure)
        {
            _output . WriteLine(folder + " could not be removed (" + failure . Message + "); a later run tries again.");
        }
    }
}
