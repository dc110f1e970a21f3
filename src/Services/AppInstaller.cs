/*
 * Installs the embedded Expert Advisors into a terminal's data folder and attaches one to a chart
 * of the last used profile. The EA bytes come from manifest resources and are written only when
 * their SHA-256 differs from the file already on disk, and UpdateInstalled repeats that for every
 * EA already present. Install and RestartTerminal both wrap Restart between a "release" and a
 * "resume" message sent through the optional callback. Restart closes every process running from
 * the given executable, runs a callback while none is running, then relaunches it. Install passes
 * chart placement as that callback and a generated config file as the /config argument, so chart
 * files are edited only while the terminal is down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace MT5TradeManager.Services;

/// <summary>A piece the manager can put on the chart besides a profile. These are Expert Advisors:
/// they trade for the user and ship already compiled.</summary>
public sealed record AppInfo(string Id, string Name, string Kind, string Tagline, string[] Features, string File)
{
    /// <summary>The name the chart refers to the EA by, relative to the Experts folder.</summary>
    public string ExpertName => "MT5 Trade Manager\\" + Path.GetFileNameWithoutExtension(File);
}

/// <summary>Copies the EAs into an MT5 terminal and puts them on a chart.</summary>
public static class AppInstaller
{
    /// <summary>A folder of their own, so an EA's name can never collide with one of their own.</summary>
    public const string Folder = "MT5 Trade Manager";

    /// <summary>
    /// Each entry's Id names its startup file, and File is both the resource name after "apps/" and
    /// the file name written under the Experts folder.
    /// </summary>
    public static readonly AppInfo[] Catalog =
    [
        new("trade-assistant", "Trade Assistant", "Expert Advisor",
            "A trading panel on your chart: lot size from your risk, drag-to-place entry, stop and target "
            + "lines, and hands-free trade management.",
            [
                "Lot size from risk: % of balance, % of equity or a fixed amount",
                "Drag entry, stop loss and take profit lines; take profit from R:R",
                "Symbol dropdown on the panel: switch the chart to any Market Watch symbol",
                "Green and red profit and stop zones with money and R, like TradingView",
                "Drag the lines: buy or sell, market, limit or stop is chosen from where they sit",
                "Breakeven, close all and close profitable trades in one click",
                "Automatic partial close at a chosen R; breakeven and trailing stops in the EA settings",
                "One-cancels-other pending orders and Shift hotkeys",
            ], "TradeAssistant.ex5"),
        new("trade-panel-pro", "Trade Panel Pro", "Expert Advisor",
            "A full trading panel: lot from risk in 8 ways, order lines with R, M, S, Place and X, "
            + "every order type, and close, settings and info tabs.",
            [
                "Risk as $, % of balance, equity, free margin, a custom amount, or last day's, week's or month's balance",
                "Market, stop, limit and stop-limit orders, by points or by price, with RR and lot calculation",
                "Lines on the chart: drag entry, stop and target; lock, flip, magnet and stop-limit buttons",
                "Labels with points, money, % of balance and price; green and red zones",
                "Open trades and orders drawn on the chart: drag SL/TP to change them, close or close 50% in one click",
                "Close tab: by buy, sell, profit, loss or all; delete pending orders by type; all symbols and IDs",
                "Spread limit, open in parts, trade confirmation, sounds and automatic screenshots",
                "Account, symbol and statistics info. Breakeven, trailing and partial closes come in the next update",
            ], "TradePanelPro.ex5"),
    ];

    /// <summary>
    /// For example, a data path D with TradeAssistant.ex5 gives D\MQL5\Experts\MT5 Trade
    /// Manager\TradeAssistant.ex5.
    /// </summary>
    public static string ExpertPath(string dataPath, AppInfo app)
        => Path.Combine(dataPath, "MQL5", "Experts", Folder, app.File);

    /// <summary>
    /// A null data path means no terminal is known, so nothing counts as installed.
    /// </summary>
    public static bool IsInstalled(string? dataPath, AppInfo app)
        => dataPath is not null && File.Exists(ExpertPath(dataPath, app));

    private static byte[] Bytes(AppInfo app)
    {
        // Throws when this build has no resource named "apps/" plus the file name. The resource is
        // copied fully into memory so its bytes can be hashed and written.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("apps/" + app.File)
            ?? throw new FileNotFoundException(app.Name + " is missing from this build.");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Writes the EA into the terminal's data folder. Returns false when it was already current.</summary>
    public static bool CopyExpert(string dataPath, AppInfo app)
    {
        var expert = Bytes(app);
        var path = ExpertPath(dataPath, app);
        // Hashes the whole file on disk and the embedded bytes, so an identical copy is never
        // rewritten and the caller can tell nothing changed.
        if (File.Exists(path) && SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(expert)))
            return false; // already current

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", expert); // to a sibling first, in case MT5 has it open
        // The move replaces the target in one step. A .tmp left by an earlier failed run is simply
        // overwritten by the write above.
        File.Move(path + ".tmp", path, overwrite: true);
        return true;
    }

    /// <summary>Refreshes every EA that is already installed in the given data folder with the copy
    /// in this build. Files that can't be written are skipped.</summary>
    public static void UpdateInstalled(string? dataPath)
    {
        // With no data folder there is nothing to refresh.
        if (dataPath is null) return;
        foreach (var app in Catalog)
        {
            // FileNotFoundException from a missing resource derives from IOException, so it is
            // skipped here too; any other exception still propagates and stops the loop.
            try
            {
                if (IsInstalled(dataPath, app))
                    CopyExpert(dataPath, app);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Copies the EA to the terminal, writes a startup file that enables Expert Advisors, closes
    /// MT5, puts the EA on a chart for the symbol while it is closed and starts it again with that file.</summary>
    public static async Task Install(AppInfo app, string terminalPath, string dataPath, string symbol,
        IProgress<string> progress, Func<object, bool>? send = null)
    {
        progress.Report("Copying the EA into MT5…");
        // The return value is ignored: the terminal is restarted even when the EA was already
        // current, because the chart and trading settings still have to be applied.
        CopyExpert(dataPath, app);
        // The config is written before the terminal is closed, so a failure here leaves the
        // terminal running untouched.
        var ini = WriteStartupFile(app, terminalPath);

        progress.Report("Closing MT5…");
        // The pause gives the receiver time to act, and it is taken only when the message was
        // accepted. The 120 seconds bound the release even if "resume" is never sent.
        if (send?.Invoke(new Dictionary<string, object?> { ["cmd"] = "release", ["path"] = terminalPath, ["seconds"] = 120 }) == true)
            await Task.Delay(1500);
        try
        {
            // Chart placement is passed in rather than called here so that it runs only after
            // every terminal process has exited.
            await Restart(terminalPath, dataPath, ini, progress, () => PlaceChart(dataPath, app, symbol));
        }
        finally
        {
            // In finally, so "resume" is sent even when closing, placing or reopening throws.
            send?.Invoke(new Dictionary<string, object?> { ["cmd"] = "resume", ["path"] = terminalPath });
        }
    }

    /// <summary>Stops MT5 safely (the profile only saves on a clean close) and starts it again.</summary>
    /// <remarks>
    /// Tells the updater's guard to leave the terminal alone for the duration and to resume afterwards.
    /// </remarks>
    public static async Task RestartTerminal(string terminalPath, string dataPath,
        IProgress<string> progress, Func<object, bool>? send = null)
    {
        if (send?.Invoke(new Dictionary<string, object?> { ["cmd"] = "release", ["path"] = terminalPath, ["seconds"] = 120 }) == true)
            await Task.Delay(1500);
        try
        {
            // No config and an empty callback: the terminal is only closed cleanly and started
            // again without the startup settings.
            await Restart(terminalPath, dataPath, null, progress, () => { });
        }
        finally
        {
            send?.Invoke(new Dictionary<string, object?> { ["cmd"] = "resume", ["path"] = terminalPath });
        }
    }

    private static async Task Restart(string terminalPath, string dataPath, string? ini, IProgress<string> progress,
        Action whileClosed)
    {
        // Checked before any process is touched.
        if (!Core.AppPaths.Allows(terminalPath))
            throw new InvalidOperationException("This copy runs in a sandbox and only uses its own terminal.");

        // Ask nicely, then wait. CloseMainWindow does nothing while MT5 has a dialog open, and an
        // unsaved profile is the one thing that must not be lost, so it times out rather than killing.
        foreach (var p in TerminalProcesses(terminalPath))
            using (p)
            {
                // CloseMainWindow returns false when it could not post the close request; that
                // counts as failure unless the process has already gone.
                if (!p.CloseMainWindow() && !p.HasExited)
                    throw new InvalidOperationException(
                        "MT5 didn't respond. Close any open MT5 dialog windows and try again.");
                // Waits up to 40 seconds for each process in turn and throws rather than killing
                // it.
                if (!await WaitForExit(p, TimeSpan.FromSeconds(40)))
                    throw new InvalidOperationException(
                        "MT5 didn't close. Close any open MT5 dialog windows and try again.");
            }

        // If no matching process was running, this runs at once.
        whileClosed();

        progress.Report(ini is null ? "Reopening MT5…" : "Reopening MT5 with the EA…");
        // Portable mode is chosen when the data folder is the executable's own folder: data
        // "C:\T\" and executable "C:\T\term.exe" both reduce to "C:\T", so /portable is passed.
        var portable = string.Equals(
            Path.GetFullPath(dataPath).TrimEnd('\\'),
            Path.GetDirectoryName(Path.GetFullPath(terminalPath))!.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
        // Arguments become "/portable /config:\"…ini\"", just one of the two, or empty after Trim.
        var psi = new ProcessStartInfo(terminalPath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(terminalPath),
            Arguments = ((portable ? "/portable " : "") + (ini is null ? "" : $"/config:\"{ini}\"")).Trim(),
        };
        // With UseShellExecute, Process.Start can return null, which is turned into an error here.
        using var started = Process.Start(psi) ?? throw new InvalidOperationException("MT5 didn't start.");
        // Polls up to 60 times every 500 ms, about 30 seconds, for a main window. It stops early
        // if the process exits and never throws if no window appears.
        for (var i = 0; i < 60 && !started.HasExited; i++)
        {
            started.Refresh();
            if (started.MainWindowHandle != nint.Zero) break;
            await Task.Delay(500);
        }
        // A fixed extra wait after the window shows up or the polling gives up.
        await Task.Delay(3000);
    }

    /// <summary>A startup config for MT5 that enables Expert Advisors and live trading. It lives in the
    /// manager's own folder, one per EA and terminal.</summary>
    private static string WriteStartupFile(AppInfo app, string terminalPath)
    {
        var dir = Path.Combine(Core.AppPaths.Local, "apps");
        Directory.CreateDirectory(dir);
        // The first 10 hex characters of the SHA-256 of the lowercased executable path. Paths that
        // differ only in case share a file, and other terminals get their own, e.g.
        // trade-assistant-<10 hex>.ini.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(terminalPath.ToLowerInvariant())))[..10];
        var path = Path.Combine(dir, app.Id + "-" + id + ".ini");
        // The trailing empty string ends the file with a line break.
        var ini = string.Join("\r\n",
            "[Experts]",
            "AllowLiveTrading=1",
            "Enabled=1", "");
        File.WriteAllText(path, ini, Encoding.Unicode);
        return path;
    }

    /// <summary>
    /// Puts the EA on a chart in the last used profile. Charts that already carry the EA are rewritten
    /// in place, keeping their symbol and period. Otherwise a new chart is opened for the symbol.
    /// </summary>
    /// <remarks>
    /// Either way the chart takes the look of the most recently written chart that doesn't carry the EA.
    /// Chart files are read and written as UTF-16.
    /// </remarks>
    private static void PlaceChart(string dataPath, AppInfo app, string symbol)
    {
        // Used when common.ini is missing or has no non-blank ProfileLast entry.
        var profile = "Default";
        var common = Path.Combine(dataPath, "config", "common.ini");
        if (File.Exists(common))
        {
            var last = File.ReadAllLines(common, Encoding.Unicode)
                .FirstOrDefault(l => l.StartsWith("ProfileLast=", StringComparison.Ordinal));
            // "ProfileLast=" is 12 characters, so "ProfileLast=Euro" yields the profile "Euro".
            if (!string.IsNullOrWhiteSpace(last?[12..]))
                profile = last[12..].Trim();
        }

        // Created so GetFiles below cannot fail when the profile folder does not exist yet.
        var dir = Path.Combine(dataPath, "MQL5", "Profiles", "Charts", profile);
        Directory.CreateDirectory(dir);

        var expertPath = "path=Experts\\" + Folder + "\\" + app.File;
        // Every chart is read once before anything is written, so the EA search and the chosen
        // look come from the same snapshot.
        var charts = Directory.GetFiles(dir, "chart*.chr")
            .ToDictionary(f => f, f => File.ReadAllLines(f, Encoding.Unicode));
        // Array Contains compares whole lines exactly, so a path line that differs in case or
        // spacing is not treated as carrying the EA.
        var ours = charts.Where(c => c.Value.Contains(expertPath)).Select(c => c.Key).ToList();

        // The most recently written chart without the EA, so the chart matches the one they are using.
        var look = LookFrom(charts.Where(c => !ours.Contains(c.Key))
            .OrderByDescending(c => File.GetLastWriteTimeUtc(c.Key))
            .Select(c => c.Value).FirstOrDefault());

        // No chart carries the EA yet, so a new one is added for the requested symbol.
        if (ours.Count == 0)
        {
            // Takes the lowest free two-digit number: with chart01 and chart03 present, n stops at
            // 2 and chart02.chr is written.
            var n = 1;
            while (File.Exists(Path.Combine(dir, $"chart{n:00}.chr"))) n++;
            WriteChart(Path.Combine(dir, $"chart{n:00}.chr"), app, look, "symbol=" + symbol, "period_type=1", "period_size=1");
            return;
        }

        // Every chart carrying the EA is rewritten. Its symbol and period lines are kept verbatim,
        // and anything else in it not produced by WriteChart is lost.
        foreach (var file in ours)
        {
            var old = charts[file];
            // Whole lines such as "symbol=EURUSD" are carried over; an empty result selects the
            // fallback below.
            var oldSymbol = old.FirstOrDefault(l => l.StartsWith("symbol=", StringComparison.Ordinal)) ?? "";
            var periodType = old.FirstOrDefault(l => l.StartsWith("period_type=", StringComparison.Ordinal)) ?? "";
            var periodSize = old.FirstOrDefault(l => l.StartsWith("period_size=", StringComparison.Ordinal)) ?? "";
            WriteChart(file, app, look,
                oldSymbol.Length > 0 ? oldSymbol : "symbol=" + symbol,
                periodType.Length > 0 ? periodType : "period_type=1",
                periodSize.Length > 0 ? periodSize : "period_size=1");
        }
    }

    /// <summary>Writes a chart, with nothing but what is here and the EA on it.</summary>
    private static void WriteChart(string file, AppInfo app, List<string> look, string symbol, string periodType,
        string periodSize)
    {
        // A fresh random 18-digit id on every write, including rewrites; NextInt64's upper bound
        // is exclusive.
        var chart = new List<string>
        {
            "<chart>",
            $"id={Random.Shared.NextInt64(100_000_000_000_000_000, 999_999_999_999_999_999)}",
            symbol,
            periodType,
            periodSize,
        };
        // The look goes between the period lines and windows_total. LookFrom drops id, symbol,
        // period and windows_total, so none of them appears twice.
        chart.AddRange(look);
        chart.AddRange(
        [
            "windows_total=1",
            "",
            "<expert>",
            "name=" + Path.GetFileNameWithoutExtension(app.File),
            "path=Experts\\" + Folder + "\\" + app.File,
            "expertmode=1",
            "<inputs>",
            "</inputs>",
            "</expert>",
            "",
            "<window>",
            "height=100.000000",
            "objects=0",
            "",
            "<indicator>",
            "name=Main",
            "path=",
            "apply=1",
            "show_data=1",
            "scale_inherit=0",
            "scale_line=0",
            "scale_line_percent=50",
            "scale_line_value=0.000000",
            "scale_fix_min=0",
            "scale_fix_min_val=0.000000",
            "scale_fix_max=0",
            "scale_fix_max_val=0.000000",
            "expertmode=0",
            "fixed_height=-1",
            "</indicator>",
            "</window>",
            "</chart>",
            "",
        ]);
        // Written as UTF-16, the same encoding used when chart files are read.
        File.WriteAllText(file, string.Join("\r\n", chart), Encoding.Unicode);
    }

    /// <summary>The kept parts of a chart's header: what it shows, without its id, symbol, period
    /// and window layout.</summary>
    private static List<string> LookFrom(string[]? chart)
    {
        var kept = new List<string>();
        // With no chart to copy from, the new chart gets only the fixed lines.
        if (chart is null) return kept;

        // Prefixes, not whole keys: "scale_fixed_", "window_" and "floating" each remove a whole
        // family of lines.
        string[] dropped =
        {
            "id=", "symbol=", "description=", "period_type=", "period_size=", "digits=", "tick_size=",
            "position_time=", "scale_fixed_", "window_", "floating", "windows_total=",
        };
        // Starts after the "<chart>" line; a file without one yields nothing.
        foreach (var line in chart.SkipWhile(l => l != "<chart>").Skip(1))
        {
            // The header ends at the first blank line or nested tag, so expert, window and
            // indicator blocks are never copied.
            if (line.Length == 0) break;
            if (line.StartsWith('<')) break;
            if (!dropped.Any(line.StartsWith))
                kept.Add(line);
        }
        return kept;
    }

    /// <summary>The MT5 processes running from the given executable.</summary>
    private static List<Process> TerminalProcesses(string terminalPath)
    {
        var found = new List<Process>();
        // Matches by process name first, then by full executable path below, so a same-named
        // terminal installed elsewhere is left alone.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(terminalPath)))
        {
            try
            {
                // MainModule can throw for processes that cannot be inspected or have exited;
                // those are skipped.
                if (string.Equals(p.MainModule?.FileName, terminalPath, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(p);
                    continue;
                }
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            // Only unmatched processes are disposed here; the returned ones belong to the caller,
            // which disposes each after closing it.
            p.Dispose();
        }
        return found;
    }

    private static async Task<bool> WaitForExit(Process p, TimeSpan timeout)
    {
        // The token cancels only the wait; the process keeps running.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await p.WaitForExitAsync(cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // A process that exits right at the deadline still counts as closed.
            return p.HasExited;
        }
    }
}
