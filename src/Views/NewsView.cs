/*
 * Builds a scrollable news page from a calendar that is kept on disk and refreshed from the
 * network. At construction it reads both cache files into `saved`, and Merge turns that into the
 * sorted `events`. It then renders and starts a 30-second timer that re-renders and calls Load.
 * Load only fetches once `nextTry` has passed: an hour after success, or five minutes after a
 * failure. Merge is the only place `saved` and `events` change, and Show rebuilds the whole list
 * from `events` each time, raising Changed so listeners can re-query TodaySummary, HighImpactNow
 * and HighImpactTimes. Each week's open state lives in weekOpen, so it survives those rebuilds.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MT5TradeManager.Core;
namespace MT5TradeManager.Views;

// The forex calendar for the month, fetched from the Forex Factory feed and
// cached on disk. One section per week: the current week opens by itself, the
// others start collapsed, and the next event is flagged.
public sealed class NewsView
{
    const string FeedUrl = "https://nfs.faireconomy.media/ff_calendar_thisweek.json";
    /// <summary>
    /// After a successful fetch or cache read, nextTry is set this far past updatedAt, so timer
    /// calls to Load return early until then unless forced.
    /// </summary>
    static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(1);
    static readonly string Folder = AppPaths.Local;
    /// <summary>
    /// MonthFile holds the serialized `saved` list; WeekFile holds the raw last feed response, and
    /// its write time becomes updatedAt on startup.
    /// </summary>
    static readonly string MonthFile = Path.Combine(Folder, "news_month.json");
    static readonly string WeekFile = Path.Combine(Folder, "news.json");
    /// <summary>
    /// One client is shared by every instance; hitting the timeout surfaces as a
    /// TaskCanceledException, which Load catches.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Matching is case-insensitive, so feed keys in any casing bind to FeedItem's properties.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    readonly ScrollViewer scroller;
    readonly StackPanel page, list = new StackPanel();
    readonly TextBlock status = new TextBlock { Foreground = Palette.Dim, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Every feed item kept across fetches, still in feed form and trimmed by Merge to the shown
    /// month; this is what gets written to MonthFile.
    /// </summary>
    List<FeedItem> saved = new();
    /// <summary>
    /// UTC time of the last successful fetch, or of the WeekFile write on startup; default means
    /// never, and Show then leaves the status blank.
    /// </summary>
    DateTime updatedAt;
    /// <summary>
    /// UTC time before which a non-forced Load returns at once; default means load immediately.
    /// </summary>
    DateTime nextTry;
    /// <summary>
    /// Stops overlapping fetches, since the constructor, the timer and the Refresh link can each
    /// start Load.
    /// </summary>
    bool loading;
    /// <summary>
    /// Projection of `saved`, ordered by time, then currency rank, then currency code; it is
    /// rebuilt only in Merge.
    /// </summary>
    List<NewsEvent> events = new();
    /// <summary>
    /// Empty after a successful fetch; otherwise this message is shown in amber as the status.
    /// </summary>
    string problem = "";
    /// <summary>
    /// A one-shot request consumed by ScrollToToday; it starts true and is set again whenever the
    /// page becomes visible.
    /// </summary>
    bool scrollToToday = true;
    FrameworkElement todayMark; // the day or the week that is today
    readonly TextBlock intro = new()
    {
        Foreground = Palette.Muted,
        FontSize = 12,
        Margin = new Thickness(0, 2, 0, 14),
        TextWrapping = TextWrapping.Wrap
    };
    // Weeks the user opened or closed; anything else follows this week.
    readonly Dictionary<DateTime, bool> weekOpen = new();

    /// <summary>
    /// The ScrollViewer wrapping the whole page; whatever hosts the view places this element.
    /// </summary>
    public FrameworkElement Root { get; }

    /// <summary>
    /// Raised at the start of every Show, after `events` is already current, so handlers reading
    /// the summaries see fresh data.
    /// </summary>
    public event Action Changed;

    public NewsView()
    {
        page = new StackPanel { Margin = new Thickness(20, 16, 20, 20) };
        var header = new DockPanel();
        var refresh = Ui.Link("Refresh", () => Load(true));
        refresh.Margin = new Thickness(12, 0, 0, 0);
        refresh.VerticalAlignment = VerticalAlignment.Center;
        // Both are docked right in the order added, so Refresh sits at the far edge with the
        // status to its left, and the title, added last, fills the remaining space.
        DockPanel.SetDock(refresh, Dock.Right);
        DockPanel.SetDock(status, Dock.Right);
        header.Children.Add(refresh);
        header.Children.Add(status);
        header.Children.Add(Ui.Title("News"));
        page.Children.Add(header);
        page.Children.Add(intro);
        page.Children.Add(list);
        // The whole page scrolls as one, which is why ScrollToToday measures positions relative to
        // `page`.
        scroller = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Root = scroller;

        // The week is laid out only once visible, so land on today when the page opens.
        Root.IsVisibleChanged += (_, e) =>
        {
            // Only the change to visible matters; hiding the page does nothing.
            if (e.NewValue is bool shown and true)
            {
                scrollToToday = true;
                // Loaded priority waits until layout has run, so TranslatePoint gives real
                // positions.
                Root.Dispatcher.BeginInvoke(new Action(ScrollToToday), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        };

        // Reading the cache before the first Show lets the page open on the saved calendar instead
        // of the loading message.
        ReadSaved();
        Show();
        var tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Show on every tick keeps the countdowns, the Today/Tomorrow words and the next-event
        // highlight current; Load(false) normally returns at once because of nextTry.
        tick.Tick += (_, _) => { Show(); _ = Load(false); };
        tick.Start();
        // The first fetch is not awaited, so the constructor returns with the cached content
        // already shown.
        _ = Load(false);
    }

    // Today is that week's opener: scroll so it sits just below the heading.
    void ScrollToToday()
    {
        // The flag is cleared only while the page is visible, so a request made while hidden waits
        // for the next time it is shown.
        if (!scrollToToday || !scroller.IsVisible) return;
        scrollToToday = false;
        // With nothing marking today, or the mark not displayed, the request is spent and the page
        // stays where it is.
        if (todayMark == null || !todayMark.IsVisible) return;
        var y = todayMark.TranslatePoint(new Point(0, 0), page).Y;
        // Leaves 8 pixels above the mark, clamped so the offset is never negative.
        scroller.ScrollToVerticalOffset(Math.Max(0, y - 8));
    }

    // Monday of the week a day falls in.
    static DateTime WeekOf(DateTime day) => day.Date.AddDays(-((int)day.DayOfWeek + 6) % 7);

    // The Monday of the week holding the first of this month, where the calendar starts.
    static DateTime MonthShownFrom()
    {
        var t = DateTime.Now;
        // WeekOf counts back (DayOfWeek + 6) % 7 days: if the 1st is a Sunday that is six days, so
        // the calendar starts on a Monday in the previous month.
        return WeekOf(new DateTime(t.Year, t.Month, 1));
    }


    // What the trader needs at a glance: what is left for today, strongest first.
    public string TodaySummary()
    {
        var now = DateTime.Now;
        // Counts every high impact event dated today in local time, including ones already
        // released; this total decides the "left" wording.
        var today = events.Where(e => e.High && e.When.Date == now.Date).ToList();
        var left = today.Where(e => e.When > now).ToList();
        // An empty string when no high impact event remains today, so callers can hide the
        // summary.
        if (left.Count == 0) return "";
        // Currencies with the most events come first, and ties go by Rank, then by code: 2 EUR, 1
        // USD and 1 GBP give "2 on EUR, 1 on USD, 1 on GBP".
        var groups = left.GroupBy(e => e.Currency)
            .OrderByDescending(g => g.Count()).ThenBy(g => Rank(g.Key)).ThenBy(g => g.Key)
            .Select(g => $"{g.Count()} on {g.Key}");
        // "left" appears only once some of today's high events are past: with 3 today and 2 still
        // ahead, it reads "You have 2 high impact news left today."
        return $"You have {left.Count} high impact news{(left.Count < today.Count ? " left" : "")} today. {string.Join(", ", groups)}.";
    }

    // Times of every high impact event this month, for the ticks on the spotlight clock.
    public IReadOnlyList<DateTime> HighImpactTimes() => events.Where(e => e.High).Select(e => e.When).ToList();

    // High impact events closing in or just printed, with the no-trade window
    // they bring, so the page can warn before a close blocks.
    public (string Title, string Detail, DateTime From, DateTime Until)? HighImpactNow()
    {
        var now = DateTime.Now;
        // The window is inclusive at both ends: an event at 14:30 counts from 14:10 through 14:50.
        var near = events.Where(e => e.High && now >= e.When - BlockBefore && now <= e.When + BlockAfter).ToList();
        if (near.Count == 0) return null;
        // Each currency is listed once, in rank order.
        var title = string.Join("  ·  ", near.Select(e => e.Currency).Distinct().OrderBy(Rank).ThenBy(c => c));
        var detail = string.Join("   ·   ", near.Select(e => $"{e.Currency} {e.Title} at {e.When:HH:mm}"));
        // The window runs from the earliest near event minus BlockBefore to the latest plus
        // BlockAfter, so with events at 14:30 and 15:00 both near, it spans 14:10 to 15:20.
        return (title, detail, near.Min(e => e.When) - BlockBefore, near.Max(e => e.When) + BlockAfter);
    }

    async Task Load(bool force)
    {
        // The most recent Sunday in local time, or today if today is Sunday.
        var startOfWeek = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
        // A cache written last week is not this week any more.
        if (updatedAt != default && updatedAt.ToLocalTime() < startOfWeek) nextTry = default;
        // When updatedAt is before that Sunday, nextTry has just been cleared, so this call
        // fetches despite the hourly wait. Forcing skips nextTry but never an ongoing load.
        if (loading || (!force && DateTime.UtcNow < nextTry)) return;
        loading = true;
        // Set here directly because Show leaves the status text alone while loading.
        status.Text = "Updating…";
        status.Foreground = Palette.Dim;
        try
        {
            var raw = await Http.GetStringAsync(FeedUrl);
            // A literal JSON null becomes an empty list, which Merge treats as no change.
            var week = JsonSerializer.Deserialize<List<FeedItem>>(raw, Json) ?? new List<FeedItem>();
            Merge(week);
            updatedAt = DateTime.UtcNow;
            nextTry = updatedAt + RefreshEvery;
            problem = "";
            // State is merged and stamped before the files are written; if a write fails, the
            // catch still sets problem and a five-minute retry, while the merged events stay
            // shown.
            Directory.CreateDirectory(Folder);
            await File.WriteAllTextAsync(WeekFile, raw);
            await File.WriteAllTextAsync(MonthFile, JsonSerializer.Serialize(saved));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            // A failure retries after five minutes rather than an hour, and updatedAt keeps its
            // last successful value.
            nextTry = DateTime.UtcNow + TimeSpan.FromMinutes(5);
            // The wording depends on whether any calendar is already showing.
            problem = events.Count > 0 ? "Couldn't update, showing the saved calendar" : "Couldn't load the calendar, check your internet connection";
        }
        // Cleared before Show, so the status text and colour are recomputed from problem and
        // updatedAt, and in finally, so a failure the catch doesn't take can't stop later loads.
        finally { loading = false; }
        Show();
    }

    // The feed only carries the current week. Everything else is kept from
    // earlier fetches, but an event may have moved or been revised since, so the
    // span a new fetch covers replaces what the saved copy has recorded in that
    // range, while a fetch without any dated event changes nothing.
    void Merge(List<FeedItem> week)
    {
        // Only items with readable dates define the span; as DateTimeOffset values they compare by
        // instant whatever offset the feed writes.
        var spans = week.Select(When).OfType<DateTimeOffset>().ToList();
        if (spans.Count > 0)
        {
            var (lo, hi) = (spans.Min(), spans.Max());
            // The range is inclusive: saved items at the earliest instant, the latest, or anywhere
            // between are replaced, and items outside are kept.
            saved.RemoveAll(i => When(i) is { } at && at >= lo && at <= hi);
            // The whole fetched list is appended, including undated items, which the trim below
            // removes.
            saved.AddRange(week);
        }
        // Anything before the first week shown, or without a readable date, is dropped.
        var from = MonthShownFrom();
        // `from` is local midnight on the first shown Monday, so the comparison uses each item's
        // local time.
        saved.RemoveAll(i => When(i) is not { } at || at.LocalDateTime < from);
        events = saved.Where(i => When(i) != null).Select(i =>
        {
            var at = When(i)!.Value.LocalDateTime;
            var c = (i.Country ?? "").Trim();
            // Country is trimmed and upper-cased, so " usd " becomes "USD" and a blank one becomes
            // "ALL"; only an impact of exactly "High" counts as high.
            return new NewsEvent(at, c.Length > 0 ? c.ToUpperInvariant() : "ALL",
                i.Impact == "High", i.Title ?? "", i.Forecast ?? "", i.Previous ?? "", "", i.Impact ?? "");
        }).OrderBy(e => e.When).ThenBy(e => Rank(e.Currency)).ThenBy(e => e.Currency).ToList();
    }

    // The event's time, or null when its date can't be read.
    static DateTimeOffset? When(FeedItem i)
        => DateTimeOffset.TryParse(i.Date, out var d) ? d : null;

    void ReadSaved()
    {
        try
        {
            // The month first, so a first run still shows what was cached last time.
            if (File.Exists(MonthFile))
                saved = JsonSerializer.Deserialize<List<FeedItem>>(File.ReadAllText(MonthFile), Json) ?? new List<FeedItem>();
            // The week goes on top of the month, so the fresher week file replaces its span in the
            // older month copy.
            if (File.Exists(WeekFile))
            {
                Merge(JsonSerializer.Deserialize<List<FeedItem>>(File.ReadAllText(WeekFile), Json) ?? new List<FeedItem>());
                // The file's write time stands in for the last fetch, so a restart within the hour
                // doesn't fetch again.
                updatedAt = File.GetLastWriteTimeUtc(WeekFile);
                nextTry = updatedAt + RefreshEvery;
            }
            else
            {
                // No week cached yet, but the saved month is still trimmed and listed.
                Merge(new List<FeedItem>());
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Any read or parse failure starts `saved` over as empty; `events` keeps whatever
            // Merge last produced, which on a first run is still empty.
            saved = new List<FeedItem>();
        }
    }

    void Show()
    {
        Changed?.Invoke();
        intro.Text = "This month's complete calendar for every currency, in your local time: high (red), medium (amber) and low (grey) impact events, and bank holidays. Expect fast moves and wider spreads around high impact news; prop firm rows are blocked from 20 minutes before it until 20 minutes after. Each week appears once the calendar publishes it (the Sunday it starts), and past weeks stay listed.";
        // While loading, the colour stays as Load set it; otherwise amber marks a problem.
        status.Foreground = loading ? status.Foreground : problem != "" ? Palette.Amber : Palette.Dim;
        // Order of precedence: the problem message, then the update time, else nothing.
        if (!loading) status.Text = problem != "" ? problem : updatedAt == default ? "" : $"Updated {updatedAt.ToLocalTime():ddd HH:mm}";
        // Everything is rebuilt on every call, which is why the open state of each week is kept
        // outside in weekOpen.
        list.Children.Clear();
        if (events.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = loading ? "Loading the calendar…" : "No events in the calendar for this month yet.",
                Foreground = Palette.Muted, FontSize = 12.5, Margin = new Thickness(0, 20, 0, 0)
            });
            return;
        }
        var now = DateTime.Now;
        // Every event at exactly the next event's time is highlighted, not just the first.
        var next = events.FirstOrDefault(e => e.When > now)?.When;
        var thisWeek = WeekOf(now);
        todayMark = null;

        // `events` is already sorted, so weeks and their days come out in date order.
        foreach (var week in events.GroupBy(e => WeekOf(e.When)))
        {
            // A week the user opened or closed keeps that choice; any other week opens only if it
            // is the current one.
            var open = weekOpen.TryGetValue(week.Key, out var o) ? o : week.Key == thisWeek;
            var days = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
            foreach (var day in week.GroupBy(e => e.When.Date))
            {
                var word = day.Key == now.Date ? "Today" : day.Key == now.Date.AddDays(1) ? "Tomorrow" : day.Key == now.Date.AddDays(-1) ? "Yesterday" : "";
                var header = new TextBlock
                {
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, days.Children.Count == 0 ? 6 : 18, 0, 6),
                    Tag = day.Key
                };
                header.Inlines.Add(new Run(day.Key.ToString("dddd d MMMM").ToUpperInvariant()) { Foreground = Palette.Accent });
                if (word != "") header.Inlines.Add(new Run("   " + word) { Foreground = Palette.Muted });
                days.Children.Add(header);
                // The first day dated today or later in an open week; because days are in order,
                // this is today or the next day that has events.
                if (todayMark == null && day.Key >= now.Date && open) todayMark = header;

                var card = new StackPanel();
                int i = 0;
                // Shading restarts on each day card: the second, fourth and so on rows are tinted.
                foreach (var e in day) card.Children.Add(Row(e, now, e.When == next, i++ % 2 == 1));
                days.Children.Add(new Border
                {
                    Child = card, BorderBrush = Palette.Track, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4)
                });
            }
            var body = WeekSection(week.Key, week.ToList(), thisWeek, days, open, now);
            // When today's week ended up empty, scroll to the week that contains it instead.
            if (todayMark == null && week.Key >= thisWeek) todayMark = body;
            list.Children.Add(body);
        }

        // Today is already brought into view when the page opens, so never scroll while
        // someone is reading: doing it on a timer jumped the page back during ordinary use.
        if (scrollToToday) Root.Dispatcher.BeginInvoke(new Action(ScrollToToday), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // A week, clickable to open and collapse. The current week opens, the rest
    // start closed; every day's card is kept behind the header and closing it
    // empties that row's height instead of swapping views.
    FrameworkElement WeekSection(DateTime monday, List<NewsEvent> items, DateTime thisWeek, FrameworkElement days, bool open, DateTime now)
    {
        var tag = monday == thisWeek ? "This week" : monday == thisWeek.AddDays(7) ? "Next week" : monday == thisWeek.AddDays(-7) ? "Last week" : "";
        // Within one month it reads like "3 – 9 March"; across months, "28 Feb – 6 Mar". Month
        // names follow the current culture.
        var range = monday.Month == monday.AddDays(6).Month
            ? $"{monday:%d} – {monday.AddDays(6):d MMMM}"
            : $"{monday:d MMM} – {monday.AddDays(6):d MMM}";
        int high = items.Count(e => e.High), todo = items.Count(e => e.When > now);
        // Past means the week's Sunday is already behind today.
        bool past = monday.AddDays(7) <= now.Date;
        var chevron = new TextBlock
        {
            Text = "›", FontSize = 20, Foreground = Palette.Accent, Width = 18, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -3, 8, 0),
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new System.Windows.Media.RotateTransform(open ? 90 : 0)
        };
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
        title.Inlines.Add(new Run(range.ToUpperInvariant()) { FontWeight = FontWeights.Bold, Foreground = past ? Palette.Muted : Palette.Fg });
        if (tag != "") title.Inlines.Add(new Run("   " + tag) { Foreground = monday == thisWeek ? Palette.Accent : Palette.Muted, FontWeight = FontWeights.SemiBold });
        var count = new TextBlock
        {
            // Docked to the right of the header; past weeks leave out what is still to come.
            FontSize = 11.5, Foreground = Palette.Muted, VerticalAlignment = VerticalAlignment.Center,
            Text = $"{items.Count} event" + (items.Count == 1 ? "" : "s") + "  ·  " +
                   (high > 0 ? $"{high} high impact" : "no high impact") +
                   (past || todo >= items.Count ? "" : $"  ·  {todo} to come")
        };
        var head = new DockPanel();
        DockPanel.SetDock(count, Dock.Right);
        head.Children.Add(count);
        head.Children.Add(chevron);
        // The count docks right, and the chevron then the title fill the left in the order added.
        head.Children.Add(title);
        var header = new Border
        {
            Child = head, Padding = new Thickness(10, 9, 14, 9), Cursor = Cursors.Hand, CornerRadius = new CornerRadius(4),
            Background = monday == thisWeek ? Palette.Track : new SolidColorBrush(Color.FromArgb(20, 56, 163, 184)),
            ToolTip = "Click to show or hide this week",
        };

        // The body collapses through its height scale (its content anchored to
        // its own top), not by swapping the whole view over the news page.
        var scale = new System.Windows.Media.ScaleTransform(1, open ? 1 : 0);
        // The starting scale, opacity and visibility all come from `open`, so a rebuilt section
        // appears in its last state without animating.
        var body = new Border
        {
            Child = days, LayoutTransform = scale,
            Opacity = open ? 1 : 0, Visibility = open ? Visibility.Visible : Visibility.Collapsed
        };
        header.MouseLeftButtonUp += (_, _) =>
        {
            // A section counts as closed if it is collapsed or is more than half way through
            // closing, so a click during the slide reverses it.
            var show = body.Visibility != Visibility.Visible || scale.ScaleY < 0.5;
            // The choice is recorded here, so the next rebuild, at most 30 seconds away, keeps it.
            weekOpen[monday] = show;
            Slide(body, scale, chevron, show);
        };
        return new StackPanel
        {
            Margin = new Thickness(0, list.Children.Count == 0 ? 0 : 10, 0, 0),
            Tag = monday,
            Children = { header, body }
        };
    }

    // The arrow turns from 0° to 90° when a week opens, and back when it
    // closes. Collapse is deferred to the end of the slide-up.
    static void Slide(Border body, System.Windows.Media.ScaleTransform scale, TextBlock chevron, bool show)
    {
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        var duration = TimeSpan.FromMilliseconds(260);
        // Made visible before it grows, or the opening slide would not be seen.
        if (show) body.Visibility = Visibility.Visible;
        var shrink = new System.Windows.Media.Animation.DoubleAnimation(show ? 1 : 0, duration) { EasingFunction = ease };
        // It collapses only if the scale really reached zero, so a reopen that starts mid-slide is
        // not hidden when the old animation completes.
        if (!show) shrink.Completed += (_, _) => { if (scale.ScaleY < 0.01) body.Visibility = Visibility.Collapsed; };
        // In WPF, BeginAnimation replaces any running animation on that property and starts from
        // its current value, so reversing mid-slide is smooth.
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, shrink);
        body.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(show ? 1 : 0, duration) { EasingFunction = ease });
        ((System.Windows.Media.RotateTransform)chevron.RenderTransform)
            .BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(show ? 90 : 0, duration) { EasingFunction = ease });
    }

    // One event: time, currency badge coloured by impact, title, forecast,
    // previous, then the countdown or the actual figure.
    static FrameworkElement Row(NewsEvent e, DateTime now, bool isNext, bool alt)
    {
        bool released = e.When <= now;
        var g = new Grid { Margin = new Thickness(14, 9, 14, 9) };
        g.Opacity = released ? 0.5 : 1;
        // Fixed pixel widths keep columns aligned across all cards; the single 0 entry marks the
        // star column that gives the title the remaining space.
        foreach (var w in new[] { 64, 58, 0, 110, 110, 120 })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });

        int col = 0;
        Add(g, col++, new TextBlock
        {
            Text = e.When.ToString("HH:mm"), FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center
        });

        // The badge colour follows the raw impact text; any value other than High, Medium or
        // Holiday is drawn as low impact.
        var (bg, fg, tag) = e.Impact switch
        {
            "High" => (Palette.SellBg, Palette.Red, "High impact"),
            "Medium" => (AmberBg, Palette.Amber, "Medium impact"),
            "Holiday" => (HolidayBg, Palette.Accent, "Bank holiday"),
            _ => (LowBg, Palette.Muted, "Low impact")
        };
        Add(g, col++, new Border
        {
            Background = bg, CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 2, 6, 2),
            Child = new TextBlock { Text = e.Currency, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = fg },
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, ToolTip = tag
        });

        Add(g, col++, new TextBlock { Text = e.Title, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), ToolTip = e.Title });

        Add(g, col++, Figure("Forecast", e.Forecast));
        Add(g, col++, Figure("Previous", e.Previous));
        // An unreleased event shows a countdown from Until, amber and semi-bold for the next
        // event; a released one shows "Released" unless it has an actual figure.
        Add(g, col, !released || e.Actual == ""
            ? new TextBlock
            {
                Text = released ? "Released" : Until(e.When - now),
                Foreground = isNext ? Palette.Amber : Palette.Muted,
                FontWeight = isNext ? FontWeights.SemiBold : FontWeights.Normal, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
            }
            : Figure("Actual", e.Actual, right: true));

        return new Border
        {
            Child = g,
            Background = isNext ? Palette.Track : alt ? new SolidColorBrush(Color.FromArgb(20, 56, 163, 184)) : Brushes.Transparent,
            BorderBrush = isNext ? Palette.Amber : Brushes.Transparent,
            BorderThickness = new Thickness(3, 0, 0, 0)
        };
    }

    /// <summary>
    /// A frozen brush is immutable in WPF, so a single instance can be shared by every row.
    /// </summary>
    static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    static FrameworkElement Figure(string caption, string value, bool right = false)
    {
        var s = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch };
        s.Children.Add(new TextBlock { Text = caption, FontSize = 10.5, Foreground = Palette.Dim, HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left });
        // An empty value is drawn as a dash so the column never looks missing.
        s.Children.Add(new TextBlock { Text = value == "" ? "—" : value, FontSize = 12.5, HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left });
        return s;
    }

    static string Until(TimeSpan t)
    {
        // Rows call this only for future events, so t is positive: 45 seconds gives "Now", 90
        // minutes "in 1h 30m", and 26 hours 5 minutes "in 1d 2h".
        if (t.TotalMinutes < 1) return "Now";
        if (t.TotalHours < 1) return $"in {(int)t.TotalMinutes}m";
        if (t.TotalDays < 1) return $"in {(int)t.TotalHours}h {t.Minutes}m";
        return $"in {(int)t.TotalDays}d {t.Hours}h";
    }

    static void Add(Grid g, int col, UIElement e)
    {
        // Only the column is set; every element sits in the grid's single row.
        Grid.SetColumn(e, col);
        g.Children.Add(e);
    }

    // One calendar event, in this machine's local time.
    sealed record NewsEvent(DateTime When, string Currency, bool High, string Title, string Forecast, string Previous, string Actual, string Impact);

    // The no-trade window around a high impact event.
    public static readonly TimeSpan BlockBefore = TimeSpan.FromMinutes(20);
    /// <summary>
    /// HighImpactNow uses both values, and they are public so other code can read the same window.
    /// </summary>
    public static readonly TimeSpan BlockAfter = TimeSpan.FromMinutes(20);

    // The order currencies are listed in; any other comes last.
    static readonly string[] Currencies = { "USD", "EUR", "GBP", "JPY", "AUD", "CAD", "CHF", "NZD", "CNY" };
    /// <summary>
    /// USD ranks 0 and CNY 8; any other code, such as "ALL", ranks 9 and sorts after them.
    /// </summary>
    static int Rank(string c) { int i = Array.IndexOf(Currencies, c); return i < 0 ? Currencies.Length : i; }

    /// <summary>
    /// Only these fields bind from the feed; any other JSON fields are ignored, and missing ones
    /// stay null, which Merge replaces with empty strings.
    /// </summary>
    sealed class FeedItem
    {
        public string Title { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// Parsed by When; an item whose date can't be read is dropped in Merge.
        /// </summary>
        public string Date { get; set; }
        /// <summary>
        /// Compared exactly against "High", "Medium" and "Holiday" in Merge and Row.
        /// </summary>
        public string Impact { get; set; }
        public string Forecast { get; set; }
        public string Previous { get; set; }
    }

    // Frozen: built once on static init instead of per row.
    static readonly SolidColorBrush AmberBg = Frozen(Color.FromRgb(58, 46, 14));
    /// <summary>
    /// Built once when the class is first used; the other badge brushes come from Palette.
    /// </summary>
    static readonly SolidColorBrush LowBg = Frozen(Color.FromRgb(28, 43, 51));
    static readonly SolidColorBrush HolidayBg = Frozen(Color.FromRgb(14, 48, 56));
}
