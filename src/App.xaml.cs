/*
 * Opens the main window straight away when a demo reader exists, and otherwise only after a modal
 * login succeeds.
 */
using System;
using System.Linq;
using System.Windows;

namespace MT5TradeManager;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Takes the text after the first "--message=" argument, so "--message=hi" gives "hi"; msg
        // stays null when no such argument is given.
        var msg = e.Args.FirstOrDefault(a => a.StartsWith("--message="))?[
            "--message=".Length..];
        var settings = new Core.Settings();

        if (Core.AppPaths.DemoReader != null)
        {
            var main = new MainWindow(null);
            MainWindow = main;
            main.Show();
            return;
        }

        var login = new Views.LoginWindow(message: msg, offline: () =>
        {
            // Offers no fallback session unless offline grace is allowed, and also none when
            // loading it throws AuthError.
            if (!settings.OfflineGraceOk) return null;
            try
            {
                return Services.Auth.StoredSession(
                    Services.Auth.LoadConfig(), settings.LastEmail);
            }
            catch (Services.AuthError) { return null; }
        });

        bool? ok = login.ShowDialog();
        // A cancelled login, or one without a result, ends the app.
        if (ok != true || login.Result == null)
        {
            Shutdown();
            return;
        }
        settings.LastEmail = login.Result.Email;

        var window = new MainWindow(login.Result);
        MainWindow = window;
        window.Show();
    }
}
