/*
 * Holds the trade-copy rules and keeps them in one JSON file. CopyRule carries one rule's
 * settings. It resolves the lot mode and value for a symbol through its per-asset overrides,
 * builds the one-line summaries shown for the rule, and parses its typed symbol lists and symbol
 * map, reducing each symbol to a broker-neutral root with Core. CopierStore loads every rule once
 * when it is constructed and keeps them in memory. It rewrites the whole file after each change
 * made through it, so a rule changed in place is only saved by a later Put or Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MT5TradeManager.Core;

/// <summary>A copy rule: trades opened on the source account are opened on the receiver too.</summary>
public sealed class CopyRule
{
    /// <summary>
    /// Ten hex characters taken from a GUID in "N" format; Put and Remove find rules by this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public bool Enabled { get; set; } = true;
    public string Source { get; set; } = "";
    public string Receiver { get; set; } = "";
    /// <summary>Display names of the source and receiver accounts.</summary>
    public string SourceName { get; set; } = "";
    public string ReceiverName { get; set; } = "";
    // "same" | "multiplier" | "fixed" | "balance" | "equity" | "risk_pct" | "risk_usd"
    public string LotMode { get; set; } = "multiplier";
    public double LotValue { get; set; } = 1;
    /// <summary>Per-asset lot overrides: a symbol uses the first rule of the same asset,
    /// otherwise the rule's own lot mode and value.</summary>
    public List<AssetRule> AssetRules { get; set; } = new();
    /// <summary>
    /// The symbol's asset is looked up with the broker, while each override's asset is looked up
    /// without one. The first override that matches wins, so order in AssetRules decides ties; with
    /// no match the rule's own LotMode and LotValue apply.
    /// </summary>
    public (string Mode, double Value) SizingFor(string symbol, string? broker = null)
    {
        var asset = TradeGroup.AssetOf(symbol, broker);
        var match = AssetRules.FirstOrDefault(a => TradeGroup.AssetOf(a.Asset) == asset);
        return match is null ? (LotMode, LotValue) : (match.LotMode, match.LotValue);
    }
    /// <summary>Always on: the source's SL is always copied and setting this has no effect.</summary>
    public bool CopySl { get => true; set { } }
    public bool CopyTp { get; set; } = true;
    /// <summary>Copy trades that are already open when the rule is turned on or enabled.
    /// Off by default, so switching a rule on only affects trades opened afterwards.</summary>
    public bool CopyExisting { get; set; }
    /// <summary>
    /// OptionsText reads "price" as copying SL/TP at the same price and any other value as copying
    /// them at the same distance.
    /// </summary>
    public string Levels { get; set; } = "price";
    /// <summary>Keep SL and TP up to date on trades already copied under this rule.</summary>
    public bool SyncSlTp { get; set; } = true;
    /// <summary>Close the receiver's copy when the source trade closes.</summary>
    public bool SyncCloses { get; set; } = true;
    /// <summary>Match partial closes by their size; off mirrors the whole close only.</summary>
    public bool PartialCloses { get; set; } = true;
    public string Direction { get; set; } = "both"; // "both" | "buy" | "sell"
    public string Include { get; set; } = ""; // comma-separated symbol list (empty = all)
    public string Exclude { get; set; } = "";
    public string SymbolMap { get; set; } = ""; // "SRC=DST;SRC2=DST2"

    /// <summary>
    /// Each Value equals one of the LotMode strings handled in Sizing; Label and Hint are display
    /// text, and "same" has an empty hint.
    /// </summary>
    public static readonly (string Value, string Label, string Hint)[] LotModes = {
        ("same", "Same lot as source", ""),
        ("multiplier", "Lot multiplier", "Receiver lot = source lot × this number (e.g. 0.5 or 2)."),
        ("fixed", "Fixed lot", "Every copy opens with this lot size."),
        ("balance", "Balance ratio", "Source lot × receiver balance ÷ source balance × this number."),
        ("equity", "Equity ratio", "Source lot × receiver equity ÷ source equity × this number."),
        ("risk_pct", "Risk % of balance", "Lot sized so the stop loss loses this % of the receiver's balance."),
        ("risk_usd", "Fixed $ risk", "Lot sized so the stop loss loses this many dollars."),
    };

    public string SizingText
    {
        get
        {
            // The main mode always comes first, and the asset-rule count is added only when there
            // are overrides. For example, a multiplier rule with two asset rules gives the
            // multiplier text, then "2 asset rules".
            var parts = new[] { Sizing(LotMode, LotValue) }
                .Concat(AssetRules.Count > 0 ? new[] { $"{AssetRules.Count} asset rule{(AssetRules.Count == 1 ? "" : "s")}" } : Array.Empty<string>());
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// An unknown mode string is shown as it stands.
    /// </summary>
    static string Sizing(string mode, double value) => mode switch
    {
        "same" => "Same lot as source",
        "multiplier" => $"Lot × {Fmt.Num(value)}",
        "fixed" => $"Fixed {Fmt.Num(value)} lots",
        "balance" => $"Balance ratio × {Fmt.Num(value)}",
        "equity" => $"Equity ratio × {Fmt.Num(value)}",
        "risk_pct" => $"Risk {Fmt.Num(value)}% per trade",
        "risk_usd" => $"Risk ${Fmt.Num(value)} per trade",
        _ => mode,
    };

    public string OptionsText
    {
        get
        {
            // The first part names which of SL and TP are copied and whether at the same price or
            // the same distance; "synced" is added only when one of them is copied.
            var parts = new List<string> {
                !CopySl && !CopyTp ? "No SL/TP"
                    : $"{(CopySl ? "SL" : "")}{(CopySl && CopyTp ? " + " : "")}{(CopyTp ? "TP" : "")} at same {(Levels == "price" ? "price" : "distance")}",
            };
            if (SyncSlTp && (CopySl || CopyTp)) parts.Add("synced");
            parts.Add(SyncCloses ? (PartialCloses ? "closes + partials" : "closes") : "no closes");
            if (Direction != "both") parts.Add(Direction == "buy" ? "buys only" : "sells only");
            if (Include.Trim() != "") parts.Add("only " + Include.Trim());
            if (Exclude.Trim() != "") parts.Add("not " + Exclude.Trim());
            return string.Join("  ·  ", parts);
        }
    }

    public CopyRule Clone()
    {
        // MemberwiseClone copies each property as it is, so the asset-rule list gets a new List
        // here. Without it, adding or removing an asset rule on the copy would change the
        // original's list.
        var r = (CopyRule)MemberwiseClone();
        r.AssetRules = new List<AssetRule>(AssetRules);
        return r;
    }

    /// <summary>Brokers call the same instrument XAUUSD.a or #XAUUSD — compare the root.</summary>
    public static string Core(string symbol)
        => Regex.Replace(Regex.Split(symbol.ToUpperInvariant().TrimStart('#', '.', '_'), @"[._\-+!]")[0], "[^A-Z0-9]", "");

    /// <summary>One symbol's names across brokers, each as its root and its base asset.</summary>
    public static HashSet<string> CoreNames(string symbol, string? broker)
        => SymbolGroups.NamesOf(symbol, broker).SelectMany(n => new[] { Core(n), TradeGroup.BaseAssetOf(n) }).ToHashSet();

    /// <summary>A typed list of symbols or assets, each as its root and its base asset.</summary>
    public static HashSet<string> SymbolList(string text)
        => Regex.Split(text, @"[\s,;]+").Where(s => s != "").SelectMany(s => new[] { Core(s), TradeGroup.BaseAssetOf(s) }).ToHashSet();

    /// <summary>Explicit overrides, broker-ready names. XAUUSD.a=XAUUSDm,US30=US30.cash;DE40=GER40.cash</summary>
    public Dictionary<string, string> Map()
    {
        var map = new Dictionary<string, string>();
        // Entries may be separated by commas, semicolons or newlines. Each key goes through Core
        // while the value is kept as typed, so "XAUUSD.a=XAUUSDm" maps "XAUUSD" to "XAUUSDm".
        foreach (var part in Regex.Split(SymbolMap, @"[,;\n]+"))
        {
            // The split happens at the first '=' only; entries without text on both sides are
            // skipped, and a later duplicate key overwrites an earlier one.
            var kv = part.Split('=', 2);
            // Core turns "#XAUUSD.a" into "XAUUSD": it upper-cases, trims leading '#', '.' and
            // '_', cuts at the first of . _ - + !, then drops anything not A-Z or 0-9.
            if (kv.Length == 2 && kv[0].Trim() != "" && kv[1].Trim() != "") map[Core(kv[0].Trim())] = kv[1].Trim();
        }
        return map;
    }
}

/// <summary>
/// Owns the in-memory rule list and the Enabled switch, and writes both to copier.json in the
/// roaming app folder.
/// </summary>
public sealed class CopierStore
{
    static readonly string FilePath = Path.Combine(AppPaths.Roaming, "copier.json");
    /// <summary>
    /// Uses the same settings as Snapshot.Json but indented for the saved file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(Snapshot.Json) { WriteIndented = true };
    private sealed class Data { public bool Enabled { get; set; } public List<CopyRule> Rules { get; set; } = new(); }
    private readonly Data data = new();

    public CopierStore()
    {
        // A missing file leaves the empty default. Unreadable or invalid JSON, or a file holding
        // null, also starts empty instead of failing construction.
        try { if (File.Exists(FilePath)) data = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath), Json) ?? new Data(); }
        catch (Exception) { data = new Data(); }
    }

    /// <summary>
    /// Setting the switch saves at once.
    /// </summary>
    public bool Enabled { get => data.Enabled; set { data.Enabled = value; Save(); } }
    /// <summary>
    /// A read-only view of the live list, so changes made by Put or Remove show through it.
    /// </summary>
    public IReadOnlyList<CopyRule> Rules => data.Rules;
    public void Put(CopyRule rule)
    {
        // Matched by Id: an existing rule is replaced in place and keeps its position, otherwise
        // the rule is added at the end.
        int i = data.Rules.FindIndex(r => r.Id == rule.Id);
        if (i >= 0) data.Rules[i] = rule; else data.Rules.Add(rule);
        Save();
    }
    /// <summary>
    /// Removes every rule with that Id; an unknown Id changes nothing but still saves.
    /// </summary>
    public void Remove(string id) { data.Rules.RemoveAll(r => r.Id == id); Save(); }
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The text goes to a side file first, which is then moved over the real one, so a
            // write that fails part way leaves the last saved file as it was. Any error is
            // swallowed and the in-memory rules stay as they are.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(data, Json));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception) { }
    }
}
