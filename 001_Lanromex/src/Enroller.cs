/*
 * Runs the enroll command. It checks rights and settings, reads a pasted code, sends it to the API
 * the settings name, stores the returned credential and restarts the registered service. RunAsync
 * loads the settings before and after the code is read and refuses if the API origin moved in
 * between. Each failure is written to output through Refuse and gives exit code 1. Nothing done
 * before a failure is undone.
 */
namespace Lanromex;

/// <summary>
/// Lets a site exchange the enrollment code lorvibex gives it for this on-premises gateway's credential: the
/// code is read, exchanged for the secret over the API's enrollment route, the credential is stored, and
/// the service is restarted with it.
///
/// The exchange runs before anything on this machine changes, so a refused or absent code leaves the
/// credential that is running untouched. The code is one line.
/// </summary>
public sealed class Enroller
{
	public const string Prompt = "Paste the enrollment code and press Enter.";

	// What is changed stays changed, so every refusal says so: a second attempt is not cleanup.
	private const string Unchanged = "Nothing was changed.";

	// A genuine code is far shorter; a longer paste is refused rather than read without end.
	private const int MaxPastedLength = 1024;

	private readonly IMachine machine;
	private readonly IEnrollmentClient client;
	private readonly ICredentialStore store;
	private readonly TextWriter output;

	public Enroller(IMachine machine, IEnrollmentClient client, ICredentialStore store, TextWriter output)
	{
		this.machine = machine;
		this.client = client;
		this.store = store;
		this.output = output;
	}

	/// <summary>
	/// Reads the pasted code. While a person is asked, the prompt is written before the first read.
	/// </summary>
	public static string? ReadCode(TextReader input, bool typed, TextWriter errors)
	{
		if (typed)
		{
			errors.WriteLine(Prompt);
		}

		return ReadCode(input);
	}

	/// <summary>
	/// Reads the pasted code to end of line or end of input.
	/// Null when more than a code's worth was pasted.
	/// </summary>
	public static string? ReadCode(TextReader input)
	{
		var pasted = new System.Text.StringBuilder();
		// The loop reads one character past the limit. A 1024-character line ending in a newline
		// is returned, while 1025 characters without a newline give null.
		while (pasted.Length <= MaxPastedLength)
		{
			var character = input.Read();
			// Only "\n" ends the line, so the "\r" of a Windows paste stays in the text until
			// TryCode trims it.
			if (character is 10 or -1)
			{
				return pasted.ToString();
			}
			pasted.Append((char)character);
		}

		return null;
	}

	/// <summary>
	/// The whole of an enroll, against the settings the gateway was installed with. Returns the exit code: 0
	/// when the gateway is enrolled, 1 when it is not.
	/// </summary>
	public async Task<int> RunAsync(Func<string?> readCode, string version, CancellationToken cancellationToken)
	{
		if (!Ready(out var first))
		{
			return 1;
		}

		// A null here, as ReadCode returns for an over-long paste, is refused below along with
		// malformed codes.
		var pasted = readCode();

		// Read again now: the settings may have changed while the code was pasted, and the code must
		// reach the API the credential records. A name changed between the two reads is refused.
		if (!Ready(out var bound))
		{
			return 1;
		}
		// bound, the second read, is the one used from here on. The origin check runs before the
		// code check, so a changed API is reported even for a bad paste.
		if (!ApiHttp.SameOrigin(first.Api, bound.Api))
		{
			return Refuse($"The settings changed while the code was pasted: they named {first.Api.Authority} and now name {bound.Api.Authority}. The code was sent nowhere. Run this again with a code from the lorvibex at {bound.Api.Authority}. {Unchanged}");
		}

		if (pasted is null || !TryCode(pasted, out var id, out var text))
		{
			return Refuse("That is not an enrollment code: paste all of it, on one line. Nothing was changed.");
		}

		output.WriteLine($"Enrolling at {bound.Api.Authority}.");

		string secret;
		try
		{
			// Nothing on this machine has been written yet, so both failure branches can report
			// that nothing changed.
			secret = await client.ExchangeAsync(bound.Api, new EnrollRequest(id, text, version), cancellationToken).ConfigureAwait(false);
		}
		catch (EnrollmentRefusedException refused)
		{
			return Refuse($"lorvibex did not take the code: {refused.Message} A code is good for 15 minutes and for one use. Nothing was changed.");
		}
		catch (Exception failure)
		{
			// Any other failure lands here, including cancellation, which is also an Exception.
			// The API may never have answered, so the code may still be unused.
			return Refuse($"{bound.Api.Authority} could not be asked: {failure.Message} If that is not your lorvibex API, name it with 'lorvibex-gateway install --api-url'. The code may still be good. {Unchanged}");
		}

		try
		{
			// The credential records bound.Api, the origin the code was actually sent to.
			store.Save(new GatewayCredential(id, secret, bound.Api));
		}
		catch (Exception failure)
		{
			// The code was used when lorvibex answered: it cannot be enrolled a second time.
			return Refuse($"lorvibex took the code, and the credential could not be stored at {store.Path}: {failure.Message} The code is used up: get a new one for gateway {id} with New code under On-Premises Gateway in the lorvibex store, and run this again.");
		}

		output.WriteLine($"This gateway is enrolled. Its credential is in {store.Path}, which only SYSTEM and Administrators can open.");
		return Restart();
	}

