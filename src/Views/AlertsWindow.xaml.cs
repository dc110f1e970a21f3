/*
 * Shows the shared Alerts log and edits the Sound and Toast flags of the Settings instance passed
 * in by the owner. The constructor seeds both checkboxes from settings before the first Refresh.
 * Refresh rebuilds every row from alerts.Items and can be called again whenever the log changes.
 * The toggle handler writes straight into that Settings instance, so anything else holding it sees
 * the change.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MT5TradeManager.Core;
using MT5TradeManager.Services;

namespace MT5TradeManager.Views;

/// <summary>The alert log and its channel switches: Sound and Toast toggles, the most recent alerts,
/// and a Clear.</summary>
public partial class AlertsWindow : System.Windows.Window
{
    private readonly Alerts                   alerts;
    private readonly Settings           settings;

    public AlertsWindow(Window owner, Alerts alerts, Settings settings)
    {
        InitializeComponent();
        Win32.UseDarkTitleBar(this);
        Owner         = owner;
        this.alerts   = alerts;
        this.settings = settings;
        SoundBox.IsChecked = settings.Sound;
        ToastBox.IsChecked = settings.Toast;
        Refresh();
    }

    /// <summary>Rebuilds the list, newest alert first.</summary>
    public void Refresh()
    {
        // Rows are rebuilt from scratch on each call; an empty log shows a single placeholder line
        // instead.
        List.Children.Clear();
        if (alerts.Items.Count == 0)
        {
            List.Children.Add(new TextBlock { Text = "No alerts yet.", Foreground = Palette.Dim, FontSize = 12 });
            return;
        }

        // Enumerable.Reverse is called explicitly so alerts.Items is read back to front without
        // being reordered in place.
        foreach (AlertItem item in Enumerable.Reverse<AlertItem>(alerts.Items))
        {
            // Any level other than these three falls back to the normal foreground colour.
            var colour = item.Level switch
            {
                "danger" => Palette.Red,
                "warn"   => Palette.Amber,
                "good"   => Palette.Green,
                _        => Palette.Fg,
            };

            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = item.When.ToString("HH:mm:ss"), Foreground = Palette.Dim, FontSize = 12, Width = 70 });
            head.Children.Add(new TextBlock { Text = item.Title, Foreground = colour, FontSize = 12, FontWeight = FontWeights.SemiBold });

            var entry = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            entry.Children.Add(head);
            entry.Children.Add(new TextBlock
            {
                Text         = item.Message,
                Foreground   = Palette.Fg,
                FontSize     = 12,
                Margin       = new Thickness(70, 1, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
            List.Children.Add(entry);
        }
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // Both flags are rewritten from both boxes on either click; an unset IsChecked counts as
        // off.
        settings.Sound = SoundBox.IsChecked ?? false;
        settings.Toast = ToastBox.IsChecked ?? false;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        alerts.Clear();
    }
}
