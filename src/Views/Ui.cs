/*
 * The small pieces every dialog is built from: the dialog window's common settings, a confirm box,
 * texts (title, sub, hint, error, caption, link), inputs (box, check, segments), buttons and a
 * label / control form. All take the app's dark palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

public static class Ui
{
    /// <summary>Owner, title and what every dialog shares: centred on its owner, sized to its content, dark.</summary>
    public static void SetupDialog(Window w, Window owner, string title)
    {
        w.Owner = owner;
        w.Title = title;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.SizeToContent = SizeToContent.WidthAndHeight;
        w.ResizeMode = ResizeMode.NoResize;
        w.ShowInTaskbar = false;
        w.SetResourceReference(Control.BackgroundProperty, "HeaderBg");
        w.SetResourceReference(Control.FontFamilyProperty, "UiFont");
        w.Foreground = Palette.Fg;
    }

    /// <summary>A modal message with Cancel and <paramref name="ok"/>; true when ok is pressed.</summary>
    public static bool Confirm(Window owner, string title, string message, string ok, bool danger = false)
    {
        var w = new Window();
        SetupDialog(w, owner, title);
        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 420 };
        panel.Children.Add(Title(title));
        panel.Children.Add(Sub(message));
        var yes = Button(ok, true, (_, _) => w.DialogResult = true);
        if (danger) yes.Background = Palette.Red;
        panel.Children.Add(Buttons(Button("Cancel", false, (_, _) => w.DialogResult = false), yes));
        w.Content = panel;
        return w.ShowDialog() == true;
    }

    public static TextBlock Title(string text) =>
        new() { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Palette.Fg,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };

    public static TextBlock Sub(string text) =>
        new() { Text = text, FontSize = 13, Foreground = Palette.Muted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14) };

    public static TextBlock Hint(string text) =>
        new() { Text = text, FontSize = 11, Foreground = Palette.Dim, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>Empty until a check fails and the caller sets its Text.</summary>
    public static TextBlock Error() =>
        new() { FontSize = 12, Foreground = Palette.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public static TextBlock Caption(string text) =>
        new() { Text = text, FontSize = 12, Foreground = Palette.Muted, VerticalAlignment = VerticalAlignment.Center };

    public static TextBlock Link(string text, Action onClick)
    {
        var link = new TextBlock { Text = text, FontSize = 12, Foreground = Palette.Accent, Cursor = Cursors.Hand,
                                   TextDecorations = TextDecorations.Underline, Margin = new Thickness(0, 4, 12, 4) };
        link.MouseLeftButtonUp += (_, _) => onClick();
        return link;
    }

    public static TextBox Box(string text, double width = 200) =>
        new() { Text = text, Width = width, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(4, 3, 4, 3),
                Margin = new Thickness(0, 2, 0, 2) };

    public static CheckBox Check(string label, bool on) =>
        new() { Content = label, IsChecked = on, Foreground = Palette.Fg, Margin = new Thickness(0, 3, 0, 3) };

    public static Button Button(string text, bool primary, RoutedEventHandler onClick)
    {
        var b = new Button { Content = text, MinWidth = 84, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0),
                             Foreground = primary ? System.Windows.Media.Brushes.Black : Palette.Fg, IsDefault = primary,
                             Background = primary ? Palette.Accent : Palette.Track, BorderThickness = new Thickness(0) };
        b.Click += onClick;
        return b;
    }

    /// <summary>The dialog's buttons in one row at the bottom right.</summary>
    public static StackPanel Buttons(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                   Margin = new Thickness(0, 16, 0, 0) };
        foreach (var b in buttons) row.Children.Add(b);
        return row;
    }

    public static (Border, Func<string>, StackPanel) Segments((string Key, string Label) a, (string Key, string Label) b, string selected)
        => Segments([a, b], selected);

    public static (Border, Func<string>, StackPanel) Segments((string Key, string Label) a, (string Key, string Label) b,
                                                             (string Key, string Label) c, string selected)
        => Segments([a, b, c], selected);

    /// <summary>
    /// One choice of several, as a row of radio buttons in a border: the control, a getter of the
    /// checked key, and the inner panel. The selected key starts checked, else the first.
    /// </summary>
    public static (Border, Func<string>, StackPanel) Segments(IEnumerable<(string Key, string Label)> items, string selected)
    {
        var list = items.ToList();
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var group = Guid.NewGuid().ToString();
        foreach (var (key, label) in list)
            panel.Children.Add(new RadioButton { Content = label, Tag = key, GroupName = group, Foreground = Palette.Fg,
                                                 Margin = new Thickness(0, 3, 16, 3),
                                                 IsChecked = key == selected || (key == list[0].Key && list.All(i => i.Key != selected)) });
        var border = new Border { Child = panel, Margin = new Thickness(0, 2, 0, 2) };
        return (border, () => panel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? list[0].Key, panel);
    }

    /// <summary>A two-column grid of labelled rows, each with an optional hint under its control.</summary>
    public sealed class Form
    {
        public Grid Grid { get; } = new();

        public Form()
        {
            Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        public void Row(string label, UIElement control, string? hint = null)
        {
            int row = Grid.RowDefinitions.Count;
            Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = Caption(label);
            caption.Margin = new Thickness(0, 6, 14, 6);
            caption.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(caption, row);
            Grid.Children.Add(caption);
            var cell = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            cell.Children.Add(control);
            if (hint != null) cell.Children.Add(Hint(hint));
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, 1);
            Grid.Children.Add(cell);
        }
    }
}
