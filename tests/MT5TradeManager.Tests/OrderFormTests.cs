/*
 * Checks OrderForm.Take, which reads key=value lines from ticket.txt in a data folder, returns
 * them as a Ticket and deletes the file. A stale file, or one with an empty symbol, is deleted and
 * nothing is returned. A file without its end=1 line is left in place for a later call.
 */
using MT5TradeManager.Services;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Job 27: CheckOrderForms takes the ticket an MT5 chart leaves in its data folder.</summary>
public class OrderFormTests
{
    /// <summary>
    /// Each test gets its own folder, because xUnit builds a new instance for each test.
    /// </summary>
    readonly string data = Path.Combine(TempHome.Root, "orderform-" + Guid.NewGuid().ToString("N"));

    string File_ => Path.Combine(data, "MQL5", "Files", "TradeManager", "ticket.txt");

    void Write(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File_)!);
        File.WriteAllLines(File_, lines);
    }

    [Fact]
    public void Take_reads_a_fresh_ticket_once()
    {
        // Values are trimmed and split at the first '=' only, so tp reads 2020 and comment keeps
        // a=b.
        Write("symbol=XAUUSD", "kind=limit", "volume=0.50", "price=2000.5", "sl=1990", "tp= 2020 ", "comment=a=b", "end=1");

        Assert.Equal(new OrderForm.Ticket("XAUUSD", "limit", "0.50", "2000.5", "1990", "2020", "a=b"), OrderForm.Take(data));
        Assert.False(File.Exists(File_));
        Assert.Null(OrderForm.Take(data));
    }

    [Fact]
    public void Take_drops_a_stale_or_empty_ticket_and_waits_for_an_unfinished_one()
    {
        Write("symbol=XAUUSD", "volume=1", "end=1");
        File.SetLastWriteTime(File_, DateTime.Now.AddSeconds(-30));
        Assert.Null(OrderForm.Take(data));
        Assert.False(File.Exists(File_));

        Write("symbol=", "volume=1", "end=1");
        Assert.Null(OrderForm.Take(data));
        Assert.False(File.Exists(File_));

        Write("symbol=XAUUSD", "volume=1");
        Assert.Null(OrderForm.Take(data));
        Assert.True(File.Exists(File_));
        File.AppendAllLines(File_, ["end=1"]);
        Assert.Equal("XAUUSD", OrderForm.Take(data)?.Symbol);
    }
}
