/*
 * Collects one warning note, a highlight colour and the accounts it applies to, and hands them
 * back through Text, Color and Selected. The swatches and the text box both call UpdateColour,
 * which redraws the chosen ring, the preview strip and the character count from the current Color
 * and box text. Save trims the text and refuses an empty note or an empty selection; only then
 * does it close with true. Nothing is stored here, so the caller saves the results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>
/// Add a manual warning to an asset: a short note shown on its trade box when it's
/// traded on the ticked accounts. This dialog only adds one - removing is done from
/// the warnings list on the trade box.
/// </summary>
public sealed class AddWarningDialog : Window
{
    /// <summary>
    /// Text and Selected are filled only by Save, and Color changes on every swatch click, so read
    /// them only after the dialog has returned true.
    /// </summary>
    public string Text { get; private set; } = "";
    public string Color { get; private set; } = Colours[0].Hex;
    public List<TradeTarget> Selected { get; private set; } = new();

    /// <summary>The highlight colours to offer, name and hex.</summary>
    public static readonly (string Name, string Hex)[] Colours =
    [
        ("Amber", "#FBBF24"), ("Red", "#FB7185"), ("Cyan", "#22D3EE"),
        ("Green", "#4ADE80"), ("Violet", "#C4B5FD"),
    ];

    public AddWarningDialog(Window owner, string asset, List<TradeTarget> targets)
    {
        Ui.SetupDialog(this, owner, "Add warning");
        // targets must hold at least one entry; an empty list throws here.
        var first = targets[0];

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 470 };
        panel.Children.Add(Ui.Title("Add warning · " + asset));
        panel.Children.Add(Ui.Sub(
            "A short note shown on the trade box whenever this asset is traded on the ticked accounts: for example that it shouldn't be " +
            "held overnight, or something about this broker's version of it."));

        var box = new TextBox
        {
            MaxLength = Settings.WarningMax, Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(6, 5, 6, 5), FontSize = 13,
        };
        panel.Children.Add(box);
        var count = new TextBlock
        {
            Foreground = Palette.Dim, FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 0, 0),
        };
        panel.Children.Add(count);

        // Highlight colour, with a swatch row to pick from.
        var colourRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        colourRow.Children.Add(new TextBlock
        {
            Text = "Colour", Foreground = Palette.Muted, FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        });
        // Holds each swatch's ring with its hex, so UpdateColour can move the highlight ring to
        // the chosen colour.
        var rings = new List<(Border ring, string hex)>();

        // The preview a warning will actually show as on a trade box, below the swatches.
        var preview = new Border
        {
            Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(18, 255, 255, 255)),
            BorderThickness = new Thickness(3, 0, 0, 0),
        };
        // The preview tint above names System.Windows.Media.Color in full because, inside this
        // class, the bare name Color is the chosen-hex property.
        var previewText = new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        preview.Child = previewText;

        // Runs on every keystroke, every swatch click and once at startup. The preview shows the
        // trimmed note, or a placeholder when it is blank, but the count uses the untrimmed
        // length, so "  hi " reads 5 / 100.
        void UpdateColour()
        {
            var c = Palette.FromHex(Color);
            foreach (var (ring, hex) in rings)
                ring.BorderBrush = hex == Color ? Palette.Fg : Brushes.Transparent;
            preview.BorderBrush = c;
            previewText.Foreground = c;
            previewText.Text = box.Text.Trim() == "" ? "Your warning shows like this on the trade box" : box.Text.Trim();
            count.Text = $"{box.Text.Length} / {box.MaxLength}";
        }

        box.TextChanged += (_, _) => UpdateColour();

        foreach (var (name, hex) in Colours)
        {
            // A dot in the colour, with a ring around the chosen one so it reads as picked.
            var dot = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = Palette.FromHex(hex),
            };
            var ring = new Border
            {
                Child = dot, Padding = new Thickness(2), CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(2), Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand, ToolTip = name, Background = Brushes.Transparent,
            };
            // hex is a fresh foreach variable for each colour, so each ring sets its own colour.
            ring.MouseLeftButtonUp += (_, _) => { Color = hex; UpdateColour(); };
            rings.Add((ring, hex));
            colourRow.Children.Add(ring);
        }
        panel.Children.Add(colourRow);
        panel.Children.Add(preview);
        // Runs once after all rings exist, so the first colour is ringed and the preview and count
        // show before any typing.
        UpdateColour();

        // Only the first target matches the selection predicate.
        var picker = new TargetPicker(targets, _ => "", t => t == first);
        panel.Children.Add(picker.View);
        panel.Children.Add(Ui.Hint(
            "Saved per account and asset, and shown whenever a trade on it is open there. Remove it from \"View full warning\" on the trade box."));

        var error = Ui.Error();
        panel.Children.Add(error);
        panel.Children.Add(Ui.Buttons(
            Ui.Button("Cancel", primary: false, (_, _) => DialogResult = false),
            Ui.Button("Save warning", primary: true, (_, _) =>
            {
                // The text is trimmed before the check, so a note of only spaces counts as empty.
                Text = box.Text.Trim();
                if (Text == "") { error.Text = "Type the warning."; box.Focus(); return; }
                Selected = picker.Selected;
                if (Selected.Count == 0) { error.Text = "Tick at least one account."; return; }
                DialogResult = true;
            })));
        Content = panel;

        // Focus is set on Loaded so the note box is ready for typing as soon as the window opens.
        Loaded += (_, _) => box.Focus();
    }
}
