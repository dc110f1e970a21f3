/*
 * Two dialogs, built in code, that change Settings only when Save is pressed. PreferencesDialog
 * adds one checkbox row per on/off setting through a local helper and copies all five boxes back
 * on Save. LimitsDialog edits one account's record, fetched by the snapshot's key: account size,
 * risk per trade, a firm profile and a news window. These values are parsed by Parse, validated
 * together and stored back with SetAccount. Cancel, or closing the window, writes nothing in
 * either dialog.
 */
using MT5TradeManager.Core;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MT5TradeManager.Views
{
    /// <summary>
    /// All preferences in one place: behaviour toggles, each with a note on what it costs.
    /// </summary>
    public sealed class PreferencesDialog : Window
    {
        public PreferencesDialog(Window owner, Settings settings)
        {
            Ui.SetupDialog(this, owner, "Preferences");

            var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 470 };
            root.Children.Add(Ui.Title("Preferences"));
            root.Children.Add(Ui.Sub("Switch off what you don't use and the app does less work."));

            // one row: bold caption, checkbox, and a note underneath
            CheckBox Pref(string section, string label, bool on, string hint)
            {
                // An empty section string means the row continues the previous section, so no
                // heading is added.
                if (section != "")
                    root.Children.Add(new TextBlock
                    {
                        Text = section, Foreground = Palette.Dim, FontSize = 10.5,
                        FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 0),
                    });
                var box = Ui.Check(label, on);
                box.Foreground = Palette.Fg;
                box.Margin = new Thickness(0, 6, 0, 2);
                root.Children.Add(box);
                var note = Ui.Hint(hint);
                note.Margin = new Thickness(22, 0, 0, 4);
                note.MaxWidth = 440;
                root.Children.Add(note);
                // The box is returned so the Save handler can read it later; rows appear in the
                // order Pref is called.
                return box;
            }

            // Each box starts from the stored value, so pressing Save without changes writes the
            // same values back.
            var journal = Pref("ONLINE", "Sync closed trades to the online journal", settings.JournalSync,
                "Off: no trade history is read or uploaded (sign-in and subscription checks still apply). " +
                "On: closed trades go to your online journal; it catches up on trades closed while it was off.");
            var forms = Pref("TRADING", "Fill MT5's order form where the broker blocks EA trading", settings.OrderFormHelper,
                "Lets Trade Assistant open trades on those brokers through MT5's own order window. " +
                "Off: the app stops watching for those requests.");
            var confirmBe = Pref("", "Ask before moving stops to break-even", settings.ConfirmBreakEven,
                "Shows the table of stops first. Closing all trades of an asset always asks.");
            var banner = Pref("DISPLAY", "Show today's high-impact news banner", settings.NewsBanner,
                "The amber line above the trades. The News tab is there either way.");
            var onTop = Pref("", "Keep the app on top of other windows", settings.AlwaysOnTop,
                "Stays above MT5 while you trade.");

            root.Children.Add(Ui.Buttons(
                Ui.Button("Cancel", false, (_, _) => DialogResult = false),
                Ui.Button("Save", true, (_, _) =>
                {
                    // IsChecked is nullable; comparing with true turns a null third state into
                    // off.
                    settings.JournalSync = journal.IsChecked == true;
                    settings.OrderFormHelper = forms.IsChecked == true;
                    settings.ConfirmBreakEven = confirmBe.IsChecked == true;
                    settings.NewsBanner = banner.IsChecked == true;
                    settings.AlwaysOnTop = onTop.IsChecked == true;
                    // Setting DialogResult closes the modal dialog and makes ShowDialog return
                    // true; Cancel's false path has written nothing.
                    DialogResult = true;
                })));
            Content = root;
        }
    }
}

namespace MT5TradeManager.Views
{
    /// <summary>
    /// Text-to-number helpers for the limits form, using the invariant culture so "." is always the
    /// decimal separator.
    /// </summary>
    internal static class Parse
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // "abc" is an error; empty is "not set"
        public static bool Optional(string text, out double? value)
        {
            value = null;
            // Commas, dollar signs and percent signs are stripped before parsing, so "$1,250.50"
            // reads as 1250.5 and "2%" as 2; commas only ever act as grouping, so "1,5" reads as
            // 15.
            var t = text.Trim().Replace(",", "").Replace("$", "").Replace("%", "");
            // Blank or whitespace-only text succeeds with null, meaning not set; only unparsable
            // text returns false.
            if (t == "") return true;
            if (!double.TryParse(t, NumberStyles.Float, Inv, out var n)) return false;
            value = n;
            return true;
        }

