/*
 * Holds one symbol's lot-size rule as plain settable properties with defaults, so a new rule
 * starts in multiplier mode at 1.0.
 */
namespace MT5TradeManager.Core;

/// <summary>
/// One per-symbol rule for lot size.
/// </summary>
public sealed class AssetRule
{
	/// <summary>The symbol this rule applies to.</summary>
	public string Asset { get; set; } = "";
	public string LotMode { get; set; } = "multiplier";
	public double LotValue { get; set; } = 1.0;
}
