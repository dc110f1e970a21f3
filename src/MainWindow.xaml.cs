/*
 * Keeps the dashboard's main window in step with live MT5 terminal snapshots, which arrive through
 * a reader service and are merged into a per-path map. Each merged snapshot then drives limit
 * alerts, exit rules, basket checks, the copier and the journal before a render is scheduled.
 * Results of commands sent through the reader fan out to every feature that subscribed to it.
 * Timers prune closed terminals, fill order forms the user opened, upload the journal and
 * re-render every second. The copier and journal are paused while the window is locked by
 * subscription, update or offline state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using MT5TradeManager.ViewModels;
using MT5TradeManager.Views;

namespace MT5TradeManager;

public partial class MainWindow : Window
{
    private const double StaleSeconds = 10;
    private const int PhoneCheckMinutes = 10;
    private const int RecheckMinutes = 30;

    private Session session;

    bool Locked => subscriptionLocked || updateLocked || offlineLocked;
    private readonly Settings settings = new();
    /// <summary>
    /// Latest merged snapshot per terminal path; a path leaves this map when its terminal reports
    /// gone or is pruned as closed.
    /// </summary>
    private readonly Dictionary<string, Snapshot> snaps = [];
    private readonly Dictionary<string, RowVM> rowByPath = [];
    /// <summary>
    /// Pairs each path's limit result with the exact snapshot object it was computed from, so a
    /// result is reused only for that same snapshot.
    /// </summary>
    private readonly Dictionary<string, (Snapshot, LimitState)> limitCache = [];
    private List<string> order = [];
    private readonly Alerts alerts;
    private readonly ReaderService reader;
    private readonly DispatcherTimer renderSoon;
    private string headersFor;
    private const double MinTradeColWidth = 245;
    private int visibleCols;
    private int totalCols;
    private int offset;
    private int fitCols;
    private (int Width, int Height)? sizedFor;

    private PhoneDialog phoneDialog;
    private AlertsWindow alertsWindow;
    private bool updatingScroll;
    private NewTradeDialog newTrade;

    private readonly CopierStore copierStore = new();
    private readonly CopierEngine copier;
    private JournalSync journal;
    private readonly ObservableCollection<RuleRowVM> ruleRows = [];
    private int shownLogCount = -1;
    private bool subscriptionLocked, updateLocked, offlineLocked;
    private string blockUrl;

    private bool copierTab, appsTab, newsTab, copierDirty;
    private readonly AppsView apps;
    private readonly SymbolCatalog symbolCatalog;
    private readonly AssetActions assetActions;
    private readonly NewsView news;

    private bool userSized;
    private bool dragSizing;
    private bool restartingTerminals;
    private bool startingTerminals;
    private bool closingTerminals;
    private HashSet<string> refreshedPaths;
    private object pressedOn;
    private int tpPending;
    private int tpFailed;
    private string updateNoticeFor;
    private string updateText = "";

    /// <summary>
    /// Per path, ticket to first-seen time in Unix seconds, or NaN when the trade was already open
    /// in the first snapshot seen for that path.
    /// </summary>
    private Dictionary<string, Dictionary<long, double>> openedAt = [];
    /// <summary>
    /// Case-insensitive, so a terminal path reported with different letter case is reported to the
    /// launcher only once.
    /// </summary>
    private readonly HashSet<string> seenTerminals = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, (string AccountKey, long Ticket, string Label, string Kind)> ruleInflight = [];
    private readonly Dictionary<string, double> ruleSentAt = [];
    private readonly HashSet<string> ruleBlockedWarned = [];
    private readonly Dictionary<string, string> tpInflight = [];
    private string tpWhat = "Take profit";
    private readonly HashSet<string> basketFired = [];

    public MainWindow(Session session)
    {
        InitializeComponent();
        Win32.UseDarkTitleBar(this);
        // The window handle exists only once the source is initialized, so the message hook is
        // added here rather than directly in the constructor.
        SourceInitialized += (_, _) =>
            (HwndSource.FromHwnd(new WindowInteropHelper(this).Handle))?.AddHook(WndProc);
        this.session = session;
        ShowSignedIn();
        alerts = new Alerts(settings, this);
        alerts.Changed += () => { UpdateBell(); alertsWindow?.Refresh(); };
        UpdateBell();
        renderSoon = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        renderSoon.Tick += (_, _) => Render();
        reader = new ReaderService(Dispatcher);
        reader.SnapshotReceived += OnSnapshot;
        reader.Problem += msg => EmptyText.Text = msg;
        copier = new CopierEngine(copierStore, reader.Send,
            key => snaps.Values.FirstOrDefault(s => s.Key == key && s.Login != null), s => s.Path);
        // All result handlers are subscribed before the reader is started further down, so no
        // early result reaches an incomplete handler list.
        reader.ResultReceived += copier.OnResult;
        apps = new AppsView(this, () => snaps.Values, reader.Send);
        AppsHost.Content = apps.Root;
        news = new NewsView();
        news.Changed += UpdateNewsBanner;
        NewsHost.Content = news.Root;
        reader.ResultReceived += apps.OnResult;
        symbolCatalog = new SymbolCatalog(reader.Send);
        assetActions = new AssetActions(reader.Send);
        reader.ResultReceived += assetActions.OnResult;
        assetActions.Finished += (title, text, failed) =>
        {
            alerts.Push(failed ? "danger" : "info", title, text);
            ShowActionReport(title, text, failed);
        };
        reader.ResultReceived += symbolCatalog.OnResult;
        reader.ResultReceived += (path, res) => journal?.OnResult(path, res);
        reader.ResultReceived += (path, res) => newTrade?.OnResult(path, res);
        reader.ResultReceived += OnRuleResult;
        reader.ResultReceived += OnBasketResult;
        reader.ResultReceived += OnTpResult;
        ApplyJournalSync();
        Every(TimeSpan.FromSeconds(60), () => { if (!Locked) journal?.Upload(); });
        Topmost = settings.AlwaysOnTop;
        copier.Problem += (title, message) => alerts.Push("danger", title, message);
        copier.Changed += () =>
        {
            if (copierDirty) return; // coalesce bursts into one refresh
            copierDirty = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { copierDirty = false; RenderCopier(); });
        };
        RuleList.ItemsSource = ruleRows;
        ShowTab("manager");
        if (Online) ApplyStatus(session.Status);
        reader.Start();
        Every(TimeSpan.FromSeconds(1), Render);
        Every(TimeSpan.FromSeconds(StaleSeconds), DropClosedTerminals);
        Every(TimeSpan.FromMilliseconds(300), CheckOrderForms);
        Every(TimeSpan.FromMinutes(PhoneCheckMinutes), () => { if (Online) CheckPhone(false); });
        Every(TimeSpan.FromMinutes(RecheckMinutes), () => { if (Online) Recheck(); });
        Loaded += (_, _) => { if (Online) CheckPhone(true); };
        // Closing the main window disposes the reader and ends the whole application, not just
        // this window.
        Closed += (_, _) => { reader.Dispose(); Application.Current.Shutdown(); };
        StateChanged += (_, _) => { if (WindowState == WindowState.Normal) { sizedFor = null; Render(); } };
        Scroller.SizeChanged += (_, e) =>
        {
            // Renders only when the count of columns that fit, clamped to between 1 and the total,
            // differs from what is shown. For example, if 5 columns fit but there are 3 in total,
            // the target is 3, and nothing happens if 3 are already visible.
            if (e.WidthChanged && ColumnsThatFit() is int fit
                && Math.Min(fit, Math.Max(1, totalCols)) != visibleCols)
                Render();
        };
        Render();
    }

    void Every(TimeSpan interval, Action action)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = interval };
        timer.Tick += (_, _) => action();
        timer.Start();
    }

    /// <summary>
    /// Order matters: the snapshot is merged with its predecessor and stored before alerts, rules
    /// and baskets read it, and copier and journal see it only when unlocked.
    /// </summary>
    private void OnSnapshot(Snapshot snap)
    {
        refreshedPaths?.Add(snap.Path);
        if (!snap.Gone && seenTerminals.Add(snap.Path))
            TerminalLauncher.Seen(settings, snap.Path);
        if (snap.Gone)
        {
            // Only a terminal still known here raises a disconnect alert, so a repeated gone
            // report stays silent.
            if (snaps.Remove(snap.Path, out var was))
                alerts.Disconnected(snap.Path, was, "The MT5 terminal was closed");
            RenderSoon();
            return;
        }
        if (snaps.TryGetValue(snap.Path, out var prev))
        {
            if (snap.Error != null)
            {
                // An error snapshot may lack identity fields, so company, login and server are
                // filled from the previous snapshot when missing.
                snap.Company ??= prev.Company; snap.Login ??= prev.Login; snap.Server ??= prev.Server;
            }
            else if (!snap.HasHistory)
            {
                // A snapshot without history would otherwise wipe the starting balance, peak and
                // recent deals that limit checks rely on.
                snap.Initial = prev.Initial; snap.Peak = prev.Peak; snap.RecentDeals = prev.RecentDeals;
            }
            if (snap.Error == null) KeepLevelValues(prev, snap);
        }
        snaps[snap.Path] = snap;
        NoteOpenTimes(snap);
        alerts.Check(snap.Path, snap, Limits(snap));
        CheckRules(snap);
        CheckBaskets();
        ForgetClosedHidden(snap);
        if (snap.Error == null && snap.Login.HasValue) RememberAccountName(snap);
        if (!Locked) { copier.OnSnapshot(snap); journal?.OnSnapshot(snap); }
        RenderSoon();
    }

    /// <summary>Carries SL/TP USD values over from the previous snapshot while level and volume are unchanged.</summary>
    private static void KeepLevelValues(Snapshot prev, Snapshot snap)
    {
        // Grouping by ticket and taking the first entry keeps a duplicate ticket from throwing
        // while the dictionary is built.
        var before = prev.Trades.GroupBy(t => t.Ticket).ToDictionary(g => g.Key, g => g.First());
        foreach (var trade in snap.Trades)
        {
            if (!before.TryGetValue(trade.Ticket, out var old)) continue;
            // A USD value is reused only if the new one is missing and both level and volume are
            // unchanged. For example, SL 1.1000 at 0.5 lots with −50 USD carries over, but if the
            // volume becomes 1.0 it stays empty.
            if (trade.Sl > 0 && trade.SlUsd is null && old.SlUsd is not null
                && old.Sl == trade.Sl && old.Volume == trade.Volume)
                trade.SlUsd = old.SlUsd;
            if (trade.Tp > 0 && trade.TpUsd is null && old.TpUsd is not null
                && old.Tp == trade.Tp && old.Volume == trade.Volume)
                trade.TpUsd = old.TpUsd;
        }
    }

    private void NoteOpenTimes(Snapshot s)
    {
        if (s.Error != null) return;
        // On the first snapshot from a path, trades that already exist get NaN because their real
        // open time is unknown; later tickets get the current time.
        var first = !openedAt.TryGetValue(s.Path, out var times);
        if (first) openedAt[s.Path] = times = [];
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        foreach (var t in s.Trades)
            times.TryAdd(t.Ticket, first ? double.NaN : now);
    }

    private void DropClosedTerminals()
    {
        if (snaps.Count == 0) return;   // nothing to prune, no need to ask Windows
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        var running = TerminalLauncher.Running().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var dead = snaps.Values
            .Where(s => !running.Contains(s.Path) && (s.Time is null || now - s.Time > StaleSeconds))
            .Select(s => s.Path).ToList();
        if (dead.Count > 0) RemoveTerminals(dead);
    }

    private void RemoveTerminals(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // The cached limit result goes with the snapshot so that a reused path starts with a
            // fresh result.
            if (snaps.Remove(path)) limitCache.Remove(path);
            openedAt.Remove(path);
        }
        Render();
    }

    /// <summary>Coalesces bursts of updates (several snapshots can arrive per frame) into one render.</summary>
    private void RenderSoon()
    {
        if (!renderSoon.IsEnabled) renderSoon.Start();
    }

    private LimitState Limits(Snapshot s)
    {
        if (s.Error != null) return null;
        // Every new snapshot is a new object, so reference equality recomputes once per snapshot
        // and reuses the result for repeated calls on it.
        if (limitCache.TryGetValue(s.Path, out var cache) && ReferenceEquals(cache.Item1, s))
            return cache.Item2;
        var limits = LimitState.Compute(s, settings.Effective(s), settings.IsIgnored(s.Company));
        limitCache[s.Path] = (s, limits);
        return limits;
    }

    private void SettingsChanged()
    {
        // Limits depend on settings, so all cached results are cleared and rebuilt on the next
        // render.
        limitCache.Clear();
        Render();
    }

    /// <summary>Fills any order form the user opened via "Trade" in the MT5 Market Watch.</summary>
    private void CheckOrderForms()
    {
        if (!settings.OrderFormHelper) return;
        foreach (var snap in snaps.Values.Where(s => s.DataPath != null).ToList())
        {
            // Take returns null when no form is waiting for that data folder, and such terminals
            // are skipped.
            var ticket = OrderForm.Take(snap.DataPath);
            if (ticket == null) continue;
            string path = snap.Path;
            // Filling runs on a pool thread, and any problem is sent back through the dispatcher
            // because alerts belong to the UI thread.
            Task.Run(() =>
            {
                var problem = OrderForm.Fill(path, ticket);
                if (problem != null)
                    Dispatcher.BeginInvoke(() => alerts.Push("warn", "Order form", problem));
            });
        }
    }

}
