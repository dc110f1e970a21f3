/*
 * One copy rule's row on the copier page. Show is called on every render with the rule as stored
 * now (CopierStore.Put swaps the object under the same Id), both accounts' snapshots and the
 * engine, and fills the companies, sizing, options, status and the count of open copies.
 */
using System.Windows.Media;
using MT5TradeManager.Core;
using MT5TradeManager.Services;

namespace MT5TradeManager.ViewModels;

public sealed class RuleRowVM(CopyRule rule) : Observable
{
    public CopyRule Rule { get; private set; } = rule;

    string sourceCompany = "", receiverCompany = "", sizing = "", options = "", status = "", copies = "";
    Brush statusBrush = Palette.Dim;
    bool enabled;

    public string SourceCompany { get => sourceCompany; private set => Set(ref sourceCompany, value); }
    public string ReceiverCompany { get => receiverCompany; private set => Set(ref receiverCompany, value); }
    public string Sizing { get => sizing; private set => Set(ref sizing, value); }
    public string Options { get => options; private set => Set(ref options, value); }
    public string Status { get => status; private set => Set(ref status, value); }
    public Brush StatusBrush { get => statusBrush; private set => Set(ref statusBrush, value); }
    public string Copies { get => copies; private set => Set(ref copies, value); }
    public bool Enabled { get => enabled; private set { Set(ref enabled, value); Raise(nameof(ToggleText)); } }
    public string ToggleText => enabled ? "Pause" : "Resume";

    public void Show(CopyRule rule, Snapshot? source, Snapshot? receiver, CopierEngine copier)
    {
        Rule = rule;
        // A connected account shows its broker's name; otherwise the name saved with the rule.
        SourceCompany = source is { Connected: true, Company: { } sc } ? sc : rule.SourceName;
        ReceiverCompany = receiver is { Connected: true, Company: { } rc } ? rc : rule.ReceiverName;
        Sizing = rule.SizingText;
        Options = rule.OptionsText;
        var (text, level) = copier.Status(rule);
        Status = text;
        StatusBrush = level switch { "good" => Palette.Green, "bad" => Palette.Red, "warn" => Palette.Amber, _ => Palette.Dim };
        int open = copier.OpenCopies(rule.Id);
        Copies = open == 0 ? "" : open == 1 ? "1 open copy" : open + " open copies";
        Enabled = rule.Enabled;
    }
}
