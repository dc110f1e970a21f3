/*
 * Keeps a user-edited list of instrument groups, each linking the symbols different brokers use
 * for it, and persists it as indented JSON in a settings file. Every lookup reads one immutable
 * snapshot of dictionaries built from that list, which `Replace` swaps out whole and saves. Keys
 * are trimmed and upper-cased, so matching ignores case and surrounding spaces. Queries fall back
 * from an exact broker and symbol match, to the symbol alone, to its base asset.
 */
using System.IO;
using System.Text.Json;

namespace MT5TradeManager.Core;

public static class SymbolGroups
{
    private static readonly string FilePath =
        Path.Combine(AppPaths.Roaming, "symbol_groups.json");

    /// <summary>
    /// Starts from the `Snapshot.Json` options and adds indentation for the saved file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(Snapshot.Json) { WriteIndented = true };

    /// <summary>
    /// The whole snapshot is replaced by a reference swap, and readers copy it to a local first, so
    /// one call never mixes old and new dictionaries.
    /// </summary>
    private static volatile Lookup lookup = Build([]);

    /// <summary>
    /// A missing file, unreadable JSON or a null result leaves the empty snapshot in place, and
    /// errors are swallowed.
    /// </summary>
    static SymbolGroups()
    {
        try
        {
            if (File.Exists(FilePath))
                if (JsonSerializer.Deserialize<List<SymbolGroup>>(File.ReadAllText(FilePath), Json) is { } list)
                    lookup = Build(list);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds new group and symbol objects, so editing the returned list doesn't change the live
    /// lookup until it is passed to `Replace`.
    /// </summary>
    public static List<SymbolGroup> All => lookup.Groups.Select(g => new SymbolGroup
    {
        Primary = new BrokerSymbol { Broker = g.Primary.Broker, Symbol = g.Primary.Symbol },
        Secondaries = g.Secondaries.Select(s => new BrokerSymbol { Broker = s.Broker, Symbol = s.Symbol }).ToList(),
    }).ToList();

    /// <summary>False when the groups couldn't be written: they apply for this run only.</summary>
    public static bool Replace(List<SymbolGroup> list)
    {
        // The new groups take effect before saving, so they stay in use for this run even if the
        // write fails.
        lookup = Build(list);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temporary file and then moving it over the old one means the settings
            // file is only replaced by a complete write.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(list, Json));
            File.Move(FilePath + ".tmp", FilePath, true);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// For example, " eurusd " becomes "EURUSD".
    /// </summary>
    private static string K(string s) => s.Trim().ToUpperInvariant();

    /// <summary>Primary (canonical) symbol for a symbol/broker pair. Without a broker, the
    /// symbol alone is looked up.</summary>
    public static string? PrimaryOf(string symbol, string? broker)
    {
        var l = lookup;
        if (l.Groups.Count == 0) return null; // empty lookup: no mapping, skip normalization
        // With a broker given, only that broker's own entry matches, with no fallback to the
        // symbol alone.
        if (broker != null)
            return l.ByBroker.TryGetValue((K(broker), K(symbol)), out var p) ? p : null;
        return l.BySymbol.TryGetValue(K(symbol), out var same) ? same : null;
    }

    /// <summary>Stable cross-broker grouping key: the primary symbol, else the base asset.</summary>
    public static string? GroupOf(string symbol, string? broker)
        => PrimaryOf(symbol, broker) ?? GroupOfBase(TradeGroup.BaseAssetOf(symbol));

    /// <summary>Group for a base asset without broker-specific knowledge.</summary>
    public static string? GroupOfBase(string baseAsset)
    {
        var l = lookup;
        if (l.Groups.Count == 0) return null;
        return l.ByBase.TryGetValue(K(baseAsset), out var g) ? g : null;
    }

    /// <summary>The exact symbol a group's member has on that broker.</summary>
    public static string? SymbolFor(string group, string? broker)
    {
        if (broker == null) return null;
        var g = lookup.Groups.FirstOrDefault(x => K(x.Name) == K(group));
        // Picks the first member on that broker with a non-blank symbol.
        return g?.Members.FirstOrDefault(m => K(m.Broker) == K(broker) && m.Symbol.Trim() != "")?.Symbol.Trim();
    }

    /// <summary>Every way the brokers spell this instrument (the symbol itself first), deduplicated.</summary>
    public static List<string> NamesOf(string symbol, string? broker)
    {
        // `Distinct` keeps the first occurrence, so the caller's own spelling stays first even
        // when a member differs only in case.
        var names = new List<string> { symbol.Trim() };
        if (GroupOf(symbol, broker) is { } grp
            && lookup.Groups.FirstOrDefault(g => K(g.Name) == K(grp)) is { } g)
            names.AddRange(g.Members.Select(m => m.Symbol.Trim()).Where(s => s != ""));
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>For each group, its exact symbol on the from-broker and on the to-broker.</summary>
    public static List<(string Primary, string FromSymbol, string ToSymbol)> Pairs(string? fromBroker, string? toBroker)
    {
        if (fromBroker == null || toBroker == null) return [];
        return lookup.Groups
            .Where(g => g.Name != "")
            .Select(g => (Primary: g.Name, From: SymbolFor(g.Name, fromBroker), To: SymbolFor(g.Name, toBroker)))
            .Where(p => p.From != null && p.To != null)
            .Select(p => (p.Primary, p.From!, p.To!))
            .ToList();
    }

    private static Lookup Build(List<SymbolGroup> groups)
    {
        var byBroker = new Dictionary<(string, string), string>();
        var bySymbol = new Dictionary<string, string>();
        var byBase = new Dictionary<string, string>();
        // `TryAdd` lets the earlier group keep a duplicate key: if two groups both list "EURUSD",
        // `BySymbol` maps it to the first. Groups with an empty name are skipped.
        foreach (var g in groups.Where(g => g.Name != ""))
        {
            // The group name's base asset is registered before its members' base assets, so it
            // wins any clash within the group.
            byBase.TryAdd(K(TradeGroup.BaseAssetOf(g.Name)), g.Name);
            foreach (var m in g.Members.Where(m => m.Symbol.Trim() != "" && m.Broker.Trim() != ""))
            {
                byBroker.TryAdd((K(m.Broker), K(m.Symbol)), g.Name);
                bySymbol.TryAdd(K(m.Symbol), g.Name);
                byBase.TryAdd(K(TradeGroup.BaseAssetOf(m.Symbol)), g.Name);
            }
        }
        return new Lookup(byBroker, bySymbol, byBase, groups);
    }

    private sealed record Lookup(
        Dictionary<(string, string), string> ByBroker,
        Dictionary<string, string> BySymbol,
        Dictionary<string, string> ByBase,
        List<SymbolGroup> Groups);
}

public enum AccountKind { Prop, Live, Demo }

public static class Rules
{
    /// <summary>
    /// Fractions, where `WarnAt` sits below `DangerAt`.
    /// </summary>
    public const double WarnAt = 0.70;
    public const double DangerAt = 0.90;
    public const int VisibleTrades = 3;
    public const double DefaultDailyPct = 4.0;
    public const double DefaultMaxPct = 8.0;
    public const double RiskPerTradePct = 0.8;
}
