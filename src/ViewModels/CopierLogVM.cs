using System.Windows.Media;

namespace MT5TradeManager.ViewModels;

/// <summary>One line of the copier's activity list: a Services.CopierLogItem as shown.</summary>
public sealed record CopierLogVM(string When, string Text, Brush Brush);
