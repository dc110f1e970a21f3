/*
 * One usage bar of the risk panel. Show takes used / limit, which is 0 while nothing is used and
 * above 1 once the limit is breached; the bar itself fills at most to its end.
 */
using System;
using System.Windows.Media;
using MT5TradeManager.Core;

namespace MT5TradeManager.ViewModels;

public sealed class BarVM : Observable
{
    double fill;
    /// <summary>The filled share of the bar, from 0 to 1.</summary>
    public double Fill { get => fill; private set => Set(ref fill, value); }

    Brush brush = Palette.Green;
    public Brush Brush { get => brush; private set => Set(ref brush, value); }

    public void Show(double frac, Brush brush)
    {
        Fill = Math.Clamp(frac, 0, 1);
        Brush = brush;
    }
}
