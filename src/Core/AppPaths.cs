/*
 * Reads --sandbox= and --terminal= from the command line once, when the class first loads. A
 * sandbox redirects Roaming and Local into its own folder and confines Allows to one terminal. In
 * a sandbox started without --terminal=, OnlyTerminal is the empty string, so Allows refuses every
 * terminal.
 */
using System.IO;

namespace MT5TradeManager.Core;

/// <summary>
/// Where this instance keeps what it writes, and whether it is confined to one terminal at all.
/// The working copy writes to AppData and may use every terminal.
/// </summary>
public static class AppPaths
{
	/// <summary>The sandbox this copy runs in, or null for the working copy.</summary>
	public static readonly string? Sandbox = Full(Arg("--sandbox="));

	/// <summary>Set only inside a sandbox, to the one terminal this copy is allowed to use.</summary>
	public static readonly string? OnlyTerminal = Sandbox == null ? null : Full(Arg("--terminal=")) ?? "";

	public static readonly string? DemoReader = null;

	public const string DemoEmail = "alex.morgan@example.com";

	/// <summary>True while this instance may only use the terminal it was born with.</summary>
	public static bool IsSandbox => Sandbox != null;

	/// <summary>AppData\Roaming\MT5TradeManager for the working copy, otherwise its own folder in the sandbox.</summary>
	public static string Roaming => Sandbox == null
		? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MT5TradeManager")
		: Path.Combine(Sandbox, "roaming");

	/// <summary>AppData\Local\MT5TradeManager for the working copy, otherwise its own folder in the sandbox.</summary>
	public static string Local => Sandbox == null
		? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MT5TradeManager")
		: Path.Combine(Sandbox, "local");

	/// <summary>Whether this instance may act on the terminal at this path, or is sealed to a different one.</summary>
	public static bool Allows(string? terminalExe) =>
		OnlyTerminal == null
		|| (terminalExe != null
			&& OnlyTerminal.Length > 0
			&& string.Equals(terminalExe, OnlyTerminal, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Index 0 of the argument list is the program's own path, so it is skipped. The first argument
	/// whose prefix matches, ignoring case, wins.
	/// </summary>
	private static string? Arg(string name)
	{
		var value = Environment.GetCommandLineArgs().Skip(1)
			.FirstOrDefault(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase));
		// The prefix is cut off and surrounding quotes are trimmed, so
		// --terminal="D:\MT5\terminal64.exe" yields D:\MT5\terminal64.exe.
		return value == null ? null : value[name.Length..].Trim('"');
	}

	/// <summary>
	/// Blank values become null. Other values are made absolute, with relative ones resolved
	/// against the current directory, so they compare equal to the full module paths read from
	/// running processes.
	/// </summary>
	private static string? Full(string? path) =>
		string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
}
