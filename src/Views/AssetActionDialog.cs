/*
 * Builds a modal confirmation window for a planned close-all or break-even action on one asset.
 * The constructor stacks a title, a summary sentence, a scrollable position table, an optional
 * list of skipped positions, a warning shown only when closing, and Cancel and confirm buttons.
 * Table fills a Grid through Row, which gives each row one auto-height definition, a full-width
 * background band and one cell per column, so every call passes seven cells in column order. The
 * confirm button sets DialogResult to true and Cancel sets it to false, which closes a window
 * opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

public sealed class AssetActionDialog : Window
{
	/// <summary>
	/// The brushes are shared by every dialog instance through these statics; each is frozen once
	/// by Frozen.
	/// </summary>
	private static readonly Brush Stripe = Frozen(Color.FromArgb(20, 0x38, 0xA3, 0xB8));
	private static readonly Brush HeadBg = Frozen(Color.FromRgb(0x0B, 0x1D, 0x25));
	private static readonly Brush WarnBg = Frozen(Color.FromRgb(0x2A, 0x10, 0x16));
	private static readonly Brush NoteBg = Frozen(Color.FromRgb(0x21, 0x1C, 0x0E));

	public AssetActionDialog(Window owner, Services.AssetActions.Plan plan)
	{
		// Any kind other than Close is treated as break-even, and this flag switches the title,
		// stop column, warning and button text.
		bool closing = plan.Kind == Services.AssetActions.Kind.Close;
		Ui.SetupDialog(this, owner, closing ? $"Close all {plan.Asset}" : $"{plan.Asset} to break-even");

		// Sorting by company, then login, then ticket keeps each account's positions together in a
		// stable order, and the row stripes follow that order.
		var items = plan.Items.OrderBy(i => i.Account.Company).ThenBy(i => i.Account.Login).ThenBy(i => i.Trade.Ticket).ToList();
		// Accounts are counted by distinct Path, so items sharing a path count once; three
		// positions on two paths read "3 positions on 2 accounts".
		int accounts = items.Select(i => i.Account.Path).Distinct().Count();

		var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 20), Width = 860 };
		stack.Children.Add(Ui.Title(closing ? $"Close all {plan.Asset} trades" : $"Move {plan.Asset} stops to break-even"));
		stack.Children.Add(Ui.Sub(closing
			? $"{Count(items.Count, "position")} on {Count(accounts, "account")} will be closed at market."
			: $"The stop loss of {Count(items.Count, "position")} on {Count(accounts, "account")} moves to its entry price; take profits stay. " +
			  "A trade that isn't in profit yet keeps its stop."));

		// Scrolls so a long list can't push the buttons off-screen.
		stack.Children.Add(new System.Windows.Controls.Border
		{
			BorderBrush = Core.Palette.Track,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4),
			Child = new System.Windows.Controls.ScrollViewer { Content = Table(items, closing), MaxHeight = 380, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }
		});

		// The left-alone box is added only when the plan skipped at least one position.
		if (plan.Skipped.Count > 0)
		{
			var notes = new StackPanel();
			notes.Children.Add(new System.Windows.Controls.TextBlock
			{
				Text = $"LEFT ALONE  ({plan.Skipped.Count})",
				Foreground = Core.Palette.Amber, FontSize = 11.5, FontWeight = FontWeights.Bold,
				Margin = new Thickness(0, 0, 0, 6)
			});
			foreach (string line in plan.Skipped)
			{
				// Each skipped line is split at its first ": " into a bold lead and a muted
				// reason, so "EURUSD #7: no profit" shows "EURUSD #7  —  no profit"; a line
				// without the separator, or one starting with it, is shown whole in the bold
				// style.
				int colon = line.IndexOf(": ", StringComparison.Ordinal);
				var row = new System.Windows.Controls.TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
				row.Inlines.Add(new System.Windows.Documents.Run(colon > 0 ? line[..colon] : line) { Foreground = Core.Palette.Fg, FontWeight = FontWeights.SemiBold });
				if (colon > 0) row.Inlines.Add(new System.Windows.Documents.Run("  —  " + line[(colon + 2)..]) { Foreground = Core.Palette.Muted });
				notes.Children.Add(row);
			}
			stack.Children.Add(new System.Windows.Controls.Border
			{
				Child = notes, Background = NoteBg, CornerRadius = new CornerRadius(4),
				Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 14, 0, 0)
			});
		}

		// The can't-be-undone warning appears only for closing, since break-even keeps the
		// positions open.
		if (closing)
			stack.Children.Add(new System.Windows.Controls.Border
			{
				Background = WarnBg, CornerRadius = new CornerRadius(4), Padding = new Thickness(14, 9, 14, 9),
				Margin = new Thickness(0, 14, 0, 0),
				Child = new System.Windows.Controls.TextBlock
				{
					Text = "⚠  Closing can't be undone. Each position closes at the market price when MT5 receives the order.",
					Foreground = Core.Palette.Red, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
				}
			});

		// The label repeats the count, for example "Close 1 position" or "Move 4 stops".
		var confirm = Ui.Button(closing ? $"Close {Count(items.Count, "position")}" : $"Move {Count(items.Count, "stop")}",
			primary: true, onClick: (_, _) => DialogResult = true);
		// This overrides the background Ui.Button gave the primary button, marking the close
		// action in red.
		if (closing) confirm.Background = Core.Palette.Red;

		stack.Children.Add(Ui.Buttons(Ui.Button("Cancel", primary: false, onClick: (_, _) => DialogResult = false), confirm));
		Content = stack;
	}

	/// <summary>
	/// Adds "s" unless n is exactly 1, so 0 reads "0 positions" and 2 reads "2 stops".
	/// </summary>
	static string Count(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

	static Grid Table(List<Services.AssetActions.Item> items, bool close)
	{
		var grid = new Grid();
		// Only the account column takes a star share of the leftover width; the other six size to
		// their widest content, so header, data and total rows line up.
		foreach (double w in new[] { 1.0, 0, 0, 0, 0, 0, 0 })
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w, GridUnitType.Star) : GridLength.Auto });

		Row(grid, HeadBg,
			Head("ACCOUNT"), Head("SIDE"), Head("LOTS", right: true), Head("SYMBOL"),
			Head("ENTRY", right: true), Head(close ? "STOP LOSS" : "STOP  →  NEW", right: true), Head("P/L", right: true));

		// Only data rows advance i, so the first position row (i = 0) is transparent and every
		// second one is striped.
		int i = 0;
		foreach (var item in items)
		{
			Trade t = item.Trade;
			var account = new StackPanel();
			// A null Company is shown as "MT5".
			account.Children.Add(new System.Windows.Controls.TextBlock { Text = item.Account.Company ?? "MT5", Foreground = Core.Palette.Fg, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
			account.Children.Add(new System.Windows.Controls.TextBlock { Text = $"#{item.Account.Login}  ·  ticket {t.Ticket}", Foreground = Core.Palette.Dim, FontSize = 11 });

			// Side must equal "BUY" exactly; any other value gets the sell colours.
			bool buy = t.Side == "BUY";
			var side = new System.Windows.Controls.Border
			{
				Background = buy ? Core.Palette.BuyBg : Core.Palette.SellBg, CornerRadius = new CornerRadius(3),
				Padding = new Thickness(7, 2, 7, 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				Child = new System.Windows.Controls.TextBlock { Text = t.Side, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = buy ? Core.Palette.Green : Core.Palette.Red }
			};

			Row(grid, i++ % 2 == 1 ? Stripe : Brushes.Transparent,
				account,
				side,
				Cell(Fmt.Num(t.Volume), Core.Palette.Fg, right: true, size: 12.5),
				Cell(t.Symbol, Core.Palette.Fg, size: 12.5),
				Cell(Price(t.PriceOpen), Core.Palette.Muted, right: true, size: 12.5),
				close ? Cell(t.Sl > 0 ? Price(t.Sl, Decimals(t.PriceOpen)) : "none",
							 t.Sl > 0 ? Core.Palette.Fg : Core.Palette.Amber, right: true, size: 12.5)
					  : StopChange(t),
				Cell(Fmt.Money(t.ProfitUsd, signed: true), Core.Palette.Pl(t.ProfitUsd), right: true, bold: true, size: 12.5));
		}

		// Total row.
		double volume = items.Sum(x => x.Trade.Volume), pl = items.Sum(x => x.Trade.ProfitUsd);
		// Volume is rounded to two decimals before formatting, so sums like 0.1 + 0.2 don't show
		// floating-point residue; the empty TextBlocks keep the total row at seven cells so it
		// aligns with the columns above.
		Row(grid, HeadBg,
			Cell($"Total  ·  {Count(items.Count, "position")}", Core.Palette.Fg, bold: true, size: 12.5),
			new System.Windows.Controls.TextBlock(),
			Cell(Fmt.Num(Math.Round(volume, 2)), Core.Palette.Fg, right: true, bold: true, size: 12.5),
			new System.Windows.Controls.TextBlock(), new System.Windows.Controls.TextBlock(),
			new System.Windows.Controls.TextBlock(),
			Cell(Fmt.Money(pl, signed: true), Core.Palette.Pl(pl), right: true, bold: true, size: 14));

		return grid;
	}

	// A trade does not always have a stop, and moving to break-even sets it regardless.
	static FrameworkElement StopChange(Trade t)
	{
		// Shows the old stop, an arrow, and the entry price as the new stop; the old stop borrows
		// the entry's decimal count so both sides read alike.
		var tb = new System.Windows.Controls.TextBlock { FontSize = 12.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
		tb.Inlines.Add(new System.Windows.Documents.Run(t.Sl > 0 ? Price(t.Sl, Decimals(t.PriceOpen)) : "none")
			{ Foreground = t.Sl > 0 ? Core.Palette.Muted : Core.Palette.Amber });
		tb.Inlines.Add(new System.Windows.Documents.Run("  →  ") { Foreground = Core.Palette.Dim });
		tb.Inlines.Add(new System.Windows.Documents.Run(Price(t.PriceOpen)) { Foreground = Core.Palette.Accent, FontWeight = FontWeights.SemiBold });
		return tb;
	}

	/// <summary>
	/// Header text is small, dim and bold, and numeric columns pass right so they align with their
	/// right-aligned cells.
	/// </summary>
	static System.Windows.Controls.TextBlock Head(string text, bool right = false) =>
		new() { Text = text, Foreground = Core.Palette.Dim, FontSize = 10.5, FontWeight = FontWeights.Bold,
				HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left };

	static System.Windows.Controls.TextBlock Cell(string text, Brush color, bool right = false, bool bold = false, double size = 12.5) =>
		new() { Text = text, Foreground = color, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
				HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
				VerticalAlignment = System.Windows.VerticalAlignment.Center };

	// One row of the table: a background band plus its cells, aligned to the shared columns.
	static int Row(Grid g, Brush background, params FrameworkElement[] cells)
	{
		// The new row's index is the current row count, so rows appear in the order Row is called.
		int row = g.RowDefinitions.Count;
		g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		// The band is added before the cells so it sits beneath them, and it spans as many columns
		// as cells were passed.
		var band = new System.Windows.Controls.Border { Background = background };
		Grid.SetRow(band, row); Grid.SetColumnSpan(band, cells.Length);
		g.Children.Add(band);

		for (int c = 0; c < cells.Length; c++)
		{
			// The first and last cells get 14 on their outer side and every other side gets 12,
			// with 8 above and below.
			cells[c].Margin = new Thickness(c == 0 ? 14 : 12, 8, c == cells.Length - 1 ? 14 : 12, 8);
			Grid.SetRow(cells[c], row); Grid.SetColumn(cells[c], c);
			g.Children.Add(cells[c]);
		}
		return row;
	}

	/// <summary>
	/// Formats with a dot decimal separator using the larger of atLeast and the value's own
	/// decimals: Price(1.5, 3) gives "1.500" and Price(1.2345) gives "1.2345".
	/// </summary>
	static string Price(double p, int atLeast = 0) => p.ToString("F" + Math.Max(atLeast, Decimals(p)), System.Globalization.CultureInfo.InvariantCulture);

	static int Decimals(double p)
	{
		// Returns the smallest d from 0 to 4 at which p times 10^d is within 1e-6 of a whole
		// number, so 1.25 gives 2 and 100 gives 0; values needing more, such as 0.123456, get 5.
		for (int d = 0; d < 5; d++) if (Math.Abs(p * Math.Pow(10, d) - Math.Round(p * Math.Pow(10, d))) < 1e-6) return d;
		return 5;
	}

	/// <summary>
	/// Freezing makes the brush read-only, which lets the static instances above be shared.
	/// </summary>
	static System.Windows.Media.SolidColorBrush Frozen(Color c) { var b = new System.Windows.Media.SolidColorBrush(c); b.Freeze(); return b; }
}
