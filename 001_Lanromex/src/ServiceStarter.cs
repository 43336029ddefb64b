namespace Lanromex;

/// <summary>Registering and starting the Gateway's service after the files are in place. When the installer package runs it and a service this run created fails,
/// the service is withdrawn again, because the installer package takes its files back when it fails.</summary>
public sealed class ServiceStarter
{
    private readonly IMachine machine;
    private readonly InstallNote? note;

    public ServiceStarter(IMachine machine, InstallNote? note = null)
    {
        (this.machine, this.note) = (machine, note);
    }

    /// <summary>Starts <paramref name="program"/> as the Gateway's service and reports the failure (null where it runs).</summary>
    /// <remarks>
    /// Where no service is registered, this run creates and configures one; a service registered already is stopped and started again.
    /// When the installer package runs this and a service this run created fails, the service is withdrawn (<see cref="Withdraw"/>).
    /// </remarks>
    public string? Start(string program, string? registered, bool fromInstaller)
    {
        bool createdThisRun = false;
        try
        {
            if (registered is null)
            {
                machine.CreateService(program);
                // The flag is set right after creating, before configuring. That way a
                // configuration failure still withdraws the service this run created.
                createdThisRun = true;
                note?.ServiceCreated();
                machine.ConfigureService();
            }
            else
            {
                // An existing service is stopped first so that the start below runs it afresh.
                machine.StopService();
            }

            note?.ServiceStarting();
            ServiceStart result = machine.StartService();
            // Success needs both: no Windows error and the service actually running.
            if (result.WindowsError is null && result.Running)
                return null;

            // A service registered before this run is never withdrawn. Neither is one created
            // outside the installer package.
            bool withdraw = fromInstaller && createdThisRun;
            string registeredState = withdraw
                ? "was registered"
                : "is registered";
            string failure = result.WindowsError is not null
                ? $"The service {registeredState}, and Windows reported an error starting it: {result.WindowsError}"
                : $"The service {registeredState} and did not start. The reason is in the Event Log:{Environment.NewLine}  {InstallReport.EventLogCommand(1100)}";
            return withdraw
                ? failure + Environment.NewLine + Withdraw()
                : failure;
        }
        catch (Exception problem) when (fromInstaller && registered is null)
        {
            // Only reached from the installer package with no service registered beforehand. Every
            // other exception propagates to the caller.
            return "Registering or starting the service failed: " + problem.Message + Environment.NewLine +
                (createdThisRun ? Withdraw() : "This run registered no service. " + SettingsStay);
        }
    }

    private string SettingsStay => machine.SettingsPath + " stays, and the installer package uses it as it is the next time.";

    /// <summary>Takes a failed service back: stops it, then deletes its registration, and says what became of it. A service that does not stop is only marked for removal.</summary>
    public string Withdraw()
    {
        bool cleanStop = true;
        // A failed stop does not prevent the deletion. It only changes what the message says.
        try { machine.StopService(); }
        catch (Exception)
        {
            cleanStop = false;
        }

        try { machine.DeleteService(); }
        catch (Exception problem)
        {
            // Deleting failed, so the message gives the command to remove the service by hand.
            return $"The service could not be removed again ({problem.Message}), and the installer package takes its files back when it fails. Remove it: sc.exe delete \"{Installer.ServiceName}\"{Environment.NewLine}{SettingsStay}";
        }

        note?.ServiceRemoved();
        // When the stop failed, the deletion only marks the service for removal.
        return cleanStop
            ? "The service was stopped and deleted again, because the installer package takes its files back when it fails. Windows drops it once nothing holds it open any more. " + SettingsStay
            : "The service did not stop when asked and is marked for removal, because the installer package takes its files back when it fails: Windows removes it once it has stopped, at the latest with the next restart. " + SettingsStay;
    }
}
