/*
 * Turns a terminal bridge's account snapshot into the panel's risk figures, display strings, trade
 * rows and colours. Snapshot, with its trades, orders, order results and close events, is read
 * from snake_case JSON. LimitState.Compute reads a snapshot and the account's effective limits,
 * finds the start of the firm's trading day, and derives the loss budgets, how much of each is
 * used, and whether stopping out every open trade would cross them. TradeGroup.From folds open
 * trades into one row per symbol and side, and BaseAssetOf maps broker spellings onto a single
 * instrument key. Fmt and Palette turn the results into text and frozen brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MT5TradeManager.Core
{
    /// <summary>
    /// The firm's limit maths, recomputed from the reset rule and whichever picks are on.
    /// </summary>
    public sealed class LimitState
    {
        /// <summary>
        /// Account size used as the base of both limits: the chosen size, else the bridge's
        /// Initial, else the current balance.
        /// </summary>
        public double Size;
        /// <summary>
        /// Server-clock Unix seconds, as returned by DayStartServer.
        /// </summary>
        public double DayStart;
        /// <summary>
        /// Dollar budget for the day, and how far equity sits below the day's starting balance,
        /// floored at 0 so a winning day reads as nothing used.
        /// </summary>
        public double DailyAmt;
        public double DailyUsed;
        /// <summary>
        /// Dollar budget for the overall limit, and how far equity sits below the trailing or
        /// static high, floored at 0.
        /// </summary>
        public double MaxAmt;
        public double MaxUsed;

        /// <summary>Sum of the stop-loss outcomes of the trades that have one.</summary>
        public double Risk;

        /// <summary>
        /// Trades whose Sl is 0 or below.
        /// </summary>
        public int NoSl;

        /// <summary>The firm's own cap on a single trade, or null when neither a choice nor a known rule gives one.</summary>
        public double? RiskPerTrade;

        /// <summary>True when every open trade stopping out would take the day past its loss budget.
        /// False when a trade has no SL or its SL value is unknown.</summary>
        public bool SlBreachDaily;

        /// <summary>The same, against the room to the overall loss limit.</summary>
        public bool SlBreachMax;

        /// <summary>
        /// Passed through from the caller unchanged; Compute does not read it.
        /// </summary>
        public bool Ignored;

        public ResetTime Reset = FirmPresets.Default;
        /// <summary>
        /// Reset moment shown as "HH:mm WAT", or empty when the zone lookup fails.
        /// </summary>
        public string ResetWat = "";

        /// <summary>Start of the firm's trading day, in server time. Before the reset hour, that is the previous day's reset.</summary>
        public static double DayStartServer(Snapshot s, ResetTime reset)
        {
            // "server" means the reset hour is on the broker's clock, so plain day arithmetic on
            // ServerNow is enough and no zone lookup is needed.
            if (reset.Zone == "server")
            {
                // With ServerNow at day 10 05:00 (882000) and hour 22, sec is 79200 and (882000 −
                // 79200) / 86400 floors to 9, so the result is 856800, which is day 9 at 22:00.
                var sec = reset.Hour * 3600.0;
                return Math.Floor((s.ServerNow - sec) / 86400.0) * 86400.0 + sec;
            }

            // The snapshot's own timestamp if sent, else the local clock, as fractional Unix
            // seconds.
            var now = s.Time ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            // Broker clock minus real UTC. It is added back at the end so the result is on the
            // same clock as ServerNow and the deal times.
            var offset = s.ServerNow - now;
            var tz = TimeZoneInfo.FindSystemTimeZoneById(reset.Zone);
            var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds((long)(now * 1000)), tz);
            var mid = local.Date.AddHours(reset.Hour);
            // Before today's reset hour, the trading day began at yesterday's reset.
            if (local.DateTime < mid) mid = mid.AddDays(-1);
            // Unspecified kind makes ConvertTimeToUtc read mid as wall-clock time in tz, which
            // matches the hour the firm quotes even across DST.
            return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(mid, DateTimeKind.Unspecified), tz)).ToUnixTimeSeconds() + offset;
        }

        /// <summary>Null until the deal history is in. The daily limit is a share of the size or of the day's starting
        /// balance; the max limit trails the peak up to one limit above size, or stays at size when "static".</summary>
        public static LimitState Compute(Snapshot s, EffectiveLimits a, bool ignored)
        {
            // Without the deal list the day's starting balance can't be rebuilt, so callers must
            // handle null.
            if (!s.HasHistory || s.Error != null) return null;

            var size = a.Size ?? s.Initial ?? s.Balance;
            double dayStart;
            // FindSystemTimeZoneById throws for an unknown zone id, so the default preset's reset
            // is used in its place.
            try { dayStart = DayStartServer(s, a.Reset); }
            catch (TimeZoneNotFoundException) { dayStart = DayStartServer(s, FirmPresets.Default); }

            // Balance minus the net profit of every deal since the day began, which is the balance
            // the day opened with. Balance 98000 with −1500 and +500 closed today gives 99000.
            var opening = s.Balance - s.RecentDeals.Where(d => d[0] >= dayStart).Sum(d => d[1]);
            // With DailyPct 5, a "size" basis of 100000 gives 5000. Any other basis uses the day's
            // opening balance, so 99000 gives 4950.
            var daily = (a.DailyPct / 100) * (a.DailyBasis == "size" ? size : opening);
            var max = (a.MaxPct / 100) * size;
            // Trailing mode: with size 100000 and max 10000, a peak of 104000 gives 104000, but a
            // peak of 115000 is capped at 110000. A missing peak or one below size gives size.
            var high = a.MaxType == "static" ? size : Math.Min(Math.Max(size, s.Peak ?? size), size + max);

            // The balance once every open trade stops out. Known only when every trade has an SL with a value.
            var noStop = s.Trades.Count(t => t.Sl <= 0);
            // An SL is set but the bridge could not value it. Such trades also make the breach
            // checks false.
            var stale = s.Trades.Any(t => t.Sl > 0 && t.SlUsd == null);
            // Counts only valued stops, so this can be a partial sum when some trades lack an SL.
            var sl = s.Trades.Where(t => t.SlUsd != null).Sum(t => t.SlUsd!.Value);
            // Null with no open trades as well, so both breach flags stay false then.
            double? remaining = noStop == 0 && !stale && s.Trades.Count > 0
                ? s.Balance + s.Trades.Sum(t => t.SlUsd!.Value)
                : null;

            // RiskPerTrade falls back to 0.8% of size for a prop firm, so 100000 gives 800. For a
            // daily breach, an opening balance of 100000, balance 99000 and stops summing −4500
            // leave 94500, and 5500 exceeds a 5000 budget.
            return new LimitState
            {
                Size = size,
                DayStart = dayStart,
                Reset = a.Reset,
                ResetWat = WatTime(s, dayStart),
                DailyAmt = daily,
                DailyUsed = Math.Max(0, opening - s.Equity),
                MaxAmt = max,
                MaxUsed = Math.Max(0, high - s.Equity),
                Risk = sl,
                RiskPerTrade = a.RiskUsd ?? (FirmPresets.IsPropFirm(s.Company) ? 0.008 * size : (double?)null),
                NoSl = noStop,
                SlBreachDaily = remaining is { } r1 && opening - r1 > daily,
                SlBreachMax = remaining is { } r2 && high - r2 > max,
                Ignored = ignored,
            };
        }

        /// <summary>
        /// Shows the day start in WAT. It shares DayStartServer's fallback clock, so the offset it
        /// removes is the one that function added.
        /// </summary>
        private static string WatTime(Snapshot s, double dayStart)
        {
            try
            {
                var now = s.Time ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                // Subtracting the broker-minus-UTC offset turns the server-clock day start back
                // into real Unix seconds.
                var wat = dayStart - (s.ServerNow - now);
                var tz = TimeZoneInfo.FindSystemTimeZoneById("Africa/Lagos");     // No DST, so the label never changes
                // Rounded to the nearest minute first, so a few seconds of clock drift can't show
                // as 21:59 instead of 22:00.
                var t = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds((long)Math.Round(wat / 60) * 60), tz);
                return t.ToString("HH:mm") + " WAT";
            }
            catch (TimeZoneNotFoundException) { return ""; }
        }
    }

    /// <summary>
    /// Invariant-culture formatting, so the output does not change with the machine's regional
    /// settings.
    /// </summary>
    public static class Fmt
    {
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Money(-1234.5) gives "-$1,234.50" and Money(12) gives "$12.00". With signed true a gain
        /// gets a plus too, and zero never gets a sign.
        /// </summary>
        public static string Money(double? v, bool signed = false)
        {
            if (v is not { } x) return "-";          // No value, so nothing to show
            var sign = signed ? (x > 0 ? "+" : x < 0 ? "-" : "") : (x < 0 ? "-" : "");
            return sign + "$" + Math.Abs(x).ToString("N2", Inv);
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 1.5 gives "1.5" and 2 gives "2".
        /// </summary>
        public static string Num(double v) => v.ToString("0.##", Inv);

        /// <summary>
        /// Up to eight decimals, so a price keeps its precision without padding.
        /// </summary>
        public static string Price(double v) => v.ToString("0.########", Inv);
        /// <summary>
        /// Takes a fraction and rounds it to a whole percent: 0.0456 gives "5%".
        /// </summary>
        public static string Pct(double frac) => ((frac * 100).ToString("0", Inv)) + "%";
    }

    // ------------------------------------------------------------------- The bridge's snapshot

    public sealed class Snapshot
    {
        /// <summary>
        /// Filled from the bridge's JSON with the Json options below. Initialised defaults stay in
        /// place for any property the JSON leaves out.
        /// </summary>
        public string Path { get; set; } = "";
        public string? DataPath { get; set; }
        public bool Gone { get; set; }
        public string? Error { get; set; }
        public double? Time { get; set; }
        public string Currency { get; set; } = "USD";
        public bool UsdKnown { get; set; } = true;

        public string? Company { get; set; }
        public long? Login { get; set; }
        public string? Name { get; set; }
        public string? Server { get; set; }
        public int? TradeMode { get; set; }

        // ---- Account numbers, all in the deposit currency ----

        public double Balance { get; set; }
        /// <summary>
        /// Equity includes open P&amp;L and is what the used figures measure. Balance is
        /// closed-only and is what the stop-out balance starts from.
        /// </summary>
        public double Equity { get; set; }
        /// <summary>
        /// Broker-clock Unix seconds. Its difference from Time gives the broker's offset from real
        /// UTC.
        /// </summary>
        public double ServerNow { get; set; }

        /// <summary>Null when the bridge has not sent it.</summary>
        public double? Initial { get; set; }
        /// <summary>
        /// Highest balance or equity the bridge reports. The trailing max limit climbs with it up
        /// to its cap.
        /// </summary>
        public double? Peak { get; set; }

        /// <summary>[time, net profit] pairs, server time.</summary>
        public List<double[]>? RecentDeals { get; set; }

        /// <summary>
        /// Empty rather than null when the JSON omits them, so Compute and From can enumerate
        /// without checks.
        /// </summary>
        public List<Trade> Trades { get; set; } = new();
        public List<PendingOrder> Orders { get; set; } = new();

        /// <summary>
        /// Default to true, so a bridge that never sends these flags reads as fully enabled.
        /// </summary>
        public bool Connected { get; set; } = true;
        public bool AlgoTrading { get; set; } = true;
        public bool ExpertAllowed { get; set; } = true;

        /// <summary>The outcome of the last order command, if any.</summary>
        public OrderResult? Result { get; set; }

        /// <summary>
        /// Closures reported with this snapshot, each with its reason and signed profit.
        /// </summary>
        public List<CloseEvent> Events { get; set; } = new();

        /// <summary>
        /// Compute returns null while this is false, because the day's opening balance needs the
        /// deal list.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasHistory => RecentDeals != null;

        /// <summary>One panel state per account. Login alone collides between servers.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Key => $"{Server}|{Login}";

        /// <summary>
        /// Gives "MT5 #?" when neither company nor login has arrived.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayName => $"{Company ?? "MT5"} #{Login?.ToString() ?? "?"}";

        // Property spelling is snake_case.
        public static readonly System.Text.Json.JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
        };
    }

    public sealed class PendingOrder
    {
        public long Ticket { get; set; }
        public string Symbol { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Side { get; set; } = "BUY";
        public double Volume { get; set; }
        public double PriceOpen { get; set; }
        public double Sl { get; set; }
        public double Tp { get; set; }
    }

    public sealed class Trade
    {
        public long Ticket { get; set; }
        public string Symbol { get; set; } = "";
        public string Side { get; set; } = "BUY";
        public double Volume { get; set; }

        /// <summary>0 means no stop loss.</summary>
        public double Sl { get; set; }

        /// <summary>Signed P&amp;L if it stops at the SL. Null when no SL or OrderCalcProfit refused it.</summary>
        public double? SlUsd { get; set; }
        /// <summary>
        /// 0 means no take profit; Level skips such values.
        /// </summary>
        public double Tp { get; set; }
        /// <summary>
        /// Null when unset or unvalued. Group totals sum only the trades that have it.
        /// </summary>
        public double? TpUsd { get; set; }
        public double ProfitUsd { get; set; }
        public double PriceOpen { get; set; }
        public double PriceCurrent { get; set; }
        public ulong Magic { get; set; }
        public string Comment { get; set; } = "";
        public double? Contract { get; set; }
    }

    public sealed class OrderResult
    {
        /// <summary>
        /// The bridge's reply to an order command, as reported back in Snapshot.Result.
        /// </summary>
        public string? Id { get; set; }
        public string? Cmd { get; set; }
        public bool Ok { get; set; }
        public string? Message { get; set; }
        public long Ticket { get; set; }
        public double Volume { get; set; }
        public double Price { get; set; }
        public string? Symbol { get; set; }
        public bool Gone { get; set; }
        public bool More { get; set; }

        /// <summary>"buy", "sell" or null, the side still waiting to be placed.</summary>
        public string? Pending { get; set; }

        /// <summary>Anything the bridge added since this build.</summary>
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
    }

    // ------------------------------------------------------------------- Closed trades

    /// <summary>One closure, as the bridge saw it close.</summary>
    public sealed class CloseEvent
    {
        public long Ticket { get; set; }

        public string Type { get; set; } = "";        // e.g. "sell"
        public string Symbol { get; set; } = "";
        public string Reason { get; set; } = "";      // "sl" | "tp" | "so" | ""
        public double ProfitUsd { get; set; }         // Signed
    }

    /// <summary>One symbol and side's trades, everything the header row shows.</summary>
    public sealed class TradeGroup
    {
        /// <summary>
        /// Symbol is the broker's spelling, while Asset is the folded key from AssetOf that header
        /// rows are keyed by.
        /// </summary>
        public string Symbol = "";
        public string Asset = "";
        public string Side = "";
        public int Count;
        /// <summary>
        /// Summed lots rounded to two places, so float sums like 0.30000000000000004 show as 0.3.
        /// </summary>
        public double Volume;
        /// <summary>
        /// Counts Sl exactly 0, unlike LimitState, which counts 0 or below.
        /// </summary>
        public int NoSl;

        /// <summary>Null unless every trade has an SL: a partial sum reads as a committed total when it isn't.</summary>
        public double? SlUsd;
        /// <summary>
        /// Sum over the trades that have a valued TP, with TpSet saying how many did. 2 of 3 set
        /// means the sum covers only those two.
        /// </summary>
        public double? TpUsd;
        public int TpSet;
        public double ProfitUsd;

        // SL and TP levels, in the display's own format. Empty when the group has none.
        public string SlLevel = "";
        public string TpLevel = "";
        /// <summary>
        /// In the group's original trade order.
        /// </summary>
        public List<long> Tickets = new();

        /// <summary>A single level, or "low – high". Unset levels (0) are skipped.</summary>
        private static string Level(List<Trade> ts, Func<Trade, double> level)
        {
            // Ascending, so the first is the low end and the last the high end.
            var raw = ts.Select(level).Where(p => p > 0).Distinct().OrderBy(p => p).ToList();
            // Every trade in the group has no level set.
            if (raw.Count == 0) return "";
            // Uses the widest precision among the open prices and levels. Open 1.085 (3) with
            // levels 1.08 (2) and 1.0875 (4) gives 4, so the output is "1.0800 – 1.0875".
            var digits = ts.Select(t => t.PriceOpen).Concat(raw).Max(Decimals);
            string F(double p) => p.ToString("F" + digits, System.Globalization.CultureInfo.InvariantCulture);
            return raw.Count == 1 ? F(raw[0]) : $"{F(raw[0])} – {F(raw[^1])}";
        }

        /// <summary>
        /// Fewest decimals, from 0 to 4, at which p is within 1e-6 of a whole number. 1.25 gives 2,
        /// and anything finer is treated as 5.
        /// </summary>
        private static int Decimals(double p)
        {
            for (var i = 0; i < 5; i++)
                if (Math.Abs(p * Math.Pow(10, i) - Math.Round(p * Math.Pow(10, i))) < 1e-6) return i;
            return 5;
        }

        /// <summary>
        /// One row per symbol and side, sorted by symbol. The broker can split a position in two (partial
        /// close), so this sums rather than reading the first matching row.
        /// </summary>
        public static List<TradeGroup> From(IEnumerable<Trade> trades, string? broker = null) =>
            trades
                .GroupBy(t => (t.Symbol, t.Side))
                .OrderBy(g => g.Key.Symbol.ToUpperInvariant(), StringComparer.Ordinal)
                .ThenBy(g => g.Key.Side, StringComparer.Ordinal)
                .Select(g =>
                {
                    // Materialised once, because every field below enumerates the group again.
                    var ts = g.ToList();
                    // Only valued SLs. Comparing the count with ts.Count decides whether SlUsd is
                    // a full total.
                    var slN = ts.Where(t => t.SlUsd != null).Select(t => t.SlUsd!.Value).ToList();
                    var tpN = ts.Where(t => t.TpUsd != null).Select(t => t.TpUsd!.Value).ToList();
                    return new TradeGroup
                    {
                        Symbol = g.Key.Symbol,
                        Asset = AssetOf(g.Key.Symbol, broker),
                        Side = g.Key.Side,
                        Count = ts.Count,
                        Volume = Math.Round(ts.Sum(t => t.Volume), 2),
                        NoSl = ts.Count(t => t.Sl == 0),
                        SlUsd = slN.Count == ts.Count ? slN.Sum() : null,     // Short by even one and it is no total
                        TpUsd = tpN.Count > 0 ? tpN.Sum() : null,
                        TpSet = tpN.Count,
                        ProfitUsd = ts.Sum(t => t.ProfitUsd),
                        SlLevel = Level(ts, t => t.Sl),
                        TpLevel = Level(ts, t => t.Tp),
                        Tickets = ts.Select(t => t.Ticket).ToList(),
                    };
                })
                .ToList();

        /// <summary>The asset a row is about. One place, one rule, because header rows are keyed by it.</summary>
        public static string AssetOf(string symbol, string? broker = null) =>
            SymbolGroups.PrimaryOf(symbol, broker)
            ?? SymbolGroups.GroupOfBase(BaseAssetOf(symbol))
            ?? BaseAssetOf(symbol);

        /// <summary>One instrument. Brokers price the same asset under a dozen names: host UI prefixes (#GC,
        /// .US30Cash), settlement and style tails (-C, .cash, _spot, BTC.f), quote currencies for things
        /// that naturally settle in dollars (US30USD, GOLD_), and name words where nothing else changes
        /// (Gold, USOil). Alias spellings are folded to one key so every name for an instrument acts as
        /// one. Numbers stay as tail, US500 and US100 aren't aliases.</summary>
        public static string BaseAssetOf(string symbol)
        {
            // Leading host prefixes go first, so "#US30Cash" becomes "US30Cash" before any
            // cutting.
            var s = symbol.Trim().TrimStart('#', '.', '_', '!');
            // Everything from the first separator on is a tail: "XAUUSD.r" becomes "XAUUSD". A
            // separator at position 0 is left in place.
            var cut = s.IndexOfAny(new[] { '.', '#', '_', '-', '+', '!', ' ' });
            if (cut > 0) s = s[..cut];
            // Alias keys are all uppercase, so every lookup uses the uppercased name.
            var key = s.ToUpperInvariant();
            if (Aliases.TryGetValue(key, out var known)) return known;
            // First matching tail wins. "US30CASH" keeps 4 letters after removing "CASH" and maps
            // to "US30". "PRO" alone keeps 0 and is not stripped.
            foreach (var tail in Tails)
                if (key.Length - tail.Length >= 3 && key.EndsWith(tail, StringComparison.Ordinal))
                    return Canonical(key[..^tail.Length]);
            // A trailing lowercase run is a broker's style suffix, not part of the ticker.
            var up = s.Length;
            while (up > 0 && char.IsLower(s[up - 1])) up--;
            // "EURUSDm" drops the trailing "m" to give "EURUSD". A name with no uppercase letter
            // left, or fewer than 3 letters, is kept whole.
            if (up >= 3 && up < s.Length && s[..up].Any(char.IsUpper)) key = s[..up].ToUpperInvariant();
            // Seven- or eight-letter USDT pairs drop the T, so BTCUSDT reads as BTCUSD.
            if (key.Length is >= 7 and <= 8 && key.EndsWith("USDT", StringComparison.Ordinal)) key = key[..^1];
            // Unknown names come back as their cleaned uppercase key, so "SOLUSDT" ends as
            // "SOLUSD".
            return Canonical(key);
        }

        // Contract-style suffixes, stripped when at least three letters remain.
        private static readonly string[] Tails = { "CASH", "SPOT", "ECN", "PRO", "RAW", "STD", "MICRO", "MINI" };

        // One per instrument, the canonical spelling first.
        private static readonly string[][] Families =
        {
            new[] { "XAUUSD", "GOLD", "XAUUSD247", "GOLDSPOT" },
            new[] { "XAGUSD", "SILVER", "SILVERSPOT" },
            new[] { "XPTUSD", "PLATINUM" },
            new[] { "XPDUSD", "PALLADIUM" },
            new[] { "US30", "DJ30", "WS30", "DJI30", "DJI", "DOW30", "USA30", "WALLST30", "DJIA" },
            new[] { "US100", "NAS100", "USTEC", "NDX100", "NQ100", "USTECH", "USTECH100", "NASDAQ100", "NASDAQ", "NSDQ100", "NDX", "USA100" },
            new[] { "US500", "SPX500", "SP500", "SPX", "USA500", "SPX500CFD", "ES500" },
            new[] { "US2000", "RUSSELL2000", "RUSSEL2000", "RTY", "US2K", "USSC2000" },
            new[] { "DE40", "GER40", "GER30", "DAX40", "DAX30", "DE30", "DAX", "GERMANY40", "GER" },
            new[] { "UK100", "FTSE100", "FTSE", "UKX" },
            new[] { "JP225", "JPN225", "JAP225", "NIKKEI225", "NIKKEI", "NI225", "JPN" },
            new[] { "FRA40", "FR40", "CAC40", "CAC", "F40", "FRANCE40" },
            new[] { "EU50", "EUSTX50", "STX50", "ESTX50", "EUSTOXX50", "EURO50", "SX5E", "EUR50", "EUROSTOXX50" },
            new[] { "AUS200", "AU200", "ASX200", "SPI200", "AUS" },
            new[] { "HK50", "HSI", "HK33", "HSI50", "HONGKONG50" },
            new[] { "CN50", "CHINA50", "CHINAA50", "CHN50", "A50" },
            new[] { "ES35", "ESP35", "SPA35", "IBEX35" },
            new[] { "SWI20", "SMI20", "CH20", "SUI20", "SWISS20" },
            new[] { "NL25", "NTH25", "NED25", "AEX25", "NETH25" },
            new[] { "USOIL", "WTI", "XTIUSD", "USOUSD", "OIL", "CRUDE", "WTICRUDE", "USCRUDE", "CRUDEOIL" },
            new[] { "UKOIL", "BRENT", "XBRUSD", "UKOUSD", "BRENTCRUDE" },
            new[] { "NATGAS", "NGAS", "XNGUSD", "NATURALGAS" },
            new[] { "BTCUSD", "BITCOIN", "BTCUSDT", "XBTUSD", "BTC" },
            new[] { "ETHUSD", "ETHEREUM", "ETHUSDT", "ETH" },
            new[] { "DXY", "USDX", "USDINDEX" },
        };

        /// <summary>
        /// Built from Families, which must stay declared above it because static initialisers run
        /// in text order. A name listed in two families makes ToDictionary throw when the class
        /// first loads.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases =
            Families.SelectMany(f => f.Select(n => (n, canon: f[0]))).ToDictionary(x => x.n, x => x.canon);

        /// <summary>The canonical spelling of a known alias, otherwise the name itself.</summary>
        private static string Canonical(string name) => Aliases.TryGetValue(name, out var c) ? c : name;
    }

    /// <summary>
    /// Frozen brushes, shared by every panel.
    /// </summary>
    public static class Palette
    {
        // Visual system: cool blue-green accent, slate surface, violet reserved for prop firms, green and
        // red earned by P/L, green only for a live account.
        public static readonly System.Windows.Media.SolidColorBrush Fg = B("#E7F4F8");       // Primary text, cool white
        public static readonly System.Windows.Media.SolidColorBrush Muted = B("#8CA9B5"); // Secondary
        public static readonly System.Windows.Media.SolidColorBrush Dim = B("#5E7C88");      // Muted
        public static readonly System.Windows.Media.SolidColorBrush Green = B("#4ADE80");    // Profit and buy
        public static readonly System.Windows.Media.SolidColorBrush Red = B("#FB7185");      // Loss, danger and sell
        public static readonly System.Windows.Media.SolidColorBrush Amber = B("#FBBF24");    // Warning (softer orange)
        public static readonly System.Windows.Media.SolidColorBrush Accent = B("#22D3EE");   // Links and focus, cyan

        /// <summary>
        /// The translucent-on-slate fills are given as opaque colours.
        /// </summary>
        public static readonly System.Windows.Media.SolidColorBrush BuyBg = B("#0D3A2C");   // Green fill, translucent-on-slate
        public static readonly System.Windows.Media.SolidColorBrush Track = B("#1C3A47");    // Capacity track, distinct from card and divider
        public static readonly System.Windows.Media.SolidColorBrush SellBg = B("#3D1520");  // Red fill, translucent-on-slate
        public static readonly System.Windows.Media.SolidColorBrush Target = B("#67E8F9");  // Threshold line on bars. Not Accent, and darker would confuse it with the bar's fill
        public static readonly System.Windows.Media.SolidColorBrush PropFg = B("#DDD0FF");   // Prop pill text, light violet
        public static readonly System.Windows.Media.SolidColorBrush PropBg = B("#2A1D52");  // Prop pill fill, deep violet
        public static readonly System.Windows.Media.SolidColorBrush PropEdge = B("#7C5CE0"); // Prop pill border, solid violet
        public static readonly System.Windows.Media.SolidColorBrush LiveEdge = B("#1F7A4F"); // Live pill border, green deep mint
        public static readonly System.Windows.Media.SolidColorBrush DemoFg = B("#9DB0BD");   // Demo pill text, light cool grey
        public static readonly System.Windows.Media.SolidColorBrush DemoBg = B("#17252D");  // Demo pill fill, deep slate
        public static readonly System.Windows.Media.SolidColorBrush DemoEdge = B("#3A505C"); // Demo pill border, muted cool grey
        public static readonly System.Windows.Media.Brush PropStripe = Vertical("#C4B5FD", "#6D28D9");
        public static readonly System.Windows.Media.Brush LiveStripe = Vertical("#86EFAC", "#15803D");
        public static readonly System.Windows.Media.Brush DemoStripe = B("#475B66");
        public static readonly System.Windows.Media.Brush PropTint = Across("#2E8B5CF6");  // Prop tint, low violet alpha
        public static readonly System.Windows.Media.Brush LiveTint = Across("#1C22C55E");  // Live tint, subtle green

        /// <summary>
        /// Freezing makes a brush read-only, which lets the shared static instances be used from
        /// any thread.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush B(string hex)
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze(); return b;
        }

        /// <summary>
        /// At angle 90 the gradient runs from top to bottom.
        /// </summary>
        private static System.Windows.Media.Brush Vertical(string top, string bottom)
        {
            var b = new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(top), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bottom), 90);
            b.Freeze(); return b;
        }

        /// <summary>Horizontal gradient on an ARGB palette color, faded to transparent at its end.</summary>
        private static System.Windows.Media.Brush Across(string argb)
        {
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(argb);
            // Angle 0 runs left to right, fading to the same RGB at zero alpha.
            var b = new System.Windows.Media.LinearGradientBrush(c, System.Windows.Media.Color.FromArgb(0, c.R, c.G, c.B), 0);
            b.Freeze(); return b;
        }

        /// <summary>
        /// For colours given as text at run time. Text that fails to parse gives Amber rather than
        /// throwing.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush FromHex(string hex)
        {
            try
            {
                var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                b.Freeze();
                return b;
            }
            catch (FormatException) { return Amber; }
        }

        /// <summary>
        /// Zero gets the normal text colour, neither green nor red.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Pl(double v) => v > 0 ? Green : v < 0 ? Red : Fg;

        /// <summary>Green below 70%, amber below 90%, red from there on.</summary>
        public static System.Windows.Media.SolidColorBrush Usage(double frac) =>
            frac < Rules.WarnAt ? Green : frac < Rules.DangerAt ? Amber : Red;
    }
}
