using System;

namespace MT5TradeManager.Services
{
    /// <summary>One line in the copier tab's log panel.</summary>
    public sealed record CopierLogItem(DateTime When, string Level, string Text);
}
