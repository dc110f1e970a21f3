/*
 * Pairs one account Snapshot with a list of Trade records.
 */
using MT5TradeManager.Core;

namespace MT5TradeManager.Views;

public sealed record TradeTarget(Snapshot Account, List<Trade> Trades);
