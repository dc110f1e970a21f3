/*
 * A type-to-search picker for one symbol out of a loaded list. Typing into the TextBox, or
 * focusing it, rebuilds a filtered set of clickable rows in a popup under the box, while a
 * highlight index tracks the row that Enter would pick. Arrow keys move that highlight, and
 * clicking or Enter writes the chosen name back through the guarded Text setter, which stops the
 * write from reopening the list. SetItems can supply the list at any time, and Value resolves the
 * typed text to the list's own spelling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>
/// A search-as-you-type pick list for a broker symbol. A plain editable <see cref="ComboBox"/> works,
/// but its drop-down is the combo's own machinery: clicking or merely focusing it opens the list
/// (IsTextSearchEnabled picks an entry on a first click, sight unseen), Up-arrow select skips around
/// without scrolling into view, and editing re-opens and closes it underneath you. This owns its own
/// surface instead: a TextBox whose typing steers a popup list that is filtered as you type
/// and only scrolls when the highlight reaches a row's edge. The picked
/// broker symbol lands in <see cref="Value"/>.
/// </summary>
internal sealed class SymbolSearch
{
    // The full broker list can be thousands long; the popup shows the first
    // matches, enough to see what you typed belongs to - keep narrowing and the list shrinks with it.
    private const int MaxShown = 200;

    private readonly TextBox box;
    private readonly Popup popup;
    private readonly ScrollViewer scroll;
    /// <summary>
    /// True while code, not the user, is assigning box.Text; TextChanged checks it so a pick
    /// doesn't reopen the popup.
    /// </summary>
    private bool picking;
    private readonly StackPanel items = new();
    private List<string> all = [];
    /// <summary>
    /// The rows currently built in items, in the same order, so an index into shown is also an
    /// index into items.Children.
    /// </summary>
    private List<string> shown = [];
    /// <summary>
    /// Index into shown of the highlighted row, or -1 when none is highlighted.
    /// </summary>
    private int highlight = -1;

    public Grid Root { get; } = new();

    public SymbolSearch(double width)
    {
        box = Ui.Box("", width);
        box.ToolTip = "Type to search this broker's symbols";
        // A hint laid over the box. IsHitTestVisible is off
        // because a placeholder that intercepts the caret is the classic watermark trap.
        var hint = new TextBlock
        {
            Text = "Search symbol…",
            Foreground = Palette.Dim,
            FontSize = 13,
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Root.Children.Add(box);
        Root.Children.Add(hint);
        box.TextChanged += (_, _) =>
        {
            hint.Visibility = box.Text == "" ? Visibility.Visible : Visibility.Collapsed;
            // Only while someone is there typing: picking a row assigns Text from the code, too.
            if (!picking && box.IsKeyboardFocused) Open();
        };

        scroll = new ScrollViewer { Content = items, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        popup = new Popup
        {
            PlacementTarget = box,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,          // closes on a click anywhere else
            AllowsTransparency = true,
            Width = width,
            Child = new Border { Child = scroll, Background = (Brush)Application.Current.FindResource("HeaderBg")!,
                BorderBrush = (Brush)Application.Current.FindResource("Divider")!, BorderThickness = new Thickness(1) },
        };

        // Tabbing in arrives here too, so keyboard users get the same list the mouse opens.
        box.GotKeyboardFocus += (_, _) => { box.SelectAll(); Open(); };
        // Focus on the first click and swallow it, so the click doesn't undo the SelectAll made on focus.
        box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Only the click that brings focus is swallowed; later clicks reach the box so the
            // caret can be placed.
            if (!box.IsKeyboardFocusWithin) { box.Focus(); e.Handled = true; }
        };
        box.LostKeyboardFocus += (_, _) => popup.IsOpen = false;

        box.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Down: Move(+1); e.Handled = true; break;
                case Key.Up: Move(-1); e.Handled = true; break;
                case Key.Enter:
                    // With no highlight (-1) Enter takes the first row.
                    if (popup.IsOpen && shown.Count > 0) Pick(shown[Math.Max(highlight, 0)]);
                    e.Handled = true;
                    break;
                case Key.Escape when popup.IsOpen: popup.IsOpen = false; e.Handled = true; break;
            }
        };
    }

    public string Text
    {
        get => box.Text;
        // Raises the picking flag around the assignment, so TextChanged updates the hint but
        // doesn't open the popup.
        set { picking = true; box.Text = value; picking = false; }
    }

    /// <summary>The symbol to trade: the broker's own spelling when the text matches a listed name.</summary>
    public string Value =>
        all.FirstOrDefault(n => string.Equals(n, box.Text.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? box.Text.Trim();

    /// <summary>True once a symbol list has loaded.</summary>
    public bool Loaded => all.Count > 0;

    /// <summary>
    /// Compares the same way as Value, ignoring case and surrounding spaces; always false before a
    /// list is loaded.
    /// </summary>
    public bool Known =>
        all.Any(n => string.Equals(n, box.Text.Trim(), StringComparison.OrdinalIgnoreCase));

    public bool Enabled { set => box.IsEnabled = value; }

    /// <summary>
    /// Keeps the given list itself rather than a copy. A closed popup picks up the new list on its
    /// next Open, and an open one is refiltered at once.
    /// </summary>
    public void SetItems(List<string> names)
    {
        all = names;
        if (popup.IsOpen) Filter();
    }

    private void Open()
    {
        Filter();
        // An empty result leaves the popup closed instead of showing an empty box.
        popup.IsOpen = shown.Count > 0;
    }

    private void Filter()
    {
        var q = box.Text.Trim();
        // A complete, listed name in a box that doesn't have the keyboard shows the entire list.
        if (Known && !box.IsKeyboardFocused) q = "";
        // An empty box, and an exact name with all its text selected (as on focus), get the whole list, scrolled
        // to the match; anything else narrows - prefix matches first, then anywhere in the name.
        var mid = q.Length > 0 && all.Any(n => string.Equals(n, q, StringComparison.OrdinalIgnoreCase))
            && box.SelectionLength == box.Text.Length;
        // Example with all = [EURUSD, USDEUR, GBPUSD] and q = "eur": EURUSD comes first as a
        // prefix match, then USDEUR as a contains match, and GBPUSD is dropped. In every case at
        // most MaxShown rows are kept; an exact name past the first MaxShown ends the rows, so it
        // stays listed.
        var at = mid ? all.FindIndex(n => string.Equals(n, q, StringComparison.OrdinalIgnoreCase)) : 0;
        shown = q == "" || mid
            ? all.Skip(Math.Max(0, at - MaxShown + 1)).Take(MaxShown).ToList()
            : all.Where(n => n.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                .Concat(all.Where(n => !n.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                    && n.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .Take(MaxShown).ToList();

        // An exact match gets the highlight. Otherwise the first row does, unless q is empty,
        // which leaves no highlight.
        highlight = shown.FindIndex(n => string.Equals(n, q, StringComparison.OrdinalIgnoreCase));
        if (highlight < 0 && q != "" && shown.Count > 0) highlight = 0;

        items.Children.Clear();
        for (var i = 0; i < shown.Count; i++)
        {
            var name = shown[i];
            // A Border with a transparent background takes the click across the whole row, not just the text.
            var row = new Border
            {
                Padding = new Thickness(10, 6, 10, 6),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Child = new TextBlock { Text = name, Foreground = Palette.Fg, FontSize = 12.5 },
            };
            // Hover only tints a row that isn't already the highlighted one. Leaving it repaints
            // from highlight, restoring the correct colour.
            row.MouseEnter += (_, _) => { if (ReferenceEquals(row.Background, Brushes.Transparent)) row.Background = Track; };
            row.MouseLeave += (_, _) => Paint();
            row.MouseLeftButtonDown += (_, e) => { Pick(name); e.Handled = true; };
            items.Children.Add(row);
        }
        // Closes the popup once typing filters everything out; Open decides separately whether to
        // show it again.
        if (popup.IsOpen && shown.Count == 0) popup.IsOpen = false;
        Paint();
    }

    private static Brush Track => (Brush)Application.Current.FindResource("Track")!;

    private void Paint()
    {
        for (var i = 0; i < items.Children.Count; i++)
            ((Border)items.Children[i]).Background = i == highlight ? Track : Brushes.Transparent;
    }

    private void Move(int by)
    {
        // The first arrow press on a closed popup just opens it, without moving the highlight.
        if (!popup.IsOpen) { Open(); return; }
        if (shown.Count == 0) return;
        // Clamped to the ends of the list: Down from -1 lands on row 0, and Up on row 0 stays
        // there.
        highlight = Math.Clamp(highlight + by, 0, shown.Count - 1);
        Paint();
        ((FrameworkElement)items.Children[highlight]).BringIntoView();
    }

    private void Pick(string name)
    {
        // Goes through the Text setter so the programmatic write doesn't trigger Open.
        Text = name;
        box.CaretIndex = name.Length;
        popup.IsOpen = false;
    }
}
