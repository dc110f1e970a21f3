/*
 * Tests TerminalLauncher's terminal list and AppInstaller's updating of installed EAs against real
 * files under TempHome.Root. Exe creates a terminal folder with an empty terminal64.exe, and
 * Origin writes the MT5 data folder whose origin.txt points at a program folder. The list must
 * merge terminals found this way with ones added or seen in Settings, and choices must survive
 * into a fresh Settings, which is why these tests share the non-parallel collection.
 */
using System.Text;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>
/// Jobs 34, 35 and 38-42, as far as they run without MT5 processes: the terminal list the start
/// and terminals dialogs read, and keeping installed EAs current.
/// </summary>
[Collection(SharedState.Name)]
public class TerminalTests
{
    /// <summary>
    /// A fresh folder for each test instance, so no test lists another test's terminals.
    /// </summary>
    readonly string dir = Path.Combine(TempHome.Root, "terminals-" + Guid.NewGuid().ToString("N"));

    /// <summary>An installed terminal: its folder with terminal64.exe in it.</summary>
    string Exe(string name)
    {
        var exe = Path.Combine(dir, name, "terminal64.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "");
        return exe;
    }

    /// <summary>MT5's data folder for a terminal, with origin.txt naming where the program lives.</summary>
    static void Origin(string id, string programFolder)
    {
        // On Linux and macOS, ApplicationData follows XDG_CONFIG_HOME, which TempHome points under
        // Root.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes", "Terminal", id);
        Directory.CreateDirectory(folder);
        // Encoding.Unicode writes UTF-16 with a byte-order mark.
        File.WriteAllText(Path.Combine(folder, "origin.txt"), programFolder, Encoding.Unicode);
    }

    static List<(string, bool, bool)> Listed(Settings settings) =>
        [.. TerminalLauncher.List(settings).Select(e => (e.Name, e.Added, e.Ignored))];

    [Fact]
    public void The_list_joins_found_added_and_seen_terminals_and_keeps_the_users_choices()
    {
        var found = Exe("Alpha MT5");
        var added = Exe("Beta MT5");
        var seen = Exe("Gamma MT5");
        // The trailing backslash and CRLF must be trimmed for Alpha to be found; B2 names a folder
        // with no program, so it is not listed.
        Origin("A1", Path.GetDirectoryName(found)! + "\\\r\n");
        Origin("B2", Path.Combine(dir, "Uninstalled MT5"));
        var settings = new Settings();
        TerminalLauncher.Add(settings, added);
        TerminalLauncher.Seen(settings, seen);

        // Names come from the folder names, and only the added terminal is flagged Added.
        Assert.Equal([("Alpha MT5", false, false), ("Beta MT5", true, false), ("Gamma MT5", false, false)], Listed(settings));

        // An ignored terminal stays listed with its flag, and removing the same terminal twice
        // does no harm.
        TerminalLauncher.SetIgnored(settings, found, true);
        TerminalLauncher.Remove(settings, added);
        TerminalLauncher.Remove(settings, seen);
        TerminalLauncher.Remove(settings, seen);
        Assert.Equal([("Alpha MT5", false, true)], Listed(settings));

        // A new Settings still sees Alpha as ignored, so the choice is kept beyond the instance.
        var next = new Settings();
        Assert.Equal([("Alpha MT5", false, true)], Listed(next));
        TerminalLauncher.SetIgnored(next, found, false);
        // Adding Gamma again lists it as added and takes it off the removed list, which leaves a
        // single entry.
        TerminalLauncher.Add(next, seen);
        Assert.Equal([("Alpha MT5", false, false), ("Gamma MT5", true, false)], Listed(next));
        Assert.Single(next.TerminalsRemoved);
    }

    [Fact]
    public void Installed_EAs_are_rewritten_only_when_they_differ_from_the_build()
    {
        var assistant = AppInstaller.Catalog[0];
        var panel = AppInstaller.Catalog[1];
        // The embedded resource is the build's copy of the EA that files are compared against.
        using var resource = typeof(AppInstaller).Assembly.GetManifestResourceStream("apps/" + assistant.File);
        Assert.NotNull(resource);
        var build = new MemoryStream();
        resource.CopyTo(build);
        var experts = Path.Combine(dir, "MQL5", "Experts", "MT5 Trade Manager");
        Directory.CreateDirectory(experts);
        // Three bytes that differ from the build, making the file stale.
        File.WriteAllBytes(Path.Combine(experts, assistant.File), [1, 2, 3]);

        AppInstaller.UpdateInstalled(dir);
        Assert.Equal(build.ToArray(), File.ReadAllBytes(Path.Combine(experts, assistant.File)));
        // Only EAs already present are updated, so the panel is not installed.
        Assert.False(File.Exists(Path.Combine(experts, panel.File)));

        var old = DateTime.UtcNow.AddHours(-1);
        // After the hour-old timestamp is set, an update with matching content leaves the file
        // unwritten, and a null folder does nothing.
        File.SetLastWriteTimeUtc(Path.Combine(experts, assistant.File), old);
        AppInstaller.UpdateInstalled(dir);
        AppInstaller.UpdateInstalled(null);
        Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(experts, assistant.File)));
    }
}
