/*
 * Builds the terminal list by merging the terminal64.exe paths named in each MetaQuotes\Terminal
 * data folder's origin.txt with the paths kept in Settings, and writes the user's add, remove and
 * hide choices back into those Settings lists. It also finds, closes and starts running terminal64
 * processes by comparing each process's main module path to a stored path, ignoring case. Every
 * action on a process first asks AppPaths.Allows, so a copy confined to one terminal leaves all
 * others alone. The Settings lists are always replaced with new lists, never changed in place.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

/// <summary>
/// Finds the MT5 terminals installed on this computer.
/// Every terminal MetaTrader has ever been installed keeps a folder for itself under MetaQuotes\Terminal.
/// Each of those folders has origin.txt in it, which records where its program lives.
/// </summary>
public static class TerminalLauncher
{
	/// <summary>
	/// Exe is the full path. Added is true when the user added it by hand, and Ignored when they
	/// hid it. Name and Portable are worked out again on every read, and Portable checks the disk
	/// each time.
	/// </summary>
	public sealed record Entry(string Exe, bool Added, bool Ignored)
	{
		public string Name => TerminalLauncher.Name(Exe);
		public bool Portable => IsPortable(Exe);
	}

	public static List<Entry> List(Settings settings)
	{
		var removed = settings.TerminalsRemoved.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var added = settings.TerminalsAdded.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var ignored = settings.TerminalsIgnored.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Discovered, seen and added paths are pooled, then test copies, missing files and paths
		// this copy may not use are dropped. A path in TerminalsRemoved stays hidden even while
		// origin.txt still points to it, until Add takes it out of that list.
		return Found()
			.Concat(settings.TerminalsSeen)
			.Concat(added)
			.Where(x => !IsTestCopy(x))
			.Where(File.Exists)
			.Where(AppPaths.Allows)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Where(x => !removed.Contains(x))
			.Select(x => new Entry(x, added.Contains(x), ignored.Contains(x)))
			.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	public static void Add(Settings settings, string exe)
	{
		// Taking the path out of the removed list first lets a terminal that was removed earlier
		// come back. The case-insensitive check keeps the added list free of duplicates.
		settings.TerminalsRemoved = [
			.. settings.TerminalsRemoved.Where(x => !Same(x, exe))
		];
		if (!settings.TerminalsAdded.Any(x => Same(x, exe)))
			settings.TerminalsAdded = [.. settings.TerminalsAdded, exe];
	}

	public static void Remove(Settings settings, string exe)
	{
		// The mirror of Add: the path is recorded as removed so List hides it even if discovery
		// still finds it.
		settings.TerminalsAdded = [
			.. settings.TerminalsAdded.Where(x => !Same(x, exe))
		];
		if (!settings.TerminalsRemoved.Any(x => Same(x, exe)))
			settings.TerminalsRemoved = [.. settings.TerminalsRemoved, exe];
	}

	public static void SetIgnored(Settings settings, string exe, bool ignore)
	{
		// Filtering before adding means repeated calls never stack duplicates, and passing false
		// only removes the path.
		var list = settings.TerminalsIgnored.Where(x => !Same(x, exe)).ToList();
		if (ignore) list.Add(exe);
		settings.TerminalsIgnored = list;
	}

	public static void Seen(Settings settings, string exe)
	{
		// A seen path stays in List for as long as its exe exists, even after no origin.txt names
		// it any more.
		if (IsTestCopy(exe) || settings.TerminalsSeen.Any(x => Same(x, exe))) return;
		settings.TerminalsSeen = [.. settings.TerminalsSeen, exe];
	}

	private static List<string> Found()
	{
		var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"MetaQuotes", "Terminal");
		var found = new List<string>();
		if (!Directory.Exists(roaming)) return found;
		foreach (var folder in Directory.GetDirectories(roaming))
		{
			try
			{
				var origin = Path.Combine(folder, "origin.txt");
				if (!File.Exists(origin)) continue;
				// origin.txt is read as UTF-16, and a trailing backslash is trimmed before the exe
				// name is joined. A folder whose file cannot be read or holds an invalid path is
				// skipped by the catch below.
				var folderOfTheProgram = File.ReadAllText(origin, Encoding.Unicode).Trim().TrimEnd('\\');
				var exe = Path.Combine(folderOfTheProgram, "terminal64.exe");
				if (File.Exists(exe)) found.Add(exe);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
		}
		return found;
	}

	/// <summary>
	/// A copy running from a temporary or live update folder is not a terminal of its own.
	/// </summary>
	private static bool IsTestCopy(string exe)
		=> exe.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase)
		|| exe.Contains("\\liveupdate\\", StringComparison.OrdinalIgnoreCase);

	private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	/// <summary>The name the terminal itself is called, taken from its own folder.</summary>
	public static string Name(string exe) => Path.GetFileName(Path.GetDirectoryName(exe)) ?? exe;

	/// <summary>
	/// A portable terminal keeps its own settings in the folder it came in.
	/// </summary>
	public static bool IsPortable(string exe)
	{
		var folder = Path.GetDirectoryName(exe) ?? "";
		return Directory.Exists(Path.Combine(folder, "MQL5")) && Directory.Exists(Path.Combine(folder, "config"));
	}

	public static bool IsRunning(string exe)
	{
		// MainModule throws for processes this program cannot inspect; those count as not
		// matching. Each Process is disposed after use.
		foreach (var process in Process.GetProcessesByName("terminal64"))
			using (process)
			{
				try
				{
					if (Same(process.MainModule?.FileName ?? "", exe)) return true;
				}
				catch (Exception) { }
			}
		return false;
	}

	/// <summary>
	/// Every terminal copy running right now that this instance may use.
	/// </summary>
	public static List<string> Running()
	{
		var running = new List<string>();
		foreach (var process in Process.GetProcessesByName("terminal64"))
			using (process)
			{
				try
				{
					var exe = process.MainModule?.FileName;
					if (exe != null && !IsTestCopy(exe) && AppPaths.Allows(exe)) running.Add(exe);
				}
				catch (Exception) { }
			}
		// Several processes can report the same exe, so each path appears only once.
		return running.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>
	/// Asks every running copy of this terminal to close itself and waits for them to go.
	/// </summary>
	public static bool Close(string exe, TimeSpan wait)
	{
		if (!AppPaths.Allows(exe)) return false;
		var processes = new List<Process>();
		// Matching processes are kept to be disposed in the finally block, and all others are
		// disposed at once.
		foreach (var process in Process.GetProcessesByName("terminal64"))
		{
			var same = false;
			try { same = Same(process.MainModule?.FileName ?? "", exe); }
			catch (Exception) { }
			if (same) processes.Add(process);
			else process.Dispose();
		}
		try
		{
			// Every window is asked to close before any waiting starts, so the terminals shut down
			// side by side under one shared deadline. For example, with a 10 s wait, if the first
			// takes 4 s the second gets the remaining 6 s. The method returns false as soon as one
			// misses the deadline, and true when nothing matched at all.
			foreach (var process in processes) process.CloseMainWindow();
			var deadline = DateTime.UtcNow + wait;
			foreach (var process in processes)
			{
				var left = deadline - DateTime.UtcNow;
				if (left <= TimeSpan.Zero || !process.WaitForExit((int)left.TotalMilliseconds)) return false;
			}
			return true;
		}
		finally
		{
			foreach (var process in processes) process.Dispose();
		}
	}

	/// <summary>
	/// Starts the terminal itself.
	/// </summary>
	/// <returns>Nothing when it started, otherwise why it would not.</returns>
	public static string? Start(string exe)
	{
		if (!AppPaths.Allows(exe)) return "This copy runs in a sandbox and only uses its own terminal.";
		try
		{
			var startInfo = new ProcessStartInfo(exe)
			{
				WorkingDirectory = Path.GetDirectoryName(exe),
				UseShellExecute = true
			};
			// A portable terminal is started with /portable so it keeps using the data in its own
			// folder.
			if (IsPortable(exe)) startInfo.Arguments = "/portable";
			Process.Start(startInfo)?.Dispose();
			return null;
		}
		catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
		{
			return e.Message;
		}
	}
}
