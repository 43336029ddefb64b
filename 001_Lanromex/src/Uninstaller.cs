/*
 * Removes the gateway's Windows service, its two scheduled tasks and the installer's note, then
 * prints guidance for what stays behind. Run refuses to change anything when the process is not
 * elevated or when the registered service runs a program outside this folder. Otherwise it takes
 * the update lock through Hold, so a running update is waited out before anything is removed. Each
 * removal goes through Step, which turns an exception into a printed line and a count of 1, so one
 * failure does not stop the others. The counts add up to the exit code. The settings file and the
 * stored credential are read only to tailor the guidance, and either may be missing.
 */
namespace Lanromex;

/// <summary>Takes the gateway off this machine: the service, the two tasks and the installer's note. What it leaves (the program folder, the gateway's registration, the delegations, the Active Directory group, the permission in Entra) is listed for the person to remove.</summary>
public sealed class Uninstaller
{
    /// <summary>
    /// Set once by the constructor and shared by Run, Hold and the helpers; every message of the
    /// run, failures included, goes to _output.
    /// </summary>
    private IMachine _machine;
    private IUpdateMachine _updates;
    private ICredentialStore _credentials;
    private System.IO.TextWriter _output;

    public const int FromInstallerEventId = 1103;

    /// <summary>How long Hold waits for an update in progress to let go of the lock.</summary>
    public static readonly System.TimeSpan UpdateWait = System.TimeSpan.FromMinutes(10);

    public Uninstaller(IMachine machine, IUpdateMachine updates, ICredentialStore credentials, System.IO.TextWriter output)
    {
        _machine = machine;
        _updates = updates;
        _credentials = credentials;
        _output = output;
    }

