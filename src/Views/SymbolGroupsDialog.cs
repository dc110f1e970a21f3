/*
 * Lets the user edit symbol groups, each a card holding one primary line and any number of
 * secondary lines, all drawing broker names and symbols from one shared Brokers instance built
 * from live account snapshots and the SymbolCatalog. On Save, Validate reads the cards in order
 * and either returns the whole list for SymbolGroups.Replace or stops at the first problem, whose
 * message is shown instead. Any line's refresh link calls the dialog's Reload, which rebuilds the
 * broker list, re-requests that broker's catalogs, re-offers brokers to every card and refills
 * symbols. Catalog changes refill symbols, and a seven-second timer re-requests catalogs; both are
 * unhooked when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MT5TradeManager.Core;
using MT5TradeManager.Services;

namespace MT5TradeManager.Views;

/// <summary>Wire names of every connected account, plus the saved groups', in alphabetical order.
/// Fills in shortly after open - accounts that start once this window is up appear on the next try. Refresh
/// repeats it by hand.</summary>
public sealed class SymbolGroupsDialog : Window {
  readonly Brokers brokers;
  readonly List<GroupCard> cards = new();
  readonly StackPanel list = new();
  /// <summary>
  /// Written only by Fail and read by the Save handler once Validate has returned null.
  /// </summary>
  string failure = "";

  public SymbolGroupsDialog(Window owner, Func<IEnumerable<Snapshot>> accounts, SymbolCatalog catalog) {
    Ui.SetupDialog(this, owner, "Symbol groups");
    var saved = SymbolGroups.All;
    // Broker names from saved groups are passed in so a group naming a broker that isn't connected
    // can still show and keep that broker.
    brokers = new Brokers(accounts, catalog, saved.SelectMany(g => g.Members).Select(m => m.Broker));

    var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Width = 680 };
    panel.Children.Add(Ui.Title("Symbol groups"));
    panel.Children.Add(Ui.Sub("Each broker names the same asset differently (XAUUSD.pro, GOLD.x, XAUUSDm…). "
      + "In a group, pick the primary broker and its symbol, then each other broker and its own symbol for that asset. "
      + "Their trades share one Trade column, named after the primary symbol, and the copier opens the right symbol on each broker. "
      + "Similar names are grouped automatically; a group here overrides that, and covers symbols the automatic grouping can't match."));

    foreach (var g in saved) Add(g);
    // With nothing saved, one blank group with a single blank secondary line is shown.
    if (saved.Count == 0) Add(NewGroup());
    panel.Children.Add(new ScrollViewer {
      Content = list, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    });
    panel.Children.Add(Ui.Link("+ New group", () => Add(NewGroup())));
    // Decided once at construction; Names also holds saved brokers, so the hint appears only when
    // no account is connected and no saved group names a broker.
    if (brokers.Names.Count == 0)
      panel.Children.Add(Ui.Hint("No brokers are connected, so there is nothing to pick yet."));

    var error = Ui.Error();
    panel.Children.Add(error);
    panel.Children.Add(Ui.Buttons(Ui.Button("Cancel", false, (_, _) => DialogResult = false),
      Ui.Button("Save", true, (_, _) => {
        // The dialog closes only on a valid list that was saved; otherwise it stays open and shows
        // the first failure.
        var groups = Validate();
        if (groups != null) {
          if (SymbolGroups.Replace(groups)) DialogResult = true;
          else error.Text = "The groups couldn't be saved: they apply until Trade Manager closes.";
        }
        else error.Text = failure;
      })));
    Content = panel;

    // Both handlers are removed on Closed so the catalog and timer stop calling into a closed
    // window.
    catalog.Changed += Refresh;
    var retry = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
    // Retry only re-requests catalogs for accounts read at the last Reload; newly started accounts
    // appear only after a line's refresh link runs Reload.
    retry.Tick += (_, _) => brokers.Retry();
    retry.Start();
    Closed += (_, _) => { catalog.Changed -= Refresh; retry.Stop(); };
  }

  static SymbolGroup NewGroup() => new() { Secondaries = { new BrokerSymbol() } };

  void Refresh() { foreach (var c in cards) c.Refresh(); }

  /// <summary>The accounts changed: refresh the list and ask that broker's accounts for a fresh catalog.</summary>
  void Reload(string broker) {
    // Reload runs first so ReloadSymbols and Connected see newly started accounts; UpdateBrokers
    // runs before Refresh so symbols are filled for the selection left after brokers are
    // re-offered.
    brokers.Reload();
    brokers.ReloadSymbols(broker);
    foreach (var c in cards) c.UpdateBrokers();
    Refresh();
  }

  /// <summary>Returns the groups, or sets <see cref="failure"/> to the reason and returns null.</summary>
  List<SymbolGroup> Validate() {
    var groups = new List<SymbolGroup>();
    // Maps an upper-cased (broker, symbol) pair to the first group using it, so ("BROKERA",
    // "GOLD.X") in a second group fails with that first group's name.
    var taken = new Dictionary<(string, string), string>();
    foreach (var card in cards) {
      // Unknown needs both a broker and a symbol, so a blank card never fails here.
      var bad = card.Unknown();
      if (bad != null) return Fail(bad + " isn't one of that broker's symbols. Search and pick it from the list.");
      var g = card.Read();
      var members = g.Members.ToList();
      // A card left fully blank is dropped from the saved list rather than rejected.
      if (members.All(m => m.Broker == "" && m.Symbol == "")) continue;
      if (g.Primary.Broker == "" || g.Primary.Symbol == "") return Fail("Every group needs a primary broker and symbol.");
      var name = g.Name;
      if (members.Any(m => m.Broker == "" || m.Symbol == ""))
        return Fail("In " + name + ", pick both a broker and a symbol on every line (or remove the line).");
      // Reached when every secondary line has been removed.
      if (g.Secondaries.Count == 0) return Fail("Add at least one secondary broker to " + name + ".");
      // The primary is among the members, so primary "BrokerA" with a secondary "brokera" is a
      // duplicate too.
      if (members.GroupBy(m => m.Broker, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1) is { } dup)
        return Fail(dup.Key + " is in " + name + " more than once. Each broker has one symbol per group.");
      // Compared only against groups already accepted; skipped blank cards take no name.
      if (groups.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
        return Fail("There are two groups named " + name + ".");
      foreach (var m in members) {
        var key = (m.Broker.ToUpperInvariant(), m.Symbol.ToUpperInvariant());
        if (taken.TryGetValue(key, out var other))
          return Fail($"{m.Symbol} on {m.Broker} is already in the {other} group.");
        taken[key] = name;
      }
      groups.Add(g);
    }
    return groups;
  }

  void Add(SymbolGroup g) {
    var card = new GroupCard(g, brokers, Reload);
    card.Remove += () => { cards.Remove(card); list.Children.Remove(card.Panel); };
    cards.Add(card);
    list.Children.Add(card.Panel);
  }

  /// <summary>
  /// Always returns null, so callers can write return Fail(...).
  /// </summary>
  List<SymbolGroup> Fail(string text) { failure = text; return null!; }

  /// <summary>Wire names, plus each one's catalog once that has arrived.</summary>
  sealed class Brokers {
    readonly Func<IEnumerable<Snapshot>> live;
    readonly SymbolCatalog catalog;
    readonly List<string> saved;
    /// <summary>
    /// Only snapshots with no error and a Company; replaced on each Reload.
    /// </summary>
    List<Snapshot> accounts = new();
    public List<string> Names { get; private set; } = new();

    public Brokers(Func<IEnumerable<Snapshot>> live, SymbolCatalog catalog, IEnumerable<string> saved) {
      this.live = live; this.catalog = catalog; this.saved = saved.ToList();
      Reload();
    }

    public void Reload() {
      accounts = live().Where(s => s.Error == null && s.Company != null).ToList();
      // Distinct keeps the first spelling seen, and connected companies come before saved names,
      // so a live company's casing wins over a saved one.
      Names = accounts.Select(s => s.Company).Concat(saved).Where(n => n.Trim() != "")
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
      // New accounts found by this Reload get their catalogs requested at once.
      Retry();
    }

    /// <summary>That broker's catalogs, fresh; every account's when no broker is given. For "↻".</summary>
    public void ReloadSymbols(string broker) {
      // An empty broker matches every account, so the refresh link on a line with no broker picked
      // re-requests all catalogs.
      foreach (var s in accounts.Where(s => broker == "" || Same(s.Company, broker))) catalog.Request(s.Path, true);
    }

    public bool Connected(string broker) => accounts.Any(s => Same(s.Company, broker));

    /// <summary>
    /// Both sides are trimmed and compared ignoring case; only a may be null.
    /// </summary>
    static bool Same(string a, string b) => string.Equals(a?.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>What that broker calls its symbols: every catalog held for it, plus the symbols of its
    /// trades, so groups can be made before any catalog has arrived.</summary>
    public List<string> Symbols(string broker) {
      // Several accounts can share a company; their catalogs and trade symbols are merged, and a
      // catalog not yet held counts as empty.
      var held = accounts.Where(s => Same(s.Company, broker)).ToList();
      return held.SelectMany(s => catalog.For(s.Path) ?? new())
        .Concat(held.SelectMany(s => s.Trades.Select(t => t.Symbol)))
        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Passes false, where ReloadSymbols passes true.
    /// </summary>
    public void Retry() { foreach (var s in accounts) catalog.Request(s.Path, false); }
  }

  /// <summary>One group's lines; the primary can't be removed, each secondary can.</summary>
  sealed class GroupCard {
    readonly Brokers brokers;
    readonly Action<string> reload;
    readonly Picker primary;
    readonly List<Picker> secondaries = new();
    readonly StackPanel secondaryList = new();
    readonly TextBlock addLink;
    public Border Panel { get; }
    public event Action Remove;

    public GroupCard(SymbolGroup g, Brokers brokers, Action<string> reload) {
      this.brokers = brokers;
      this.reload = reload;
      var body = new StackPanel();

      var head = new DockPanel();
      var remove = Ui.Link("Remove group", () => Remove?.Invoke());
      remove.VerticalAlignment = VerticalAlignment.Center;
      DockPanel.SetDock(remove, Dock.Right);
      head.Children.Add(remove);
      // The primary is offered every name, unfiltered by the secondaries.
      primary = new Picker(g.Primary, brokers, brokers.Names, "Primary", reload) {
        Row = { ToolTip = "Its symbol is the name shown in the Trade # column for every trade in this group" },
      };
      primary.BrokerChanged += UpdateSecondaries;
      head.Children.Add(primary.Row);
      body.Children.Add(head);

      body.Children.Add(secondaryList);
      addLink = Ui.Link("+ Add secondary broker", () => AddSecondary(new BrokerSymbol()));
      addLink.Margin = new Thickness(96, 6, 0, 0);
      foreach (var s in g.Secondaries) AddSecondary(s);
      body.Children.Add(addLink);
      // Run once more after all lines exist, because each line's choices at add time excluded only
      // the lines added before it.
      UpdateSecondaries();

      Panel = new Border {
        Child = body, BorderBrush = (Brush)Application.Current.FindResource("Divider"),
        BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 10), Margin = new Thickness(0, 0, 4, 10),
      };
    }

    /// <summary>Brokers a line may still pick: none taken by the primary or another line.</summary>
    List<string> SecondaryBrokers(Picker self) {
      // With self null every secondary's broker counts as taken, which is how the add link learns
      // whether any broker is left.
      var taken = secondaries.Where(s => s != self).Select(s => s.Broker).Append(primary.Broker)
        .Where(b => b != "").ToHashSet(StringComparer.OrdinalIgnoreCase);
      return brokers.Names.Where(n => !taken.Contains(n)).ToList();
    }

    void UpdateSecondaries() {
      foreach (var s in secondaries) s.SetBrokers(SecondaryBrokers(s));
      addLink.Visibility = SecondaryBrokers(null).Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void AddSecondary(BrokerSymbol s) {
      // Declared before the lambda so the remove action can refer to this very line.
      Picker line = null;
      var offered = SecondaryBrokers(null);
      // A saved broker that is no longer offered, such as one now taken elsewhere, is appended at
      // the end so the line can still show it.
      if (s.Broker != "" && !offered.Contains(s.Broker, StringComparer.OrdinalIgnoreCase)) offered.Add(s.Broker);
      line = new Picker(s, brokers, offered, secondaries.Count == 0 ? "Secondary" : "", reload, () => {
        secondaries.Remove(line);
        secondaryList.Children.Remove(line.Row);
        // Only the first line carries the caption; when it goes, the new first line takes it over.
        if (secondaries.Count > 0) secondaries[0].Caption = "Secondary";
        UpdateSecondaries();
      });
      line.BrokerChanged += UpdateSecondaries;
      secondaries.Add(line);
      secondaryList.Children.Add(line.Row);
      UpdateSecondaries();
    }

    /// <summary>The accounts changed: more brokers may be offered from now on.</summary>
    public void UpdateBrokers() {
      primary.SetBrokers(brokers.Names);
      UpdateSecondaries();
    }

    public void Refresh() { primary.Refresh(); foreach (var s in secondaries) s.Refresh(); }
    public SymbolGroup Read() => new() { Primary = primary.Read(), Secondaries = secondaries.Select(p => p.Read()).ToList() };
    /// <summary>
    /// The primary is checked first, then secondaries in order; the first unknown symbol found is
    /// returned.
    /// </summary>
    public string Unknown() => secondaries.Prepend(primary).Select(p => p.Unknown()).FirstOrDefault(u => u != null);
  }

  /// <summary>A broker box and its symbol: a name from the connected accounts, then one of the symbols
  /// they list.</summary>
  sealed class Picker {
    readonly Brokers brokers;
    readonly ComboBox broker = new() { Width = 240, Margin = new Thickness(0, 4, 10, 4), Tag = "Choose a broker…" };
    readonly SymbolSearch symbol = new(180);
    readonly TextBlock caption;
    readonly TextBlock note = new() {
      FontSize = 11, Foreground = Palette.Dim, VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(10, 0, 0, 0),
    };
    /// <summary>
    /// True while items are rebuilt, so SelectionChanged neither clears the symbol nor raises
    /// BrokerChanged, which would re-enter UpdateSecondaries.
    /// </summary>
    bool filling;

    public StackPanel Row { get; } = new() { Orientation = Orientation.Horizontal };
    public string Caption { set => caption.Text = value; }
    public event Action BrokerChanged;

    public Picker(BrokerSymbol value, Brokers brokers, List<string> choices, string caption, Action<string> reload, Action remove = null) {
      this.brokers = brokers;
      this.caption = Ui.Caption(caption);
      this.caption.Width = 78;
      Row.Children.Add(this.caption);
      // The saved broker is selected explicitly, so its saved symbol is not cleared at
      // construction.
      SetBrokers(choices, value.Broker);
      broker.SelectionChanged += (_, _) => {
        if (filling) return;
        // A broker picked by the user invalidates the old symbol.
        symbol.Text = "";
        FillSymbols();
        BrokerChanged?.Invoke();
      };
      symbol.Text = value.Symbol;
      Row.Children.Add(broker);
      Row.Children.Add(symbol.Root);
      FillSymbols();
      var refresh = Ui.Link("↻", () => {
        reload(Broker);
        // Shown only for a connected broker; the next FillSymbols overwrites it.
        if (Broker != "" && brokers.Connected(Broker)) note.Text = "refreshing…";
      });
      refresh.FontSize = 16;
      refresh.TextDecorations = null;
      refresh.Margin = new Thickness(12, 0, 0, 2);
      refresh.VerticalAlignment = VerticalAlignment.Center;
      refresh.ToolTip = "Refresh: pick up accounts started since this window opened and symbols newly added to Market Watch";
      Row.Children.Add(refresh);
      if (remove != null) {
        var link = Ui.Link("Remove", remove);
        link.Margin = new Thickness(12, 0, 0, 0);
        link.VerticalAlignment = VerticalAlignment.Center;
        Row.Children.Add(link);
      }
      Row.Children.Add(note);
    }

    public string Broker => broker.SelectedItem as string ?? "";

    public void SetBrokers(List<string> names, string select = null) {
      var keep = select ?? Broker;
      filling = true;
      broker.Items.Clear();
      foreach (var n in names) broker.Items.Add(n);
      // SelectedItem becomes the list's own spelling of the kept name, or null when no entry
      // matches ignoring case.
      broker.SelectedItem = names.FirstOrDefault(n => string.Equals(n, keep, StringComparison.OrdinalIgnoreCase));
      filling = false;
      // When the previous broker vanished from the list, SelectionChanged was suppressed, so the
      // symbol is cleared and refilled here; at construction (select given) nothing is cleared.
      if (select == null && broker.SelectedItem == null && keep != "") { symbol.Text = ""; FillSymbols(); }
    }

    public void Refresh() => FillSymbols();

    void FillSymbols() {
      var name = Broker;
      var list = name == "" ? new List<string>() : brokers.Symbols(name);
      symbol.SetItems(list);
      symbol.Enabled = name != "";
      // An empty string with no broker, otherwise "not connected" takes priority over "loading
      // symbols…", which shows while a connected broker has no symbols yet.
      note.Text = name == "" ? "" : !brokers.Connected(name) ? "not connected" : list.Count == 0 ? "loading symbols…" : "";
    }

    public BrokerSymbol Read() => new() { Broker = Broker.Trim(), Symbol = symbol.Value };

    /// <summary>The line's own symbol, when it's one that broker's catalog doesn't list.</summary>
    public string Unknown() => Broker != "" && symbol.Value != "" && symbol.Loaded && !symbol.Known
      ? symbol.Value + " on " + Broker : null;
  }
}
