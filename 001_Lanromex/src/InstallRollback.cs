/*
 * Undoes what a failed package install recorded in its install note: it removes the update task
 * and withdraws or stops the gateway service. Run reads the note through the update machine and
 * acts only on a note from the running version. Afterwards it deletes the note whether or not the
 * undoing succeeded. Every outcome and failure is written to the output instead of being thrown.
 */
namespace Lanromex;

/// <summary>
/// Takes back what a failed install by the package changed, as its <see cref="InstallNote"/> records it: the update task
/// it registered, and the service it registered or started.
/// </summary>
public sealed class InstallRollback(IMachine machine, IUpdateMachine updates, TextWriter output)
{
    /// <summary>The event id of the rollback's report in the Application log.</summary>
    public const int EventId = 1102;

    public void Run()
    {
        // Any exception, one from reading the note included, ends the rollback with a one-line
        // message instead of propagating.
        try
        {
            TakeBack();
        }
        catch (Exception failure)
        {
            output.WriteLine("The rollback stopped: " + failure.Message);
        }
    }

    /// <summary>Reads the note, takes what it says back, and withdraws the note whichever way the reading went.</summary>
    private void TakeBack()
    {
        var path = InstallNote.PathIn(machine);
        var written = updates.ReadText(path);
        // A null read is taken as no note; the method returns without deleting anything.
        if (written is null)
        {
            output.WriteLine("Nothing to take back: no install by the package wrote down what it made.");
            return;
        }
        try
        {
            // Forget runs in the finally, so a note that fails to parse, or whose undoing throws,
            // is still deleted and cannot be acted on by a later rollback.
            TakeBack(InstallNote.Read(written), path);
        }
        finally { Forget(path); }
    }

    /// <summary>What the note says put back.</summary>
    private void TakeBack(InstallNote.Entry? note, string path)
    {
        // A note that does not parse, or whose version differs from the running updater's, is not
        // acted on but is still deleted by the caller.
        if (note is null || note.Version != updates.Version)
        {
            output.WriteLine($"Nothing taken back: {path} was not written by this version ({updates.Version}) of the gateway's install, so what it says is no one's to undo now.");
            return;
        }
        if (!note.UpdateTask && !note.Service && !note.Started)
        {
            output.WriteLine("Nothing to take back: the install this ends neither made nor started the service, nor made the update task.");
            return;
        }
        // The task is removed before the service is dealt with, and a failure to remove it is
        // reported without stopping the service step.
        if (note.UpdateTask) RemoveUpdateTask();
        // A service the install created goes to ServiceStarter's Withdraw; one it only started is
        // stopped and stays registered.
        if (note.Service || note.Started) TakeBackService(note.Service);
    }

    /// <summary>Best effort: a note that cannot be deleted is reported, and the next install replaces it.</summary>
    private void Forget(string path)
    {
        try { updates.DeleteFile(path); }
        catch (Exception failure) { output.WriteLine(path + " could not be deleted (" + failure.Message + "); the next install replaces it."); }
    }

    private void RemoveUpdateTask()
    {
        try
        {
            updates.DeleteTask(GatewayTasks.Update);
            output.WriteLine("Removed the task 'lorvibex On-Premises Gateway update', which the install this ends had registered.");
        }
        catch (Exception failure)
        { output.WriteLine($"The task 'lorvibex On-Premises Gateway update' could not be removed ({failure.Message}). Remove it in the Task Scheduler."); }
    }

    private void TakeBackService(bool created)
    {
        // The service is touched only when it is registered and runs this program's path; a
        // service that runs anything else is left as it is.
        var runs = machine.RegisteredService();
        if (runs is null)
            output.WriteLine("The service 'lorvibex On-Premises Gateway' is not registered (any more): nothing to take back of it.");
        else if (!Installer.RunsProgram(runs, Installer.ProgramPath(machine)))
            output.WriteLine($"The service 'lorvibex On-Premises Gateway' runs {runs}, not this program, and was left alone.");
        else if (created)
            output.WriteLine(new ServiceStarter(machine, null).Withdraw());
        else output.WriteLine(Stop());
    }

    private string Stop()
    {
        try
        {
            machine.StopService();
            return "Stopped the service 'lorvibex On-Premises Gateway', which the install this ends had started on the files Windows Installer now takes back. It stays registered for the version put back.";
        }
        catch (Exception failure)
        { return $"The service 'lorvibex On-Premises Gateway', which the install this ends had started, could not be stopped ({failure.Message}). Windows Installer may need a restart to put the older version's files back."; }
    }
}
