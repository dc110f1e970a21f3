/*
 * Groups one market's symbol names across brokers as a primary plus secondaries. Members and Name
 * are derived from these and skipped by JSON, so only Primary and Secondaries are serialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MT5TradeManager.Core;

/// <summary>One broker symbol, e.g. "XAUUSD.R" at one broker.</summary>
public sealed class BrokerSymbol
{
    public string Broker { get; set; } = "";
    public string Symbol { get; set; } = "";
}

/// <summary>
/// A symbol group: the primary symbol plus the same market as named at other brokers.
/// </summary>
public sealed class SymbolGroup
{
    /// <summary>Symbols of this market: primary first.</summary>
    [JsonIgnore]
    public IEnumerable<BrokerSymbol> Members => Secondaries.Prepend(Primary);

    /// <summary>
    /// Trimmed so stray spaces in the stored symbol don't alter the name.
    /// </summary>
    [JsonIgnore]
    public string Name => Primary.Symbol.Trim();

    public BrokerSymbol Primary { get; set; } = new();
    public List<BrokerSymbol> Secondaries { get; set; } = new();
}
