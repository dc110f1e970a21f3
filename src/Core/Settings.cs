/*
 * Keeps every setting in one in-memory JsonObject that the constructor fills from the roaming
 * settings file, laid over a few built-in defaults. Each setter changes that object and then
 * rewrites the whole file through Save, so there is no batching and no explicit save call.
 * Per-trade rules (break-even, stop move, trailing, hidden) live in sub-objects keyed
 * "account|ticket", and TicketsOf recovers the ticket numbers from those keys. Sub-objects are
 * created the first time they are read, while "accounts", "ignored_brokers" and "defaults" are
 * repaired in the constructor so later code can cast them without checks.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MT5TradeManager.Core;

public sealed class Settings
{
    public static readonly string Path = System.IO.Path.Combine(AppPaths.Roaming, "settings.json");
    private static readonly JsonSerializerOptions SaveOpts = new(Snapshot.Json) { WriteIndented = true };                   // settings.json
    /// <summary>
    /// Used only by SetAccount, so unset AccountLimits properties leave no key in the file and
    /// later read back as null, which lets Effective fall back to the global defaults.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOpts = new(Snapshot.Json) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }; // profil akun tanpa field null

    /// <summary>
    /// Loaded keys replace these entries, so a file that stores "sound": false wins over the true
    /// given here.
    /// </summary>
    private readonly JsonObject data = new()
    {
        ["accounts"] = new JsonObject(),       // akun: key -> AccountLimits
        ["sound"] = true,
        ["toast"] = true,
    };

    /// <summary>
    /// Set when the settings file exists but couldn't be read (locked or access denied), so Save
    /// leaves it as it is instead of overwriting it with the defaults.
    /// </summary>
    private readonly bool unread;

    public Settings()
    {
        try
        {
            // A JsonNode can have only one parent, so each value is detached from the parsed
            // object before it moves into data. ToList copies the pairs first because the loop
            // changes the collection. A missing, unreadable or unparsable file leaves the defaults
            // in place.
            if (File.Exists(Path) && JsonNode.Parse(File.ReadAllText(Path)) is JsonObject loaded)
                foreach (var kv in loaded.ToList()) { loaded.Remove(kv.Key); data[kv.Key] = kv.Value; }
        }
        catch (Exception e) { unread = e is IOException or UnauthorizedAccessException; }
        // These repairs run even after a failed load; the "!" and casts in later members depend on
        // these three nodes having the right type.
        if (data["accounts"] is not JsonObject) data["accounts"] = new JsonObject();
        if (data["ignored_brokers"] is not JsonArray) data["ignored_brokers"] = new JsonArray();
        if (data["defaults"] is not JsonObject) data["defaults"] = new JsonObject();
    }

    // --- notifikasi ---
    public bool Sound
    {
        get => (bool?)data["sound"] ?? true;
        set { data["sound"] = value; Save(); }
    }
    public bool Toast
    {
        get => (bool?)data["toast"] ?? true;
        set { data["toast"] = value; Save(); }
    }

    /// <summary>Sinkron jurnal; mati secara default.</summary>
    public bool JournalSync
    {
        get => Flag("journal_sync", false);
        set => SetFlag("journal_sync", value);
    }

    /// <summary>Pendukung order MT5; aktif secara default.</summary>
    public bool OrderFormHelper
    {
        get => Flag("order_form_helper", true);
        set => SetFlag("order_form_helper", value);
    }

    /// <summary>Banner berita high-impact; bisa dimatikan.</summary>
    public bool NewsBanner
    {
        get => Flag("news_banner", true);
        set => SetFlag("news_banner", value);
    }

    public bool ConfirmBreakEven
    {
        get => Flag("confirm_break_even", true);
        set => SetFlag("confirm_break_even", value);
    }

    /// <summary>Sematkan jendela di atas semua jendela (WPF Topmost).</summary>
    public bool AlwaysOnTop
    {
        get => Flag("always_on_top", false);
        set => SetFlag("always_on_top", value);
    }

    // --- lisensi ---
    public DateTime? AccessCheckedAt
    {
        // Reads the round-trip "o" text written by the setter, keeps its DateTimeKind and returns
        // it as UTC; an absent or unparsable value gives null.
        get { try { return DateTime.TryParse((string?)data["access_checked_at"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt.ToUniversalTime() : null; } catch (Exception) { return null; } }
        set { data["access_checked_at"] = value?.ToUniversalTime().ToString("o"); Save(); }
    }

    /// <summary>Masih dalam grace 72 jam sejak verifikasi sukses terakhir?</summary>
    public bool OfflineGraceOk
    {
        get
        {
            // Example: last check at 10:00 UTC and now 13:00 gives 3 h elapsed, under 72 h, so the
            // result is true. If the clock reads 09:50, elapsed is negative, still under 72 h, but
            // 09:50 is before 09:55, so the result is false; 09:57 would pass.
            if (AccessCheckedAt is { } last)
            {
                var elapsed = DateTime.UtcNow - last;
                if (elapsed < TimeSpan.FromHours(Settings.OfflineGraceHours))
                    return DateTime.UtcNow >= last.AddMinutes(-5); // reject clock mundur > 5 mnt
            }
            // No recorded check, or one 72 hours old or older, always fails.
            return false;
        }
    }

    /// <summary>Email terakhir yang login sukses — prefill.</summary>
    public string? LastEmail
    {
        get { try { return (string?)data["last_email"]; } catch (Exception) { return null; } }
        set { data["last_email"] = value; Save(); }
    }

    private bool Flag(string key, bool fallback)
    {
        // The catch returns the fallback when the stored value exists but is not a boolean.
        try { return (bool?)data[key] ?? fallback; } catch (Exception) { return fallback; }
    }

    private void SetFlag(string key, bool value)
    {
        data[key] = value;
        Save();
    }

    // Jalur terminal yang dideteksi otomatis — diingat agar "Hapus" bertahan & bisa dikembalikan.
    public List<string> TerminalsAdded { get => Paths("terminals_added"); set => SetPaths("terminals_added", value); }
    public List<string> TerminalsRemoved { get => Paths("terminals_removed"); set => SetPaths("terminals_removed", value); }
    public List<string> TerminalsIgnored { get => Paths("terminals_ignored"); set => SetPaths("terminals_ignored", value); }
    public List<string> TerminalsSeen { get => Paths("terminals_seen"); set => SetPaths("terminals_seen", value); }
    public List<string> TradeAccounts { get => Paths("trade_accounts"); set => SetPaths("trade_accounts", value); }

    /// <summary>
    /// A missing or wrongly typed "be_at" is replaced with an empty object; the assignment
    /// expression hands back that same new node.
    /// </summary>
    private JsonObject BeAtNode => data["be_at"] as JsonObject ?? (JsonObject)(data["be_at"] = new JsonObject());

    /// <summary>Harga trigger break-even buat tiket ini (null = belum di-BE).</summary>
    public double? BeAt(string account, long ticket) =>
        (double?)BeAtNode[$"{account}|{ticket}"];

    /// <summary>
    /// A null price deletes the entry. When there was nothing to delete, the method returns early
    /// so the file is not rewritten.
    /// </summary>
    public void SetBeAt(string account, long ticket, double? price)
    {
        var key = $"{account}|{ticket}";
        if (price is null) { if (!BeAtNode.Remove(key)) return; }
        else BeAtNode[key] = price.Value;
        Save();
    }

    /// <summary>Tiket yang sudah di-BE buat akun ini.</summary>
    public List<long> BeAtTickets(string account) =>
        BeAtNode.Select(kv => kv.Key)
            .Where(k => k.StartsWith(account + "|", StringComparison.Ordinal))
            .Select(k => long.TryParse(k[(account.Length + 1)..], out var t) ? t : 0L)
            .Where(t => t != 0L).ToList();

    // --- SL-at: SL posisi harus tembus X → SL ditarik ke Y (geser-manual otomatis) ---
    private JsonObject SlAtNode => data["sl_at"] as JsonObject ?? (JsonObject)(data["sl_at"] = new JsonObject());

    /// <summary>
    /// Returns null unless both trigger and sl are stored and greater than zero; a missing "up"
    /// reads as true. Example: {trigger: 1.1, sl: 1.09} gives (1.1, 1.09, true).
    /// </summary>
    public (double Trigger, double Sl, bool Up)? SlAt(string account, long ticket) =>
        SlAtNode[$"{account}|{ticket}"] is JsonObject o && (double?)o["trigger"] is > 0 and var tg && (double?)o["sl"] is > 0 and var sl
            ? (tg, sl, (bool?)o["up"] ?? true) : null;

    public void SetSlAt(string account, long ticket, (double Trigger, double Sl, bool Up)? rule)
    {
        var key = $"{account}|{ticket}";
        if (rule is null) { if (!SlAtNode.Remove(key)) return; }
        else SlAtNode[key] = new JsonObject { ["trigger"] = rule.Value.Trigger, ["sl"] = rule.Value.Sl, ["up"] = rule.Value.Up };
        Save();
    }

    /// <summary>
    /// Uses the same key scheme as BeAtTickets, so it lists every ticket that has a stop-move rule
    /// for this account.
    /// </summary>
    public List<long> SlAtTickets(string account) => TicketsOf(SlAtNode, account);

    // --- trailing SL: SL ngikutin harga dg jarak X pts ---
    private JsonObject TrailNode => data["trail"] as JsonObject ?? (JsonObject)(data["trail"] = new JsonObject());

    /// <summary>(jarak pts, harga-mulai) trailing aktif tiket ini, atau null.</summary>
    public (double Dist, double Start)? Trail(string account, long ticket) =>
        TrailNode[$"{account}|{ticket}"] is JsonObject o && (double?)o["dist"] is > 0 and var d
            ? (d, (double?)o["start"] ?? d) : null;

    /// <summary>
    /// Start is always written, although the reader falls back to the distance when "start" is
    /// absent.
    /// </summary>
    public void SetTrail(string account, long ticket, (double Dist, double Start)? trail)
    {
        var key = $"{account}|{ticket}";
        if (trail is null) { if (!TrailNode.Remove(key)) return; }
        else TrailNode[key] = new JsonObject { ["dist"] = trail.Value.Dist, ["start"] = trail.Value.Start };
        Save();
    }

    public List<long> TrailTickets(string account) => TicketsOf(TrailNode, account);

    /// <summary>
    /// The "|" in the prefix keeps account "12" from matching keys of account "123". Example:
    /// "12|555" gives 555; a suffix that does not parse, or that parses to 0, is dropped.
    /// </summary>
    private static List<long> TicketsOf(JsonObject node, string account) =>
        node.Select(kv => kv.Key)
            .Where(k => k.StartsWith(account + "|", StringComparison.Ordinal))
            .Select(k => long.TryParse(k[(account.Length + 1)..], out var t) ? t : 0L)
            .Where(t => t != 0L).ToList();

    // --- peringatan aset: teks + warna per (akun, aset/symbol) — persisten ---
    private JsonObject WarnNode => data["asset_warn"] as JsonObject ?? (JsonObject)(data["asset_warn"] = new JsonObject());

    /// <summary>
    /// Returns a new list, so changing it does not touch the file. A missing color becomes
    /// "#FBBF24", and entries without text are left out.
    /// </summary>
    public List<(string Text, string Color)> Warnings(string account, string asset)
    {
        if (WarnNode[account + "|" + asset] is not JsonArray arr) return [];
        return arr.OfType<JsonObject>().Select(o => ((string?)o["text"] ?? "", (string?)o["color"] ?? "#FBBF24"))
                  .Where(w => w.Item1 != "").ToList();
    }

    public const int WarningMax = 100;

    /// <summary>
    /// Duplicates are allowed. Example: a 130-character note is trimmed, then cut to its first 100
    /// characters and appended after any existing warnings for that account and asset.
    /// </summary>
    public void AddWarning(string account, string asset, string text, string color)
    {
        text = text.Trim();
        if (text == "") return;
        if (text.Length > WarningMax) text = text[..WarningMax];      // cap di settings.json juga
        var key = account + "|" + asset;
        var arr = WarnNode[key] as JsonArray ?? (JsonArray)(WarnNode[key] = new JsonArray());
        arr.Add(new JsonObject { ["text"] = text, ["color"] = color });
        Save();
    }

    /// <summary>
    /// The index counts entries in the stored array. It lines up with the Warnings list as long as
    /// no stored entry has empty text. An out-of-range index changes nothing and skips the save;
    /// removing the last warning deletes the key.
    /// </summary>
    public void RemoveWarning(string account, string asset, int index)
    {
        var key = account + "|" + asset;
        if (WarnNode[key] is not JsonArray arr || index < 0 || index >= arr.Count) return;
        arr.RemoveAt(index);
        if (arr.Count == 0) WarnNode.Remove(key);
        Save();
    }

    // --- sembunyikan trade per tiket — persisten ---
    private JsonObject HiddenTradeNode => data["hide_trade"] as JsonObject ?? (JsonObject)(data["hide_trade"] = new JsonObject());

    /// <summary>
    /// Only the presence of the key matters; the stored value is always true.
    /// </summary>
    public bool TradeHidden(string account, long ticket) => HiddenTradeNode.ContainsKey($"{account}|{ticket}");

    public void SetTradeHidden(string account, long ticket, bool hide)
    {
        var key = $"{account}|{ticket}";
        // Asking for the state that is already set returns before any write.
        if (hide == HiddenTradeNode.ContainsKey(key)) return;
        if (hide) HiddenTradeNode[key] = true; else HiddenTradeNode.Remove(key);
        Save();
    }

    public List<long> HiddenTradeTickets(string account) => TicketsOf(HiddenTradeNode, account);

    // --- keranjang: target/stop basket per key — persisten ---
    private JsonObject BasketNode => data["basket"] as JsonObject ?? (JsonObject)(data["basket"] = new JsonObject());

    /// <summary>
    /// Values that are zero or negative read as null, and the whole result is null when neither is
    /// positive. Example: target 50 with stop 0 gives (50, null).
    /// </summary>
    public (double? Target, double? Stop)? Basket(string key) =>
        BasketNode[key] is JsonObject o && ((double?)o["target"] is > 0 || (double?)o["stop"] is > 0)
            ? ((double?)o["target"] is > 0 ? (double?)o["target"] : null,
               (double?)o["stop"] is > 0 ? (double?)o["stop"] : null) : null;

    public void SetBasket(string key, double? target, double? stop)
    {
        // Two non-positive or null values delete the basket; otherwise only the positive ones are
        // stored and the other is written as null.
        if (target is not > 0 && stop is not > 0) { if (!BasketNode.Remove(key)) return; }
        else BasketNode[key] = new JsonObject { ["target"] = target is > 0 ? target : null, ["stop"] = stop is > 0 ? stop : null };
        Save();
    }

    public List<string> BasketKeys() => BasketNode.Select(kv => kv.Key).ToList();

    // --- posisi terakhir jendela order (persisten) ---
    public string TradeForm
    {
        // An empty string means no window position has been saved.
        get => (string?)data["trade_form"] ?? "";
        set { data["trade_form"] = value; Save(); }
    }

    /// <summary>
    /// Each call builds a fresh list, and non-string entries are skipped. Callers must assign a
    /// changed list back through the property setter for it to persist.
    /// </summary>
    private List<string> Paths(string key)
    {
        try
        {
            return (data[key] as JsonArray)?.Select(n => (string?)n).OfType<string>().ToList() ?? [];
        }
        catch (Exception) { return []; }
    }

    private void SetPaths(string key, List<string> paths)
    {
        // Duplicates are removed without regard to case, and the first spelling is kept. Example:
        // ["C:\A", "c:\a"] is stored as ["C:\A"].
        data[key] = new JsonArray(paths.Distinct(StringComparer.OrdinalIgnoreCase).Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());
        Save();
    }

    // --- default persen ---
    public double DefaultDailyPct
    {
        // Falls back to 4.0 (and max to 8.0) when the key is absent. The constructor makes sure
        // "defaults" is an object.
        get => (double?)data["defaults"]!["daily_pct"] ?? Rules.DefaultDailyPct;
        set { data["defaults"]!["daily_pct"] = value; Save(); }
    }
    public double DefaultMaxPct
    {
        get => (double?)data["defaults"]!["max_pct"] ?? Rules.DefaultMaxPct;
        set { data["defaults"]!["max_pct"] = value; Save(); }
    }

    // --- per akun ---
    public AccountLimits Account(string key)
    {
        // Returns a new object when the account has no entry or the entry fails to deserialize;
        // changes only persist through SetAccount.
        if (data["accounts"]![key] is JsonObject node)
            try { return node.Deserialize<AccountLimits>(Snapshot.Json) ?? new AccountLimits(); }
            catch (Exception) { } // abaikan, non-fatal
        return new AccountLimits();
    }

    public void SetAccount(string key, AccountLimits limits)
    {
        // Replaces the whole entry for this account; keys not present on the new limits are
        // dropped.
        data["accounts"]![key] = JsonSerializer.SerializeToNode(limits, WriteOpts);
        Save();
    }

    /// <summary>Hapus override persen harian/maks per akun (kembali ke default).</summary>
    public void ClearPercentOverrides()
    {
        // Once these keys are gone, Effective uses DefaultDailyPct and DefaultMaxPct for every
        // account. The method saves even when no entry changed.
        foreach (var kv in data["accounts"]!.AsObject().ToList())
            if (kv.Value is JsonObject node) { node.Remove("daily_pct"); node.Remove("max_pct"); }
        Save();
    }

    public void ClearResetOverrides()
    {
        foreach (var kv in data["accounts"]!.AsObject().ToList())
            if (kv.Value is JsonObject node) { node.Remove("reset_hour"); node.Remove("reset_zone"); }
        Save();
    }

    /// <summary>Resolve default: per akun → default → preset broker (dasar persen + reset).</summary>
    public EffectiveLimits Effective(Snapshot s)
    {
        // A reset hour of 0 with no zone is treated as not custom. Example: hour 17 with no zone
        // gives ResetTime(17, "server", "Custom"), while hour 0 with no zone uses
        // FirmPresets.For(s.Company).
        var a = Account(s.Key);
        var zoneCustom = a.ResetZone is not null ||
                         (a.ResetHour is not null && (a.ResetHour ?? 0) > 0); // reset per-akun
        var reset = !zoneCustom ? FirmPresets.For(s.Company)
                                : new ResetTime(a.ResetHour ?? 0, a.ResetZone ?? "server", "Custom");
        // Unset fields fall back to the defaults, or to "size" and "static" for the basis and the
        // type.
        return new EffectiveLimits(
            a.Size,
            a.DailyPct ?? DefaultDailyPct,
            a.DailyBasis ?? "size",
            a.MaxPct ?? DefaultMaxPct,
            a.MaxType ?? "static",
            reset,
            zoneCustom,
            a.RiskUsd);
    }

    /// <summary>
    /// Matching is exact and case-sensitive; a null company is never ignored.
    /// </summary>
    public bool IsIgnored(string company) =>
        company is not null && ((JsonArray)data["ignored_brokers"]!).Any(n => (string?)n == company);

    public void SetIgnored(string company, bool ignored)
    {
        var arr = (JsonArray)data["ignored_brokers"]!;
        var existing = arr.FirstOrDefault(n => (string?)n == company);
        // The add is skipped when the name is already listed, so the array holds no duplicates.
        // The method saves whether or not anything changed.
        if (ignored && existing is null) arr.Add(JsonValue.Create(company));
        if (!ignored && existing is not null) arr.Remove(existing);
        Save();
    }

    private void Save()
    {
        if (unread) return;
        try
        {
            // The whole document is rewritten with indentation, through a temporary file and a
            // move, so an interrupted write never leaves a cut-off file. Only IOException is
            // caught, and the in-memory change stays in place even when the write fails.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path + ".tmp", data.ToJsonString(SaveOpts));
            File.Move(Path + ".tmp", Path, true);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// The window checked by OfflineGraceOk, counted from the last successful check stored in
    /// AccessCheckedAt.
    /// </summary>
    public const int OfflineGraceHours = 72;
    public const string AllAccounts = "all";
}