    /// <returns>0 on a clean removal, 1 when nothing was changed (not elevated, or the service runs another folder's program) or when anything could not be removed.</returns>
    public int Run()
    {
        // Checked first, so a run without elevation returns 1 without touching the lock, the
        // tasks, the service or the note.
        if (!_machine.IsElevated)
        {
            _output . WriteLine("Removing the service needs administrator rights: run this from an elevated prompt (Run as administrator). Nothing was changed.");
            return 1;
        }

        // null when no service is registered. Otherwise Installer.RunsProgram compares the value
        // with this folder's program path, and the refusal message quotes it as what the service
        // runs.
        string service = _machine.RegisteredService();
        if (service != null && !Installer.RunsProgram(service, Installer.ProgramPath(_machine)))
        {
            // acting on *this* folder's location would delete the registration of whichever copy still owns it and leave that service without a program.
            _output . WriteLine($"The service 'lorvibex On-Premises Gateway' runs {service}, not the program in this folder. Run 'lorvibex-gateway uninstall' in its folder, or if that folder is gone: sc.exe delete \"lorvibex On-Premises Gateway\"{System.Environment.NewLine}Nothing was changed.");
            return 1;
        }

        // Taken before the tasks and the service go, and held until the end: an update that is running is waited out first (Hold).
        System.IDisposable held = Hold();
        int failures;
        string[] tasks;
        int number;
        // Set inside the task lambda before DeleteTask is called, so it is true whenever the
        // installation task existed, even when deleting it then failed.
        bool installationTask = false;
        LanromexSettings settings;
        try
        {
            // Read inside the try so the lock is released even if it throws. It returns null on a
            // missing or unreadable file, and every later use of settings checks for that.
            settings = ReadSettings();
            failures = 0;

            tasks = new[] { GatewayTasks.Installation, GatewayTasks.Update };
            // Both names are always tried: a failure on the first is counted by Step and the loop
            // goes on to the second.
            for (number = 0; number < tasks.Length; number++)
            {
                string name = tasks[number];
                failures += Step("The task '" + name + "'", () =>
                {
                    // A task that does not exist counts as removed: the lambda returns without
                    // output, and Step returns 0.
                    if (_updates . Task(name) == null)
                    {
                        return;
                    }

                    if (name == GatewayTasks.Installation)
                    {
                        installationTask = true;
                    }

                    _updates . DeleteTask(name);
                    _output . WriteLine($"Removed the task '{name}'.");
                });
            }

            // No registered service is not a failure; the run still deletes the note and prints
            // the guidance.
            if (service == null)
            {
                _output . WriteLine("No service named 'lorvibex On-Premises Gateway' is registered.");
            }
            else
            {
                // Carries RemoveService's result out of the lambda: 1 when the service is still
                // registered after deletion. If RemoveService throws instead, Step counts 1 and
                // marked stays 0, so either way the service adds at most 1.
                int marked = 0;
                failures += Step("The service 'lorvibex On-Premises Gateway'", () =>
                {
                    marked = RemoveService();
                });
                failures += marked;
            }

            // Deleted whether or not a service was registered; the note's path doubles as the
            // label in a failure line.
            failures += Step(InstallNote . PathIn(_machine), () =>
            {
                _updates . DeleteFile(InstallNote . PathIn(_machine));
            });

            // Removing the task does not stop an installation it had already launched, hence the
            // warning only when that task was found.
            if (installationTask)
            {
                _output . WriteLine("An installation the updater's task had already started is beyond reach: if one runs, it registers the service again when it ends. If the service is back afterwards (sc.exe query \"lorvibex On-Premises Gateway\"), run 'lorvibex-gateway uninstall' again.");
            }

            // what was deliberately left.
            _output . WriteLine();
            _output . WriteLine("Left for you (the guide, under Removing, has the commands):");
            _output . WriteLine("  The gateway's files in " + _machine . ProgramFolder + ", settings file included.");
            // A null id switches the guidance to the wording that points at the Event Log instead
            // of naming the gateway.
            string enrolled = EnrolledAs();
            _output . WriteLine(enrolled == null ? $"  The gateway at lorvibex, if no machine is to run it any more: Revoke it under On-Premises Gateway in the lorvibex store. The latest 'Connected to lorvibex' entry {GatewayLink.NoteEventId} in the Event Log names the gateway this machine last connected as: check on its row (name, last connection) that it is this machine's before you revoke it. A revoked gateway never connects again, from any machine." : $"  The gateway {enrolled} at lorvibex, if no machine is to run it any more: Revoke it under On-Premises Gateway in the lorvibex store. A revoked gateway never connects again, from any machine.");
            // Keeps the allowlisted shares that have no local mount, takes their servers, and
            // removes duplicates regardless of case, keeping the first spelling met. For example,
            // shares on FS1, fs1 and a mounted share give one line for FS1. Without settings the
            // list is empty, and the generic line below stands in.
            foreach (string server in settings == null ? new System.Collections.Generic.List<string>() : System.Linq . Enumerable . ToList(System.Linq . Enumerable . Distinct(System.Linq . Enumerable . Select(System.Linq . Enumerable . Where(settings . Allowlist . Shares, share => settings . Mounts . LocalFolder(share) == null), share => share . Server), System.StringComparer . OrdinalIgnoreCase)))
            {
                _output . WriteLine("  The delegation from " + server + " to this machine, if you set it.");
            }

            if (settings == null)
            {
                _output . WriteLine("  The delegation from each file server to this machine, if you set it.");
            }

            _output . WriteLine("If this was your last gateway, also:");
            // The access group can be named only when the settings were read.
            _output . WriteLine(settings == null ? "  The access group in Active Directory." : $"  The access group in Active Directory ({settings . Identity . AccessGroup}).");
            _output . WriteLine("  The permission in Entra: delete 'lorvibex On-Premises Gateway' under Enterprise applications. Every gateway of the tenant depends on it.");
            // 0 only when no Step failed and the service did not linger; the failures are not
            // broken down in the exit code.
            return failures == 0 ? 0 : 1;
        }
        finally
        {
            // held is null when Hold gave up waiting or could not open the lock file; then there
            // is nothing to release.
            if (held != null)
            {
                held . Dispose();
            }
        }
    }

