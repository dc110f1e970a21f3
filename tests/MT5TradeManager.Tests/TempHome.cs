using System.Runtime.CompilerServices;

namespace MT5TradeManager.Tests;

/// <summary>Points the app's data folders (AppPaths.Roaming and Local) at a temporary folder for the run.</summary>
static class TempHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "mt5tm-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Root);
        // .NET reports a missing XDG folder as an empty path, so both must exist.
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "data"));
    }
}
