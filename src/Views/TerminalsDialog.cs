/*
 * A modal window listing the terminal entries that TerminalLauncher keeps in the settings. Fill
 * rebuilds every row and the summary note from TerminalLauncher.List each time it runs. Each row
 * shows the terminal's name, where it came from, its exe path and whether it is running, plus an
 * Ignore box for automatically found entries and a Remove link. Every action first writes through
 * TerminalLauncher and then calls Fill, so the rows and counts always reflect the stored settings.
 */
using Microsoft.Win32;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MT5TradeManager.Views;

/// <summary>The list of MT5 terminals the app knows about, and the only place to take one off it.</summary>
public sealed class TerminalsDialog : Window
{
    private readonly Settings settings;
    private readonly StackPanel list = new();
    /// <summary>
    /// Shared line under the list: the terminal counts from Fill, with action messages such as add
    /// results or a warning written over or onto it.
    /// </summary>
    private readonly TextBlock note = new() { FontSize = 12, Foreground = Palette.Muted, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 600 };

    public TerminalsDialog(Window owner, Settings settings)
    {
        this.settings = settings;
        Ui.SetupDialog(this, owner, "Manage terminals");
        var stack = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 720 };
        stack.Children.Add(Ui.Title("Manage terminals"));
        stack.Children.Add(Ui.Sub("The MT5 terminals that \"Start terminals\" opens. Terminals installed on this PC and ones Trade Manager has connected to are listed automatically. Tick Ignore to keep one listed but never started, add any it doesn't list (a portable copy, for example), or remove ones you don't want here."));
        stack.Children.Add(new ScrollViewer { Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        stack.Children.Add(note);
        stack.Children.Add(Ui.Buttons(
            Ui.Button("+ Add terminal…", false, (_, _) => AddTerminal()),
            Ui.Button("Close", true, (_, _) => Close())));
        Content = stack;
        Fill();
    }

    private void Fill()
    {
        list.Children.Clear();
        var entries = TerminalLauncher.List(settings);
        if (entries.Count == 0)
            list.Children.Add(new TextBlock { Text = "No terminals listed. Add one with \"+ Add terminal…\".", Foreground = Palette.Muted, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 6) });
        // Odd rows get the shaded background, striping the list.
        for (var i = 0; i < entries.Count; i++)
            list.Children.Add(Row(entries[i], i % 2 == 1));
        var running = entries.Count(e => TerminalLauncher.IsRunning(e.Exe));
        var ignored = entries.Count(e => e.Ignored);
        // Example: three entries, one running and one ignored, gives "3 terminals · 1 running now
        // · 1 ignored (not started)". A single entry drops the plural "s", and the ignored part
        // appears only when at least one entry is ignored. The count line is in the plain colour,
        // whatever warning the note showed before.
        note.Foreground = Palette.Muted;
        note.Text = entries.Count > 0
            ? $"{entries.Count} terminal{(entries.Count == 1 ? "" : "s")}  ·  {running} running now" + (ignored > 0 ? $"  ·  {ignored} ignored (not started)" : "")
            : "";
    }

    private FrameworkElement Row(TerminalLauncher.Entry e, bool alt)
    {
        var running = TerminalLauncher.IsRunning(e.Exe);
        var grid = new Grid { Margin = new Thickness(12, 8, 12, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The name column takes the spare width, while the status, checkbox and link columns are
        // fixed or sized to content. Rows without a checkbox therefore still keep Remove lined up.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        var name = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold };
        name.Inlines.Add(new Run(e.Name));
        var source = (e.Added ? "added by you" : "found automatically") + (e.Portable ? "  ·  portable" : "");
        name.Inlines.Add(new Run("   " + source) { FontSize = 11, FontWeight = FontWeights.Normal, Foreground = Palette.Dim });
        left.Children.Add(name);
        left.Children.Add(new TextBlock { Text = e.Exe, FontSize = 11, Foreground = Palette.Muted, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = e.Exe });
        grid.Children.Add(left);

        var status = new TextBlock
        {
            Text = running ? "● Running" : "○ Stopped",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = running ? Palette.Green : Palette.Muted,
        };
        Grid.SetColumn(status, 1);
        grid.Children.Add(status);

        // Ignored terminals are greyed out (whichever row they sit on) so they stand out at a glance.
        if (e.Ignored) { left.Opacity = 0.55; status.Text += "  ·  ignored"; }

        // A terminal found automatically can still be told to be skipped.
        if (!e.Added)
        {
            var ignore = new CheckBox { Content = "Ignore", IsChecked = e.Ignored, Foreground = Palette.Fg, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Ignore this terminal: it stays listed, but \"Start terminals\" won't open it." };
            ignore.Click += (_, _) =>
            {
                // Click fires after the box toggles, so IsChecked already holds the new state.
                // Comparing it to true turns the nullable value into a plain bool.
                TerminalLauncher.SetIgnored(settings, e.Exe, ignore.IsChecked == true);
                // Rebuilding redraws this row greyed or restored, and updates the ignored count in
                // the note.
                Fill();
            };
            Grid.SetColumn(ignore, 2);
            grid.Children.Add(ignore);
        }

        // Offered for either kind of terminal.
        var remove = Ui.Link("Remove", () =>
        {
            TerminalLauncher.Remove(settings, e.Exe);
            note.Text = "";
            Fill();
        });
        remove.VerticalAlignment = VerticalAlignment.Center;
        remove.ToolTip = "Take it off the list: \"Start terminals\" won't open it. Add it again any time.";
        Grid.SetColumn(remove, 3);
        grid.Children.Add(remove);

        // A faint, mostly transparent tint for the alternate rows.
        return new Border { Child = grid, Background = alt ? new SolidColorBrush(Color.FromArgb(20, 56, 163, 184)) : Brushes.Transparent };
    }

    private void AddTerminal()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose the MT5 terminal to add (terminal64.exe)",
            Filter = "MT5 terminal (terminal64.exe)|terminal64.exe|Programs (*.exe)|*.exe",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        // Cancelling returns null or false, and both leave the list untouched.
        if (dlg.ShowDialog(this) != true) return;
        var exe = dlg.FileName;
        // Only a file named terminal64.exe is accepted, in any letter case. Any other .exe the
        // second filter allows is turned away with a warning in the note.
        if (!string.Equals(System.IO.Path.GetFileName(exe), "terminal64.exe", StringComparison.OrdinalIgnoreCase))
        {
            note.Foreground = Palette.Amber;
            note.Text = "That isn't an MT5 terminal: pick the terminal64.exe in the terminal's folder.";
            return;
        }
        TerminalLauncher.Add(settings, exe);
        Fill();
        // Resets the colour in case an earlier rejected pick left the note amber.
        note.Foreground = Palette.Muted;
        // Puts the message in front of the count line that Fill has just written.
        note.Text = "Added " + TerminalLauncher.Name(exe) + ". " + note.Text;
    }

}
