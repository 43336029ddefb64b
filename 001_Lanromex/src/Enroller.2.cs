namespace Lanromex;

using System.Diagnostics.CodeAnalysis;
using System.Text;

/// <summary>
/// Accepts the enrollment code, exchanges it, and writes the credential (SPECIFICATION §11.2). Only
/// <see cref="RunAsync"/> can return 0.
/// </summary>
public sealed class Enroller
{
    private const string Unchanged = "Nothing was changed.";
    /// <summary>
    /// One line of up to 1024 characters is accepted; on the 1025th the loop in ReadCode gives up
    /// and returns null.
    /// </summary>
    private const int MaxPastedLength = 1024;

    private readonly IMachine machine;
    private readonly IEnrollmentClient client;
    private readonly ICredentialStore store;
    private readonly TextWriter output;

    // Written only when the code is typed; see ReadCode.
    public const string Prompt =
        "Paste the enrollment code and press Enter.";

    public Enroller(IMachine machine, IEnrollmentClient client, ICredentialStore store, TextWriter output)
    {
        this.machine = machine;
        this.client = client;
        this.store = store;
        this.output = output;
    }

    /// <summary>
    /// What whoever ran this typed, up to the Enter; or, piped, the line already waiting in his input,
    /// which nobody is waiting to be asked for. The prompt goes to <paramref name="errors"/>, not the
    /// output: output's end is the next question.
    /// </summary>
    public static string? ReadCode(TextReader input, bool typed, TextWriter errors)
    {
        if (typed) errors.WriteLine(Prompt);
        return ReadCode(input);
    }

    /// <summary>
    /// Everything up to the line break, and no more: a paste that carries on, or never ends, would
    /// otherwise be read into memory whole, and only rejected afterwards as not a code. Null when the
    /// answer is too long to be one.
    /// </summary>
    public static string? ReadCode(TextReader input)
    {
        var pasted = new StringBuilder();
        // The bound is checked before each read, so at 1024 kept characters one more is read: a
        // line break then still returns the 1024, anything else makes 1025 and ends the loop with
        // null.
        while (pasted.Length <= MaxPastedLength)
        {
            var character = input.Read();
            // A '\r' before the '\n' is kept here and removed by the Trim in TryCode. End of input
            // with nothing read returns an empty string, not null, and TryCode then rejects it.
            if (character == '\n' || character == -1) return pasted.ToString();
            pasted.Append((char)character);
        }

        return null;
    }

