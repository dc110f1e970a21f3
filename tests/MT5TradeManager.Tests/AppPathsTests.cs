using MT5TradeManager.Core;
using Xunit;

namespace MT5TradeManager.Tests;

/// <summary>Job 4: started without --sandbox= (the test host can't be restarted with one), nothing is confined.</summary>
public class AppPathsTests
{
    [Fact]
    public void Without_a_sandbox_every_terminal_is_allowed_and_data_stays_in_the_user_folders()
    {
        Assert.Equal((false, null), (AppPaths.IsSandbox, AppPaths.OnlyTerminal));
        Assert.True(AppPaths.Allows(@"C:\Program Files\MT5\terminal64.exe") && AppPaths.Allows(null));
        Assert.StartsWith(TempHome.Root, AppPaths.Roaming);
        Assert.StartsWith(TempHome.Root, AppPaths.Local);
    }
}
