namespace Lanromex;

/// <summary>Registers the hourly update task at the end of an install, at this machine's own minute of the hour. A failure is
/// reported, not fatal: the gateway runs, it is only not updated by itself.</summary>
public static class UpdateTaskSetup
{
    public static void Register(IMachine machine, IUpdateMachine updates, LanromexSettings settings, bool fromInstaller, InstallNote? note, TextWriter output)
    {
        if (!settings.AutoUpdate)
        {
            output.WriteLine($"Automatic updates are off in {machine.SettingsPath}: no task '{GatewayTasks.Update}' was registered.");
            return;
        }

        try
        {
            var definition = GatewayTasks.UpdateTask(Installer.ProgramPath(machine), Rollout.Minute(machine.Name));
            if (updates.Task(GatewayTasks.Update) is null)
            {
                updates.CreateTask(GatewayTasks.Update, definition);
                // Only a task this install made is the installer's to take back.
                note?.UpdateTaskCreated();
            }
            else
            {
                updates.ReplaceTask(GatewayTasks.Update, definition);
            }

            output.WriteLine($"The task '{GatewayTasks.Update}' looks for a new version every hour.");
        }
        catch (Exception failure)
        {
            output.WriteLine($"The task '{GatewayTasks.Update}' could not be registered ({failure.Message}): the gateway runs, and is not updated by itself. " +
                (fromInstaller ? "Install the package again to retry." : "Run 'lorvibex-gateway install' again to retry."));
        }
    }
}