	/// <summary>
	/// The API the settings name, and whether the enrollment may run: stated first, so a code is not
	/// pasted for a gateway that was never going to enroll. False after the refusal has been written.
	/// </summary>
	private bool Ready([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out LanromexSettings? settings)
	{
		// settings stays null on every false return, so callers read it only after true.
		settings = null;

		// The credential belongs where the service can find it.
		if (!machine.IsElevated)
		{
			Refuse("Enrolling needs administrator rights: run this from an elevated prompt (Run as administrator). Nothing was changed.");
			return false;
		}

		try
		{
			settings = machine.LoadSettings();
			return true;
		}
		catch (LanromexSettingsException failure)
		{
			// The API this gateway belongs to is stated in its settings, so enrolling before install has
			// nowhere to send the code.
			Refuse(failure.Message + Environment.NewLine + "The settings say which lorvibex API this gateway belongs to: run 'lorvibex-gateway install' first. Nothing was changed.");
			return false;
		}
	}

	/// <summary>
	/// Splits the code as lorvibex issues it: a gateway id, a "." and up to 128 characters from A-Z, a-z, 0-9
	/// and "-" or "_" (base64url). The split is at the first dot and the id must be a GUID.
	/// </summary>
	public static bool TryCode(string pasted, out string id, out string code)
	{
		// Trimming drops surrounding spaces and a trailing "\r". With no dot, both parts are empty
		// and the GUID check fails. Only the first dot splits, so "id.a.b" leaves "a.b" as the
		// code, which the character check then refuses.
		var text = pasted.Trim();
		var dot = text.IndexOf('.', StringComparison.Ordinal);
		id = dot < 0 ? string.Empty : text[..dot];
		code = dot < 0 ? string.Empty : text[(dot + 1)..];

		// Format "D" accepts only the hyphenated 8-4-4-4-12 form, without braces.
		return Guid.TryParseExact(id, "D", out _)
			&& code.Length is > 0 and <= 128
			&& code.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
	}

	// The running instance loaded its credential when it started, so a stored credential changes nothing
	// until it restarts.
	private int Restart()
	{
		var registered = machine.RegisteredService();
		// When no service is registered from this program path, nothing is restarted and the exit
		// code is still 0, because the credential is stored.
		if (registered is null || !Installer.RunsProgram(registered, Installer.ProgramPath(machine)))
		{
			output.WriteLine("The service is not registered from this folder, so nothing was restarted: 'lorvibex-gateway install' registers and starts it.");
			return 0;
		}

		// The service is stopped first, so the start is not refused while it is still running.
		machine.StopService();

		// Success needs both no Windows error and a running state. A start that reports no error
		// but is not running falls through to the Event Log message.
		var started = machine.StartService();
		if (started.WindowsError is null && started.Running)
		{
			output.WriteLine("The service 'lorvibex On-Premises Gateway' was restarted and connects to lorvibex with the new credential.");
			return 0;
		}

		// This returns 1 even though the credential is already stored, so only the restart is
		// reported as failed.
		return Refuse($"The credential is stored, and the service did not start again: {started.WindowsError ?? $"the reason is in the Event Log.{Environment.NewLine}  {InstallReport.EventLogCommand(1100)}"}");
	}

	private int Refuse(string message)
	{
		output.WriteLine(message);
		return 1;
	}
}