    public async Task<int> RunAsync(Func<string?> readCode, string version, CancellationToken cancellationToken)
    {
        // Checked before readCode runs, so a run that would be refused never asks for a code.
        if (!Ready(out var settings)) return 1;
        var pasted = readCode();
        // Settings are read again: the code is sent to the API they name now, not the one from when the
        // gateway was installed.
        if (!Ready(out var current)) return 1;
        if (!ApiHttp.SameOrigin(settings.Api, current.Api))
        {
            return Refuse($"The settings changed while the code was pasted: they named {settings.Api.Authority} " +
                $"and now name {current.Api.Authority}. The code was sent nowhere. Run this again with a code " +
                $"from the lorvibex at {current.Api.Authority}. {Unchanged}");
        }

        // Null here is the over-long answer from ReadCode.
        if (pasted is null || !TryCode(pasted, out var id, out var secret))
        {
            return Refuse("That is not an enrollment code: paste all of it, on one line. Nothing was changed.");
        }

        output.WriteLine($"Enrolling at {current.Api.Authority}.");
        string provided;
        try
        {
            provided = await client.ExchangeAsync(current.Api, new EnrollRequest(id, secret, version), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (EnrollmentRefusedException error)
        {
            return Refuse($"lorvibex did not take the code: {error.Message} A code is good for 15 minutes and for " +
                $"one use. {Unchanged}");
        }
        catch (Exception error)
        {
            return Refuse($"{current.Api.Authority} could not be asked: {error.Message} If that is not your " +
                $"lorvibex API, name it with 'lorvibex-gateway install --api-url'. The code may still be good. " +
                $"{Unchanged}");
        }

        // Reached only after lorvibex has accepted the code, so from here on a failure cannot be
        // undone by running again with the same code.
        try
        {
            store.Save(new(id, provided, current.Api));
        }
        catch (Exception error)
        {
            return Refuse($"lorvibex took the code, and the credential could not be stored at {store.Path}: " +
                $"{error.Message} The code is used up: get a new one for gateway {id} with " +
                "New code under On-Premises Gateway in the lorvibex store, and run this again.");
        }

        output.WriteLine($"This gateway is enrolled. Its credential is in {store.Path}, " +
            "which only SYSTEM and Administrators can open.");
        // Its exit code is the run's: 0 also when the service is not registered from this folder
        // and nothing was restarted.
        return Restart();
    }

    /// <summary>
    /// Elevation is checked before the settings are loaded, and on every false the refusal has
    /// already been written.
    /// </summary>
    private bool Ready([NotNullWhen(true)] out LanromexSettings? settings)
    {
        settings = null;
        if (!machine.IsElevated)
        {
            Refuse("Enrolling needs administrator rights: run this from an elevated prompt " +
                $"(Run as administrator). {Unchanged}");
            return false;
        }

        try
        {
            settings = machine.LoadSettings();
            return true;
        }
        catch (LanromexSettingsException error)
        {
            // Catching, not pre-checking Exists: what the file holds is what names the API, and Exists is
            // after permissions, which a principal that cannot read it lacks too.
            Refuse($"{error.Message}{Environment.NewLine}The settings say which lorvibex API this gateway " +
                "belongs to: run 'lorvibex-gateway install' first. Nothing was changed.");
            return false;
        }
    }

    /// <summary>
    /// The code is the gateway's id, a GUID, then a dot, then the secret: up to 128 letters, digits,
    /// hyphens and underscores. Checked here, so Lanromex never sends a free string as an identity.
    /// </summary>
    public static bool TryCode(string pasted, out string id, out string code)
    {
        // Trim takes off surrounding spaces and a trailing '\r'. Only the first dot splits, and a
        // dot in the rest fails the character check. "{GUID}.ab_1" parses; "{GUID}." fails,
        // because the secret must have at least one character.
        var text = pasted.Trim();
        var separator = text.IndexOf('.', StringComparison.Ordinal);
        // With no dot both outs are empty, so the GUID parse fails; the outs are assigned on every
        // path.
        id = separator < 0 ? string.Empty : text[..separator];
        code = separator < 0 ? string.Empty : text[(separator + 1)..];
        // "D" takes only 36 characters with hyphens and no braces.
        return Guid.TryParseExact(id, "D", out _)
            && code is [_, ..] && code.Length <= 128
            && code.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    }

    private int Restart()
    {
        var registered = machine.RegisteredService();
        // Restarted only when the registered service runs this very program, so enrolling from
        // another copy never stops the installed one.
        if (registered is null || !Installer.RunsProgram(registered, Installer.ProgramPath(machine)))
        {
            output.WriteLine("The service is not registered from this folder, so nothing was restarted: " +
                "'lorvibex-gateway install' registers and starts it.");
            return 0;
        }

        // Stop first, and start, rather than Restart: restarting a service that was never running starts
        // nobody, and then there is no failure to tell anyone about until the next boot.
        machine.StopService();
        var started = machine.StartService();
        if (started.WindowsError is null && started.Running)
        {
            output.WriteLine("The service 'lorvibex On-Premises Gateway' was restarted and connects to lorvibex " +
                "with the new credential.");
            return 0;
        }

        return Refuse($"The credential is stored, and the service did not start again: " +
            $"{started.WindowsError ?? $"the reason is in the Event Log.{Environment.NewLine}  {InstallReport.EventLogCommand(1100)}"}");
    }

    /// <summary>
    /// Writes the message and gives 1, so every refusal both tells the operator and ends the run
    /// with a failure.
    /// </summary>
    private int Refuse(string message)
    {
        output.WriteLine(message);
        return 1;
    }
}
