/*
 * Lists each account's warnings for the asset under that account's name, tagging the account whose
 * path equals firstPath, with a Remove link on every warning. Rebuild pulls fresh data through
 * load each time. Each Remove calls remove with the account and the warning's position in that
 * account's list, then rebuilds. Rebuilding after every removal keeps the positions the links hold
 * in step with the data, since removing one warning shifts the ones after it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>
/// Shows every warning there is for an asset, on whichever accounts have one, and
/// lets it be removed. The same warning saved on several accounts is listed on each,
/// because removing it affects just that one.
/// </summary>
public sealed class WarningsDialog : Window
{
    public WarningsDialog(Window owner, string asset, string firstPath,
                           Func<List<(Snapshot Acc, List<(string Warning, string Color)> Lines)>> load,
                           Action<Snapshot, int> remove)
    {
        Ui.SetupDialog(this, owner, "Warnings · " + asset);
        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 500 };
        panel.Children.Add(Ui.Title("Warnings · " + asset));

        var list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };

        void Rebuild()
        {
            list.Children.Clear();
            var groups = load();
            // With nothing to show, the list holds just this hint, and the loop below adds
            // nothing.
            if (groups.Count == 0)
                list.Children.Add(Ui.Hint("No warnings left on this asset."));
            foreach (var (acc, lines) in groups)
            {
                list.Children.Add(new TextBlock
                {
                    Text = acc.DisplayName + (acc.Path == firstPath ? "  (this trade)" : ""),
                    Foreground = Palette.Fg, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 10, 0, 4),
                });
                for (int i = 0; i < lines.Count; i++)
                {
                    var (w, color) = lines[i];
                    var brush = Palette.FromHex(color);
                    var row = new DockPanel();
                    // A for loop shares one i across all iterations, so the index is copied here;
                    // without the copy every Remove link would use lines.Count.
                    int idx = i;
                    // The link calls Rebuild, which clears the list, so this row and its link are
                    // replaced right after the removal.
                    var del = Ui.Link("Remove", () => { remove(acc, idx); Rebuild(); });
                    del.Margin = new Thickness(12, 0, 0, 0);
                    del.VerticalAlignment = VerticalAlignment.Center;
                    // The link is docked right before the text is added, so the text fills the
                    // space to the left of the link and wraps there.
                    DockPanel.SetDock(del, Dock.Right);
                    row.Children.Add(del);
                    row.Children.Add(new TextBlock
                    {
                        Text = w, Foreground = brush, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                    });
                    list.Children.Add(new Border
                    {
                        Child = row, Margin = new Thickness(0, 2, 0, 2),
                        Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(3),
                        Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), BorderBrush = brush,
                        BorderThickness = new Thickness(3, 0, 0, 0),
                    });
                }
            }
        }

        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Rebuild();

        // Close is the only button and always returns true; removals have already taken effect as
        // each was clicked.
        panel.Children.Add(Ui.Buttons(
            Ui.Button("Close", primary: true, (_, _) => DialogResult = true)));
        Content = panel;
    }
}
