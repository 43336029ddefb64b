namespace Lanromex;

/// <summary>
/// What Windows Installer calls when the install it is part of fails: it takes back what the
/// package put in, but not what a custom action ran. This takes back, where the note says this
/// version of the gateway made it, what no import starts to make good from, and where the note
/// says it only started what an earlier version had made, only that start.
/// </summary>
public sealed class InstallRollback(IMachine machine, IUpdateMachine updates, TextWriter output)
{
    /// <summary>The event a rollback is filed under.</summary>
    public const int EventId = 1102;

    /// <summary>
    /// Takes back what the note says; a failure along the way is reported, not thrown.
    /// </summary>
    public void Run()
    {
        // Run never throws. Any failure becomes one line of output.
        try
        {
            TakeBack();
        }
        catch (Exception exception)
        {
            output.WriteLine("The rollback stopped: " + exception.Message);
        }
    }

    /// <summary>
    /// The note is read, acted on and forgotten under one: a second takeback must find it gone.
    /// </summary>
    private void TakeBack()
    {
        var path = InstallNote.PathIn(machine);
        var note = updates.ReadText(path);
        if (note is null)
        {
            output.WriteLine("Nothing to take back: no install by the package wrote down what it made.");
            return;
        }

        // The note is deleted whatever the takeback does, even when it throws, so a repeated
        // rollback finds nothing to act on.
        try
        {
            TakeBack(InstallNote.Read(note), path);
        }
        finally
        {
            Forget(path);
        }
    }

    private void TakeBack(InstallNote.Entry note, string path)
    {
        // A note that reads as null or comes from another version is not acted on, yet it is still
        // deleted by the caller's finally.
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

        // Task removal catches its own failure, so the service is still taken back after it.
        if (note.UpdateTask)
        {
            RemoveUpdateTask();
        }

        // Started without Service means this install started a service an earlier version had
        // registered.
        if (note.Service || note.Started)
        {
            TakeBackService(note.Service);
        }
    }

    /// <summary>
    /// A note that stays behind is replaced by the next install; failing to delete it is only
    /// reported.
    /// </summary>
    private void Forget(string path)
    {
        try
        {
            updates.DeleteFile(path);
        }
        catch (Exception exception)
        {
            output.WriteLine(path + " could not be deleted (" + exception.Message + "); the next install replaces it.");
        }
    }

    private void RemoveUpdateTask()
    {
        try
        {
            updates.DeleteTask(Updates.TaskName);
            output.WriteLine($"Removed the task '{Updates.TaskName}', which the install this ends had registered.");
        }
        catch (Exception exception)
        {
            output.WriteLine($"The task '{Updates.TaskName}' could not be removed ({exception.Message}). Remove it in the Task Scheduler.");
        }
    }

    private void TakeBackService(bool created)
    {
        var registered = machine.RegisteredService();
        if (registered is null)
        {
            output.WriteLine($"The service '{GatewayServices.GatewayName}' is not registered (any more): nothing to take back of it.");
            return;
        }

        // This is checked before anything is stopped or withdrawn: the registered command must run
        // this machine's program path.
        if (!Installer.RunsProgram(registered, Installer.ProgramPath(machine)))
        {
            // A service pointed at something else is someone else's deployment to configure.
            output.WriteLine($"The service '{GatewayServices.GatewayName}' runs {registered}, not this program, and was left alone.");
            return;
        }

        // A service this install created is withdrawn. One it only started is stopped and stays
        // registered for the restored version.
        if (created)
        {
            output.WriteLine(new ServiceStarter(machine, null).Withdraw());
            return;
        }

        output.WriteLine(Stop());
    }

    private string Stop()
    {
        try
        {
            machine.StopService();
            return $"Stopped the service '{GatewayServices.GatewayName}', which the install this ends had started on the files Windows Installer now takes back. It stays registered for the version put back.";
        }
        catch (Exception exception)
        {
            return $"The service '{GatewayServices.GatewayName}', which the install this ends had started, could not be stopped ({exception.Message}). Windows Installer may need a restart to put the older version's files back.";
        }
    }
}
