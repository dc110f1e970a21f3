/*
 * Runs the phone check that follows sign-in, in a window the user cannot simply close. The
 * constructor reads the status object to decide whether a number must be typed and whether
 * postponing is offered. Send requests an SMS and reveals the code entry, while Verify and Skip
 * report success to the owning window through PhoneDone. Every AuthError goes to Failed, which
 * shows the message or, for AccessDenied, hands control to the owner. The finished flag is the
 * only thing OnClosing lets through, so every exit path sets it first.
 */
using MT5TradeManager.Core;
using MT5TradeManager.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MT5TradeManager.Views
{
    /// <summary>
    /// Asked right after sign-in: the phone is confirmed with an SMS code,
    /// or the check is postponed where that is allowed. Signing out also ends the dialog.
    /// </summary>
    public partial class PhoneDialog : Window
    {
        private readonly MainWindow app;
        private readonly Session session;
        private readonly bool hasPhone;
        /// <summary>
        /// MinValue means no code has been sent yet, so a resend check passes until the first
        /// successful send sets a real deadline.
        /// </summary>
        private DateTime resendAt = DateTime.MinValue;
        /// <summary>
        /// While false, OnClosing cancels every close attempt, including the title bar's close
        /// button.
        /// </summary>
        private bool finished;

        private const int ResendSeconds = 45;

        public PhoneDialog(MainWindow app, Session session, System.Text.Json.Nodes.JsonObject status)
        {
            InitializeComponent();
            Win32.UseDarkTitleBar(this);
            Owner = app;
            this.app = app;
            this.session = session;
            // A missing or null field counts as false, so an absent has_phone means the user must
            // type a number.
            hasPhone = (bool?)status["has_phone"] ?? false;
            if (hasPhone)
            {
                // With a number on file the entry box is hidden and Send passes null instead of
                // the box's text.
                KnownPhone.Text = "We'll text a 6-digit code to " + (string)status["phone"]!;
                KnownPhone.Visibility = Visibility.Visible;
                PhoneEntry.Visibility = Visibility.Collapsed;
            }
            if ((bool?)status["can_skip"] ?? false)
                SkipLink.Visibility = Visibility.Visible;

            // Ticks once a second for the life of the window so the countdown text stays current;
            // it is stopped on Closed.
            var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            tick.Tick += (_, _) => UpdateResend();
            tick.Start();
            Closed += (_, _) => tick.Stop();
            // caret in the number, after the "+"
            PhoneText.CaretIndex = 1;
            // Focus is set on Loaded because controls cannot take keyboard focus before the window
            // is shown.
            Loaded += (_, _) => (hasPhone ? (IInputElement)SendButton : PhoneText).Focus();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!finished) e.Cancel = true;   // only a result or signing out closes it
            base.OnClosing(e);
        }

        private void Say(string text, Brush? color = null)
        {
            Message.Text = text;
            Message.Foreground = color ?? Palette.Muted;
        }

        private void UpdateResend()
        {
            // Ceiling rounds the remaining time up, so 44.2 seconds left shows as 45s, and the
            // link only turns active once the deadline has passed.
            int seconds = (int)Math.Ceiling((resendAt - DateTime.Now).TotalSeconds);
            Resend.Text = seconds > 0 ? $"Resend code in {seconds}s" : "Didn't get it? Resend code";
            Resend.Foreground = seconds > 0 ? Palette.Dim : Palette.Accent;
        }

        private void Failed(AuthError e)
        {
            // access denied: the app takes over
            if (e is AccessDenied)
            {
                finished = true;
                // The flag is set before handing over so that the owner is able to close this
                // dialog.
                app.LockedOut(e);
                return;
            }
            Say(e.Message, Palette.Red);
        }

        private async void Send_Click(object sender, RoutedEventArgs e) => await Send();
        /// <summary>
        /// The link acts only after the countdown expires; the returned task is discarded because
        /// Send handles AuthError itself.
        /// </summary>
        private void Resend_Click(object sender, MouseButtonEventArgs e) { if (DateTime.Now >= resendAt) _ = Send(); }

        private async Task Send()
        {
            SendButton.IsEnabled = false;
            Say("Sending code…");
            try
            {
                var result = await session.SendPhoneCode(hasPhone ? null : PhoneText.Text);
                // The countdown starts only after the server accepts the request, so a failed send
                // leaves resending allowed at once.
                resendAt = DateTime.Now.AddSeconds(ResendSeconds);
                SendButton.Visibility = Visibility.Collapsed;
                // Disabling the box keeps later resends going to the same number that was typed
                // for this code.
                PhoneText.IsEnabled = false;
                CodeBox.Visibility = Visibility.Visible;
                CodeText.Focus();
                UpdateResend();
                Say("Code sent to " + ((string?)result["phone"] ?? "your phone") + ". It expires in 10 minutes.", Palette.Green);
            }
            catch (AuthError e) { Failed(e); }
            finally { SendButton.IsEnabled = true; }
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            var code = CodeText.Text.Trim();
            // Checked locally after trimming: exactly six characters, all digits, so "12 345" and
            // "12345a" never reach the server.
            if (code.Length != 6 || !code.All(char.IsDigit))
            {
                Say("Enter the 6-digit code from the SMS.", Palette.Red);
                return;
            }
            VerifyButton.IsEnabled = false;
            Say("Checking code…");
            try
            {
                await session.VerifyPhoneCode(code);
                Finish("Phone verified. Thank you.");
            }
            catch (AuthError ex) { Failed(ex); }
            finally { VerifyButton.IsEnabled = true; }
        }

        private async void Skip_Click(object sender, MouseButtonEventArgs e)
        {
            Say("Postponing…");
            try
            {
                await session.SkipPhoneCheck();
                Finish("Phone verification postponed to the next working day.");
            }
            catch (AuthError ex) { Failed(ex); }
        }

        private void SignOut_Click(object sender, MouseButtonEventArgs e)
        {
            // No Close here; the flag only permits closing, which is left to the owner's SignOut.
            finished = true;
            app.SignOut();
        }

        private void Finish(string message)
        {
            finished = true;
            // The owner is told first, and Close then succeeds because finished is already true.
            app.PhoneDone(message);
            Close();
        }
    }
}