    /// <summary>Takes the folder's lock (UpdateFolder . LockPathIn) and waits out an update that still has it. null when the wait ran out or the lock file could not be opened (both said here); the removal goes on either way.</summary>
    private System.IDisposable Hold()
    {
        try
        {
            // A null return is taken to mean the wait of UpdateWait ran out while another holder
            // kept the lock.
            System.IDisposable held = _updates . Lock(UpdateFolder . LockPathIn(_machine), UpdateWait);
            if (held != null)
            {
                return held;
            }

            _output . WriteLine($"An update still ran after {UpdateWait . TotalMinutes} minutes. " + "The gateway is removed all the same; afterwards, delete in the Task Scheduler any task of the gateway that is left, and run 'lorvibex-gateway uninstall' again if the service is back.");
        }
        catch (System.Exception failure)
        {
            _output . WriteLine($"{UpdateFolder . LockPathIn(_machine)} could not be opened ({failure . Message}), so no update was kept from handing a package over meanwhile. " + "The gateway is removed all the same; afterwards, delete in the Task Scheduler any task of the gateway that is left, and run 'lorvibex-gateway uninstall' again if the service is back.");
        }

        // Both failure paths end here, and Run goes on with the removal without a lock.
        return null;
    }

    /// <returns>what was left to look after: 1 when the service is still registered after its deletion, 0 when it is gone.</returns>
    private int RemoveService()
    {
        try
        {
            _machine.StopService();
        }
        catch (System.Exception failure)
        {
            // not failing yet: the service may have been stopped already, and whether it is still registered below is what says whether the removal worked.
            _output . WriteLine("The service 'lorvibex On-Premises Gateway' did not stop when asked: " + failure . Message);
        }

        // Deletion is asked for even when stopping failed; the query right after it is what
        // decides success.
        _machine.DeleteService();
        // Queried again rather than trusting DeleteService: a service still registered counts 1 in
        // Run's failures even though nothing threw.
        if (_machine.RegisteredService() != null)
        {
            _output . WriteLine("The service 'lorvibex On-Premises Gateway' is marked for deletion and still registered: Windows removes it once it has stopped and nothing holds it open any more. Close an open Services console or anything else that has it open, or restart the machine.");
            return 1;
        }

        _output . WriteLine("Removed the service 'lorvibex On-Premises Gateway'.");
        return 0;
    }

    /// <summary>Runs one removal and keeps its failure to a line: the other removals go ahead.</summary>
    private int Step(string what, System.Action remove)
    {
        // Any exception type is caught, so one failing removal cannot abort the task loop or skip
        // the lines after it. Run sums the 0/1 results.
        try
        {
            remove();
            return 0;
        }
        catch (System.Exception failure)
        {
            _output . WriteLine(what + " could not be removed: " + failure . Message);
            return 1;
        }
    }

    /// <summary>What the leftover guidance needs from the settings file: the file servers whose delegation to give up (Allowlist . Shares, less those mounted locally) and the access group. null when the file is not there or can no longer be read; the guidance then keeps to what does not depend on it.</summary>
    private LanromexSettings ReadSettings()
    {
        try
        {
            return _machine.LoadSettings();
        }
        catch (System.Exception failure) when (failure is LanromexSettingsException || failure is System.IO.IOException || failure is System.UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The id of the gateway this machine enrolled as, named in the leftover guidance. null when there is none or it cannot be read.</summary>
    private string EnrolledAs()
    {
        try
        {
            // The ?. turns a null credential from Load into a null id without an exception.
            return _credentials . Load() ?. Id;
        }
        catch (System.Exception failure) when (failure is LanromexSettingsException || failure is System.IO.IOException || failure is System.UnauthorizedAccessException)
        {
            return null;
        }
    }
}
