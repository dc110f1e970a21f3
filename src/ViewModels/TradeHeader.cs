namespace MT5TradeManager.ViewModels;

/// <summary>The header of one trade column: its text and the asset it groups, if any.</summary>
public sealed record TradeHeader(string Text, string? Asset);