        /// <summary>
        /// Formats with at most two decimals and no grouping, so 10000 shows as "10000" and null as
        /// blank, which Optional reads back as null.
        /// </summary>
        public static string Show(double? v) => v?.ToString("0.##", Inv) ?? "";
    }

    /// <summary>
    /// Per-account limits editor for the account in the given snapshot; nothing is stored unless
    /// every field passes validation.
    /// </summary>
    public sealed class LimitsDialog : Window
    {
        public LimitsDialog(Window owner, Snapshot s, Settings settings)
        {
            Ui.SetupDialog(this, owner, "Broker settings");
            // Save writes its fields into this record and hands it back through SetAccount under
            // the same key.
            var a = settings.Account(s.Key);

            var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            root.Children.Add(Ui.Title(s.Company ?? ""));
            root.Children.Add(Ui.Sub($"#{s.Login}  ·  {s.Server}"));

            var form = new Ui.Form();
            var size = Ui.Box(Parse.Show(a.Size), 120);
            form.Row(
                "Account size ($)", size,
                "Blank = first deposit (" + Fmt.Money(s.Initial ?? s.Balance, false) + ")");
            var risk = Ui.Box(Parse.Show(a.RiskUsd), 120);
            form.Row("Risk per trade ($)", risk,
                "What New trade risks on this account: the loss if the stop loss is hit. Blank = not set.");
            var profile = new ComboBox { Width = 240, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) };
            profile.Items.Add("None");
            foreach (var p in PropProfiles.All) profile.Items.Add(p.Name);
            var current = PropProfiles.ById(a.Profile);
            // Index 0 is "None", so the profile at position n in All sits at index n+1; when ById
            // yields null, None is selected.
            profile.SelectedIndex = current == null ? 0 : Array.IndexOf(PropProfiles.All, current) + 1;
            var suggestion = PropProfiles.For(s.Company);
            // Note priority: the saved profile's note, then a suggestion matched from the broker's
            // company name, then a generic prompt.
            var profileNote = Ui.Hint(current?.Note ?? (suggestion != null ? "Suggested for this broker: " + suggestion.Name + "." : "Pick a firm to fill its news rule."));
            form.Row("Firm rules", new StackPanel { Children = { profile, profileNote } }, null);
            var newsBox = Ui.Box(a.NewsMinutes is int m ? m.ToString(CultureInfo.InvariantCulture) : "", 120);
            // choosing a firm fills its rule; the box stays free for the user's own value
            profile.SelectionChanged += (_, _) =>
            {
                // This handler is attached after SelectedIndex was set, so opening the dialog
                // fires nothing and the saved minutes stay; choosing None leaves the box as it is.
                if (profile.SelectedIndex <= 0) { profileNote.Text = "No firm rules."; return; }
                var p = PropProfiles.All[profile.SelectedIndex - 1];
                // A profile whose news rule is 0 or less clears the box, which Save then stores as
                // not set.
                newsBox.Text = p.NewsMinutes > 0 ? p.NewsMinutes.ToString(CultureInfo.InvariantCulture) : "";
                profileNote.Text = p.Note + "  Check this against your own account's rules.";
            };
            form.Row("No trades around news (min)", newsBox,
                "Minutes either side of high-impact news a trade may not be opened. Blank or 0 = allowed");
            root.Children.Add(form.Grid);

            var error = Ui.Error();
            root.Children.Add(error);
            root.Children.Add(Ui.Buttons(
                Ui.Button("Cancel", false, (_, _) => DialogResult = false),
                Ui.Button("Save", true, (_, _) =>
                {
                    var sizeOk = Parse.Optional(size.Text, out var sizeValue);
                    var riskOk = Parse.Optional(risk.Text, out var riskValue);
                    // News minutes must be blank or within 0-240 inclusive; 0 passes validation
                    // but is saved as not set.
                    var newsOk = Parse.Optional(newsBox.Text, out var mins) && (mins == null || (mins >= 0 && mins <= 240));
                    // All fields are checked before any is written, so one bad value leaves the
                    // record unchanged; size and risk must be blank or above zero, so "0" is
                    // rejected while blank is accepted.
                    if (!(sizeOk && riskOk && (sizeValue == null || sizeValue > 0) && (riskValue == null || riskValue > 0) && newsOk))
                    {
                        error.Text = "Check the values: size and risk per trade above 0, news minutes 0-240.";
                        return;
                    }
                    a.Size = sizeValue;
                    a.RiskUsd = riskValue;
                    a.Profile = profile.SelectedIndex <= 0 ? null : PropProfiles.All[profile.SelectedIndex - 1].Id;
                    // Fractions are rounded to whole minutes with Math.Round's default
                    // half-to-even rule, so 7.5 becomes 8 and 6.5 becomes 6; zero and blank are
                    // stored as null.
                    a.NewsMinutes = mins is > 0 ? (int)Math.Round(mins.Value) : null;
                    settings.SetAccount(s.Key, a);
                    DialogResult = true;
                })));
            // The form scrolls instead of growing past the screen, because its height is capped at
            // the work area minus 60 units.
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 60 };
        }
    }
}
