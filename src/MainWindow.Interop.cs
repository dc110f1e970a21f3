/*
 * Holds three parts of the main window: a window-procedure hook that records a frame-drag resize,
 * a case-insensitive lookup into the snapshots dictionary, and the trade-cell click that hands a
 * symbol to an account's terminal. The click writes a one-shot command file under that account's
 * data folder and brings its terminal forward. It then waits three seconds and takes the file's
 * presence as the outcome, since a file still there was never taken. JournalStatus is overwritten
 * at each stage, so it shows only the latest result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using MT5TradeManager.ViewModels;
using MT5TradeManager.Views;

#nullable enable

namespace MT5TradeManager;

public partial class MainWindow
{
    private const int WM_SIZING       = 0x0214;
    private const int WM_EXITSIZEMOVE = 0x0232;

    /// <summary>Notes when the user has resized the window by dragging its frame.</summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // WM_SIZING repeats throughout a frame drag, so it only arms dragSizing; userSized is set
        // once when the move/size loop ends, and only if a sizing message came first, so a plain
        // window move leaves it untouched.
        if (msg == WM_SIZING)
        {
            dragSizing = true;
        }
        else if (msg == WM_EXITSIZEMOVE && dragSizing)
        {
            dragSizing = false;
            userSized  = true;
        }
        // Returning zero without setting handled leaves every message to normal processing.
        return IntPtr.Zero;
    }

    /// <summary>The snapshot key that matches <paramref name="exe"/> regardless of case, or
    /// <paramref name="exe"/> itself when none does.</summary>
    private string SnapKey(string exe) =>
        snaps.Keys.FirstOrDefault(k => string.Equals(k, exe, StringComparison.OrdinalIgnoreCase)) ?? exe;

    /// <summary>Asks the account's MT5 to open the clicked trade's symbol chart through a one-shot
    /// command file, then checks after a moment whether it was picked up.</summary>
    private async void OpenTrade_Click(object sender, MouseButtonEventArgs e)
    {
        // Marked handled before any check, so even an ignored click doesn't reach parent handlers.
        e.Handled = true;
        var row = RowOf(sender);
        if (row == null) return;
        if ((sender as FrameworkElement)?.DataContext is not TradeCellVM cell || cell.Symbol == "") return;

        var s = row.Snapshot;
        if (s.DataPath == null)
        {
            JournalStatus.Text = $"Couldn't find {s.DisplayName}'s MT5 folder";
            return;
        }

        var file = Path.Combine(s.DataPath, "MQL5", "Files", "TradeManager", "open_chart.txt");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Overwrites any request still pending, so only the latest symbol is waiting.
            File.WriteAllText(file, $"symbol={cell.Symbol}\r\nend=1\r\n");
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            JournalStatus.Text = $"Couldn't ask {s.DisplayName}'s MT5 to open {cell.Symbol}: {ex.Message}";
            return;
        }

        // The request's write time tells it apart from a newer click's request for this account.
        var written = File.GetLastWriteTimeUtc(file);

        // A negative result from ShowOnlyTerminal counts as the window not being found; the
        // request file stays in place either way.
        bool shown = Win32.ShowOnlyTerminal(s.Path) >= 0;
        JournalStatus.Text = shown
            ? $"Opening {cell.Symbol} on {s.DisplayName}…"
            : $"Couldn't find the MT5 window of {s.DisplayName}";

        await Task.Delay(3000);
        // A newer request replaced this one: its own click checks it.
        if (File.Exists(file) && File.GetLastWriteTimeUtc(file) != written) return;

        // A file still present after the wait means nothing took the request; it is removed,
        // ignoring any failure, so no old request lingers.
        if (File.Exists(file))
        {
            try { File.Delete(file); } catch (Exception) { }
            JournalStatus.Text = $"{s.DisplayName}: Trade Assistant isn't running there, so the {cell.Symbol} chart couldn't be opened";
        }
        else if (shown)
        {
            // If the file was taken but the window wasn't found, the earlier not-found message
            // stays.
            JournalStatus.Text = $"Showing {cell.Symbol} on {s.DisplayName}";
        }
    }
}
