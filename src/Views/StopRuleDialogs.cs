/*
 * Builds modal dialogs that set, for a group of trades, a break-even trigger, a one-time stop-loss
 * move or a trailing stop, and all three share one account picker. Each constructor needs a
 * non-empty target list and reads the first target's first trade for the side, symbol and prices
 * it shows. The picker draws one checkbox row per target, and the dialog reads its Selected list
 * only when a button is pressed. On Set or Remove the dialog checks the input, fills its result
 * property and Selected, then sets DialogResult true. Cancel sets it false and leaves the results
 * at their defaults.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

/// <summary>
/// Picking the targets for a dialog: each account on its own row, with the entry price(s) of
/// its positions there and a note when its EA can't act.
/// </summary>
internal sealed class TargetPicker
{
	/// <summary>
	/// Builds the whole view at construction. note supplies each row's warning text ("" adds no
	/// warning line), ticked gives each row's starting state, and refresh, if given, is only
	/// invoked; the picker never rebuilds its rows itself.
	/// </summary>
	public TargetPicker(List<TradeTarget> targets, Func<TradeTarget, string> note,
		Func<TradeTarget, bool> ticked, Action? refresh = null)
	{
		var panel = new StackPanel();

		var row = new DockPanel { Margin = new Thickness(0, 10, 0, 4) };
		// Tick all sets every row's box, so Changed fires once for each box that was unticked
		// before.
		var all = Ui.Link("Tick all", () =>
		{
			foreach(var (_, box) in _rows) box.IsChecked = true;
		});
		DockPanel.SetDock(all, Dock.Right);
		row.Children.Add(all);
		if(refresh != null)
		{
			var again = Ui.Link("↻ Refresh", refresh);
			again.Margin = new Thickness(0, 0, 16, 0);
			again.ToolTip = "Read each account's EA trading (Algo Trading) state again, after you turn it on or off in MT5";
			DockPanel.SetDock(again, Dock.Right);
			row.Children.Add(again);
		}
		row.Children.Add(new TextBlock { Text = "ACCOUNTS", Foreground = Palette.Dim, FontSize = 11, FontWeight= FontWeights.Bold });
		panel.Children.Add(row);

		var list = new StackPanel();
		foreach(var target in targets)
		{
			var sub = new StackPanel();
			// Entry prices are deduplicated and sorted so the row can show a range. For example,
			// entries 1.1050, 1.1000 and 1.1050 give "1.1000 – 1.1050", and a single distinct
			// entry is shown alone. Trades[0] and distinct[0] require every target to hold at
			// least one trade.
			var distinct = target.Trades.Select(x => x.PriceOpen).Distinct().OrderBy(p => p).ToList();
			sub.Children.Add(new TextBlock { Text = target.Account.DisplayName, Foreground = Palette.Fg, FontSize = 12.5, FontWeight = FontWeights.SemiBold });
			var symbols = string.Join(", ", target.Trades.Select(x => x.Symbol).Distinct());
			// The position count is shown only for two or more trades. The side comes from the
			// first trade alone.
			var count = target.Trades.Count > 1 ? $"{target.Trades.Count} positions, " : "";
			var detail = $"{target.Trades[0].Side} {symbols}  ·  {count}{Fmt.Num(target.Trades.Sum(x => x.Volume))} lots  ·  entry "
				+ (distinct.Count == 1 ? Fmt.Price(distinct[0]) : Fmt.Price(distinct[0]) + " – " + Fmt.Price(distinct[^1]));
			var hint = note(target);
			sub.Children.Add(new TextBlock { Text = detail, Foreground = Palette.Muted, FontSize = 11.5 });
			if(hint != "") sub.Children.Add(new TextBlock { Text = hint, Foreground = Palette.Amber, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });

			// Both Checked and Unchecked raise Changed, so listeners see every tick and untick.
			var box = new CheckBox { Content = sub, IsChecked = ticked(target), Margin = new Thickness(0, 4, 0, 4) };
			box.Checked += (_, _) => Changed?.Invoke();
			box.Unchecked += (_, _) => Changed?.Invoke();
			_rows.Add((target, box));
			list.Children.Add(box);
		}
		panel.Children.Add(new Border
		{
			BorderBrush = Palette.Track, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
			Child = new ScrollViewer { Content = list, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(10, 4, 10, 4) }
		});

		View = panel;
	}

	public FrameworkElement View { get; }

	/// <summary>Fires whenever the ticked set changes, so the dialog can refresh.</summary>
	public event Action? Changed;

	/// <summary>
	/// Rows whose IsChecked is null count as unticked. The result keeps the order of the targets
	/// passed in and is a fresh list on each read.
	/// </summary>
	public List<TradeTarget> Selected => _rows.Where(r => r.Box.IsChecked == true).Select(r => r.Target).ToList();

	/// <summary>A note when an account's EA can't act right now; "" otherwise.</summary>
	public static string EaNote(Snapshot a) =>
		a.ExpertAllowed
			? a.AlgoTrading ? "" : "⚠ Algo Trading is off in this MT5: the stop moves only while it's on (Ctrl+E)."
			: "⚠ The broker blocks EA trading: the stop can't be moved here.";

	/// <summary>
	/// Field initializers run before the constructor body, so this list already exists when the
	/// constructor adds rows to it.
	/// </summary>
	private readonly List<(TradeTarget Target, CheckBox Box)> _rows = new();
}

public sealed class BeAtDialog : Window
{
	public BeAtDialog(Window owner, List<TradeTarget> targets, double? current, Func<TradeTarget, bool> hasLevel)
	{
		Ui.SetupDialog(this, owner, "Break-even at a price");

		var first = targets[0];
		// Any side text other than exactly "BUY" is treated as a sell, and this one side is
		// applied to every ticked target when the level is checked.
		var buy = first.Trades[0].Side == "BUY";
		var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 470 };

		panel.Children.Add(Ui.Title("Break-even at a price"));
		panel.Children.Add(Ui.Sub("" + first.Trades[0].Side + " " + first.Trades[0].Symbol + ": when the price reaches this level, the stop loss of every ticked account's positions moves to its entry. The take profit stays as it is."));

		var form = new Ui.Form();
		// Takes the first positive current price among the first target's trades. FirstOrDefault
		// yields 0 when none is known, which shows "not known yet".
		var now = first.Trades.Select(t => t.PriceCurrent).FirstOrDefault(p => p > 0);
		form.Row("Price now", new TextBlock
		{
			Text = now > 0 ? Fmt.Price(now) + "  (" + first.Account.DisplayName + ")" : "not known yet",
			Foreground = Palette.Muted, FontSize = 13, Margin = new Thickness(0, 4, 0, 4)
		});
		// An existing level of zero or below leaves the box empty rather than showing it.
		var box = Ui.Box(current.HasValue && current.Value > 0 ? Fmt.Price(current.Value) : "", width: 140);
		form.Row("Break-even at", box, buy ? "A price above the entry: the buys are in profit there." : "A price below the entry: the sells are in profit there.");
		panel.Children.Add(form.Grid);

		// The first target always starts ticked, and the others start ticked when they already
		// have a level.
		var picker = new TargetPicker(targets, t => TargetPicker.EaNote(t.Account), t => t == first || hasLevel(t));
		panel.Children.Add(picker.View);
		panel.Children.Add(Ui.Hint("Trade Manager watches the price and moves the stops: it must be running for this to happen."));
		var error = Ui.Error();
		panel.Children.Add(error);

		var buttons = new List<Button>();
		// Remove is offered only when a level already exists. It returns the ticked accounts with
		// Price left null, which the caller reads as removal.
		if(current.HasValue)
			buttons.Add(Ui.Button("Remove from ticked", false, (_, _) =>
			{
				Selected = picker.Selected;
				if(Selected.Count == 0) { error.Text = "Tick the accounts to remove it from."; return; }
				Price = null;
				DialogResult = true;
			}));
		buttons.Add(Ui.Button("Cancel", default, (_, _) => DialogResult = false));
		buttons.Add(Ui.Button("Set", true, (_, _) =>
		{
			// A comma is taken as the decimal point, so "1,2345" parses as 1.2345. Zero, negative
			// and unparsable input are all rejected.
			if(!double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var level) || level <= 0)
			{ error.Text = "Type the price."; box.Focus(); return; }
			var chosen = picker.Selected;
			if(chosen.Count == 0) { error.Text = "Tick at least one account."; return; }
			foreach(var target in chosen)
			{
				// For a buy the level must be above every entry of every ticked target. With
				// entries 1.1000 and 1.1050 and a level of 1.1030, the 1.1050 trade is found and
				// its entry appears in the error.
				var bad = target.Trades.FirstOrDefault(x => buy ? level <= x.PriceOpen : level >= x.PriceOpen);
				if(bad != null)
				{
					error.Text = $"{target.Account.DisplayName}: for a {(buy ? "buy" : "sell")} the level must be {(buy ? "above" : "below")} "
						+ $"the entry {Fmt.Price(bad.PriceOpen)}.";
					return;
				}
			}
			// Results are written only after every check passes, so a failed Set leaves Price and
			// Selected unchanged.
			Price = level;
			Selected = chosen;
			DialogResult = true;
		}));
		panel.Children.Add(Ui.Buttons(buttons.ToArray()));

		Content = panel;
		// Focusing and selecting the text on load lets typing replace any pre-filled level.
		Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
	}

	/// <summary>Null means "remove the rule from the ticked accounts".</summary>
	public double? Price { get; private set; }

	public List<TradeTarget> Selected { get; private set; } = new();
}

public sealed class SlAtDialog : Window
{
	public SlAtDialog(Window owner, List<TradeTarget> targets, (double Trigger, double Sl, bool Above)? current, Func<TradeTarget, bool> hasRule)
	{
		Ui.SetupDialog(this, owner, "Update stop loss at");

		var first = targets[0];
		var pos = first.Trades[0];
		var buy = pos.Side == "BUY";
		var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 470 };

		panel.Children.Add(Ui.Title("Update stop loss at a price"));
		panel.Children.Add(Ui.Sub("" + pos.Side + " " + pos.Symbol + ": when the price reaches the first level, the stop loss of every ticked account's positions moves to the second. The take profit stays as it is."));

		var form = new Ui.Form();
		var now = first.Trades.Select(t => t.PriceCurrent).FirstOrDefault(p => p > 0);
		// The current stop is shown as "none" when all trades share a stop of 0, and as "mixed"
		// when their stops differ.
		var stops = first.Trades.Select(t => t.Sl).Distinct().ToList();
		var slNow = stops.Count == 1 ? (stops[0] > 0 ? Fmt.Price(stops[0]) : "none") : "mixed";
		form.Row("Price now", new TextBlock
		{
			Text = now > 0 ? Fmt.Price(now) + "   ·   stop loss now " + slNow : "not known yet",
			Foreground = Palette.Muted, FontSize = 13, Margin = new Thickness(0, 4, 0, 4)
		});
		var trig = Ui.Box(current.HasValue ? Fmt.Price(current.Value.Trigger) : "", width: 140);
		form.Row("When price reaches", trig, "Above or below the price now: the rule fires when the price gets there.");
		var slBox = Ui.Box(current.HasValue ? Fmt.Price(current.Value.Sl) : "", width: 140);
		form.Row("Move stop loss to", slBox, buy
			? "Below the trigger level (a buy's stop sits under the price)."
			: "Above the trigger level (a sell's stop sits over the price).");
		panel.Children.Add(form.Grid);

		// The first target starts ticked, together with any target that already has a rule.
		var picker = new TargetPicker(targets, t => TargetPicker.EaNote(t.Account), t => t == first || hasRule(t));
		panel.Children.Add(picker.View);
		panel.Children.Add(Ui.Hint("Trade Manager watches the price and moves the stops, so it must be running (and the PC awake) when the price gets there. Each rule fires once and is then cleared."));
		var error = Ui.Error();
		panel.Children.Add(error);

		var buttons = new List<Button>();
		// Remove is offered only when a rule exists. It returns the ticked accounts with Rule left
		// null.
		if(current.HasValue)
			buttons.Add(Ui.Button("Remove from ticked", false, (_, _) =>
			{
				Selected = picker.Selected;
				if(Selected.Count == 0) { error.Text = "Tick the accounts to remove it from."; return; }
				Rule = null;
				DialogResult = true;
			}));
		buttons.Add(Ui.Button("Cancel", default, (_, _) => DialogResult = false));
		buttons.Add(Ui.Button("Set", true, (_, _) =>
		{
			if(!Parse(trig.Text, out var trigger)) { error.Text = "Type the price that triggers the change."; trig.Focus(); return; }
			if(!Parse(slBox.Text, out var sl)) { error.Text = "Type the new stop loss price."; slBox.Focus(); return; }
			// The side check compares only the two typed levels. For a buy, trigger 1.1050 with
			// stop 1.1020 passes, while a stop of 1.1060 is rejected.
			if(buy ? sl >= trigger : sl <= trigger)
			{ error.Text = $"For a {(buy ? "buy" : "sell")} the new stop loss must be {(buy ? "below" : "above")} the trigger level."; return; }
			var chosen = picker.Selected;
			if(chosen.Count == 0) { error.Text = "Tick at least one account."; return; }
			// The current price is taken from the ticked targets, not just the first one, as the
			// first positive PriceCurrent among their trades.
			var now = chosen.SelectMany(t => t.Trades).Select(t => t.PriceCurrent).FirstOrDefault(p => p > 0);
			// A trigger equal to the current price, within a 1e-12 tolerance, is refused because
			// it would give no direction to wait for.
			if(now > 0 && Math.Abs(now - trigger) < 1e-12) { error.Text = "The price is already at that level: use Update stop loss instead."; return; }
			// Above records which way the price must travel. With the price at 1.1000, a trigger
			// of 1.1050 gives true and a trigger of 1.0950 gives false. When the price is unknown
			// (0), Above is true.
			Rule = (trigger, sl, now <= 0 || trigger > now);
			Selected = chosen;
			DialogResult = true;
		}));
		panel.Children.Add(Ui.Buttons(buttons.ToArray()));

		Content = panel;
		Loaded += (_, _) => { trig.Focus(); trig.SelectAll(); };
	}

	/// <summary>Null means "remove the rule from the ticked accounts".</summary>
	public (double Trigger, double Sl, bool Above)? Rule { get; private set; }

	public List<TradeTarget> Selected { get; private set; } = new();

	/// <summary>
	/// Trims the text, treats a comma as the decimal point and parses with the invariant culture.
	/// It succeeds only for a value above 0.
	/// </summary>
	internal static bool Parse(string s, out double p) =>
		double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out p) && p > 0;
}

public sealed class TrailDialog : Window
{
	public TrailDialog(Window owner, List<TradeTarget> targets, (double Distance, double Start)? current, Func<TradeTarget, bool> hasTrail)
	{
		Ui.SetupDialog(this, owner, "Trailing stop");

		var first = targets[0];
		var pos = first.Trades[0];
		var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 470 };

		panel.Children.Add(Ui.Title("Trailing stop"));
		panel.Children.Add(Ui.Sub("" + pos.Side + " " + pos.Symbol + ": once the price is the start distance in profit, the stop loss follows "
			+ "it at the trailing distance. It only ever moves in your favour; the take profit stays as it is."));

		var form = new Ui.Form();
		var now = first.Trades.Select(t => t.PriceCurrent).FirstOrDefault(p => p > 0);
		// The entry shown is the first trade's only, even when the group's entries differ.
		form.Row("Entry / now", new TextBlock
		{
			Text = Fmt.Price(pos.PriceOpen) + "  /  " + (now > 0 ? Fmt.Price(now) : "not known yet"),
			Foreground = Palette.Muted, FontSize = 13, Margin = new Thickness(0, 4, 0, 4)
		});
		var dist = Ui.Box(current.HasValue ? Fmt.Price(current.Value.Distance) : "", width: 120);
		form.Row("Trailing distance", dist, "In price: how far behind the price the stop stays (EURUSD 0.0020 = 20 pips, XAUUSD 5 = $5).");
		var start = Ui.Box(current.HasValue ? Fmt.Price(current.Value.Start) : "", width: 120);
		form.Row("Start after", start, "In price: how far in profit before it starts trailing. Blank = the trailing distance.");
		panel.Children.Add(form.Grid);

		// Same tick rule as the other dialogs: the first target, plus any that already trail.
		var picker = new TargetPicker(targets, t => TargetPicker.EaNote(t.Account), t => t == first || hasTrail(t));
		panel.Children.Add(picker.View);
		panel.Children.Add(Ui.Hint("The same distances are used on every ticked account. Trade Manager moves the stops: it must be running."));
		var error = Ui.Error();
		panel.Children.Add(error);

		var buttons = new List<Button>();
		// Remove appears only when a trail exists, and it leaves Trail null for the ticked
		// accounts.
		if(current.HasValue)
			buttons.Add(Ui.Button("Remove from ticked", false, (_, _) =>
			{
				Selected = picker.Selected;
				if(Selected.Count == 0) { error.Text = "Tick the accounts to remove it from."; return; }
				Trail = null;
				DialogResult = true;
			}));
		buttons.Add(Ui.Button("Cancel", default, (_, _) => DialogResult = false));
		buttons.Add(Ui.Button("Set", true, (_, _) =>
		{
			if(!Parse(dist.Text, out var distance)) { error.Text = "Type the trailing distance (a price distance above 0)."; dist.Focus(); return; }
			// A blank start box keeps the start equal to the trailing distance. Text that is
			// present must parse above 0.
			var startDistance = distance;
			if(start.Text.Trim() != "" && !Parse(start.Text, out startDistance))
			{ error.Text = "The start distance isn't a number above 0 (leave it blank to use the trailing distance)."; return; }
			// The start must be at least the distance. With a distance of 0.0020, a start of
			// 0.0015 is rejected and 0.0030 is accepted. Equal values are allowed.
			if(startDistance < distance)
			{ error.Text = "Start after must be at least the trailing distance, or the first stop would be at a loss."; return; }
			var chosen = picker.Selected;
			if(chosen.Count == 0) { error.Text = "Tick at least one account."; return; }
			// The same pair applies to every ticked account whatever its side, because no buy or
			// sell check is made here.
			Trail = (distance, startDistance);
			Selected = chosen;
			DialogResult = true;
		}));
		panel.Children.Add(Ui.Buttons(buttons.ToArray()));

		Content = panel;
		Loaded += (_, _) => { dist.Focus(); dist.SelectAll(); };
	}

	/// <summary>Null means "remove the trailing from the ticked accounts".</summary>
	public (double Distance, double Start)? Trail { get; private set; }

	public List<TradeTarget> Selected { get; private set; } = new();

	/// <summary>
	/// Works the same way as SlAtDialog.Parse: trimmed, comma read as a decimal point, invariant
	/// culture, and only values above 0 succeed.
	/// </summary>
	internal static bool Parse(string s, out double v) =>
		double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0;
}
