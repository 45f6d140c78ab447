/*
 * Builds the registration dialog in code: a status box, email verification, optional trial forms
 * and an activation key, with each request button wired through the local Action helper. Requests
 * must come in order: Send verification code, then Verify email, which keeps a session that
 * Session() adds to every trial and activation call. Each successful trial or activation passes
 * the service reply to LicensingClient.Store and shows its description. With developmentOnly set,
 * the trial sections and the update check are left out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SharedDesktop;
namespace SharedRegistration;
public sealed class RegistrationWindow : Window {
    public RegistrationWindow(bool developmentOnly = false) {
        // Runs after the constructor has added every control, so the whole form is passed in at
        // once.
        Loaded += (_, _) => DesktopLanguage.RegisterTree(this);
        Background = Brushes.White; Foreground = Brushes.Black;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        Title = Brand.WindowTitle + " · Registration & trials"; Width = 740; Height = 850;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var form = new StackPanel { Margin = new Thickness(24) };
        var content = UI.Scroll(form);
        content.Background = Brushes.White;
        Content = content;
        form.Children.Add(UI.Text("BRADELIN registration", 24, true));
        var status = UI.Text("", 14, true);
        var attentionBox = new Border { Child = status, Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 10), BorderThickness = new Thickness(1) };
        form.Children.Add(attentionBox);
        // Uses the same rule as the registration menu: no lease, or a failing read, means
        // attention, shown as a red border and a pale red fill.
        void RefreshAttentionState() {
            bool attention;
            try { attention = LicensingClient.Current() is null; } catch { attention = true; }
            attentionBox.BorderBrush = attention ? Brushes.Firebrick : Brushes.Gray;
            attentionBox.Background = attention ? new SolidColorBrush(Color.FromRgb(255, 235, 235)) : Brushes.White;
            status.Foreground = attention ? Brushes.Firebrick : Brushes.Black;
        }
        void RefreshState() {
            try {
                var lease = LicensingClient.Current();
                status.Text = lease is null ? "No active registration. Opening the program does not start a trial." : LicensingClient.Describe(lease);
            } catch (Exception caught) { status.Text = Brand.DescribeError(caught); }
        }
        // Runs only here. After this, the status text comes only from the actions below.
        RefreshAttentionState(); RefreshState();
        form.Children.Add(UI.Text(developmentOnly ? "Verify the owner email and use your developer key to activate this private edition." :
            "Start a 7-day trial with verified email, or a separate 30-day trial with your full details. The 30 days start when you choose Start, even after an earlier trial. Both enable full product capacity. No card or automatic purchase.", 14, false));
        var email = UI.Field(form, "Email", ""); var code = UI.Field(form, "Email verification code", "");
        string session = "", verifiedEmail = "";
        bool busy = false;
        var buttons = new List<Button>();
        // Every request button goes through here. The shared busy flag, together with disabling
        // all listed buttons, keeps a second request from starting while one is awaited. The click
        // action given to UI.Button is empty, so errors come from the async handler, which shows
        // them in red.
        void Action(string caption, Func<Task> run) {
            var button = UI.Button(caption, () => { });
            button.Click += async (_, _) => {
                if (busy) return; busy = true; buttons.ForEach(x => x.IsEnabled = false);
                status.Text = "Contacting BRADELIN…";
                // The attention colours refresh only on success, so red text from a failure stays
                // until a later request succeeds.
                try { await run(); RefreshAttentionState(); }
                catch (Exception caught) { status.Text = Brand.DescribeError(caught); status.Foreground = Brushes.Firebrick; }
                finally { busy = false; buttons.ForEach(x => x.IsEnabled = true); }
            };
            buttons.Add(button); form.Children.Add(button);
        }
        // Clearing the session forces Verify email again before any trial or activation, even for
        // the same address.
        Action("Send verification code", async () => { session = ""; await LicensingClient.Call("email/request", new() { ["email"] = email.Text.Trim() }); status.Text = "Code sent. Enter it below and choose Verify email. No trial has started."; });
        Action("Verify email", async () => {
            var result = await LicensingClient.Call("email/verify", new() { ["email"] = email.Text.Trim(), ["code"] = code.Text.Trim() });
            // A reply without a session property throws here and is reported in the status box.
            // The trimmed email is kept so that Session() can tell if it is edited later.
            session = result.GetProperty("session").GetString()!; verifiedEmail = email.Text.Trim();
            status.Text = developmentOnly ? "Email verified. Enter your developer key." : "Email verified. Choose when to start a trial or activate your registered copy.";
        });
        form.Children.Add(UI.Text("Registration privacy", 17, true));
        form.Children.Add(UI.Text("Registration sends your email and a hashed computer identity to bradelin.example. The 30-day option also sends the details below. They are used to administer licences, trial limits and support; this is not a marketing subscription. Signed activation checks allow up to 72 hours offline. Project contents and datasets are not uploaded.", 12, false));
        form.Children.Add(UI.Button("Read registration privacy notice", () => Process.Start(new ProcessStartInfo(Brand.Website + "licensing-privacy/") { UseShellExecute = true })));
        var accepted = UI.Check(form, "I have read the registration privacy notice", false);
        // The developer edition shows no trial buttons and no 30-day fields.
        if (!developmentOnly) {
            Action("Start my 7-day email trial now", async () => {
                var fields = Session(); fields["kind"] = "trial7";
                var result = await LicensingClient.Call("trial/start", fields);
                status.Text = LicensingClient.Describe(LicensingClient.Store(result));
            });
            form.Children.Add(UI.Text("Full details for the separate 30-day trial", 18, true));
            var fields30 = new Dictionary<string, TextBox>();
            // Each key is the field name sent with the trial30 request; the caption is only the
            // label.
            foreach (var (key, caption) in new[] { ("fullName", "Full name"), ("organisation", "Company / organisation (optional)"), ("address", "Postal address"), ("city", "Town / city"), ("postcode", "Postcode"), ("country", "Country"), ("telephone", "Telephone") })
                fields30[key] = UI.Field(form, caption, "");
            Action("Start my separate 30-day full trial now", async () => {
                var fields = Session(); fields["kind"] = "trial30";
                // Every box is sent trimmed, empty ones included, so a blank organisation goes as
                // an empty string.
                foreach (var (key, box) in fields30) fields[key] = box.Text.Trim();
                var result = await LicensingClient.Call("trial/start", fields);
                status.Text = LicensingClient.Describe(LicensingClient.Store(result));
            });
        }
        form.Children.Add(UI.Text(developmentOnly ? "Developer registration" : "Registered copy", 18, true));
        form.Children.Add(UI.Text(developmentOnly ? "Developer key" : "Registration / activation key", 12, true));
        // A PasswordBox keeps the key hidden on screen.
        var activation = new PasswordBox { MinHeight = 30, Margin = new Thickness(0, 0, 0, 8) };
        form.Children.Add(activation);
        // Throws unless Verify email succeeded and the email box still holds that address. The
        // comparison ignores case, so a change of letter case alone still passes. The privacy box
        // state is sent as it stands, and nothing here blocks on it.
        Dictionary<string, object?> Session() {
            if (session.Length == 0 || !verifiedEmail.Equals(email.Text.Trim(), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Verify this email address first.");
            return new() { ["session"] = session, ["device"] = LicensingClient.Device,
                ["explicitStart"] = true,
                ["privacyAccepted"] = accepted.IsChecked == true };
        }
        Action(developmentOnly ? "Activate developer registration" : "Activate registered copy", async () => {
            var fields = Session(); fields["activationKey"] = activation.Password.Trim();
            var result = await LicensingClient.Call("activate", fields);
            // The developer edition passes "development" as Store's second argument; the ordinary
            // one passes null.
            status.Text = LicensingClient.Describe(LicensingClient.Store(result, developmentOnly ? "development" : null));
        });
        // Needs no session: it only shows what LicensingClient.Refresh returns.
        Action("Test for registered copy / refresh", async () => status.Text = LicensingClient.Describe(await LicensingClient.Refresh()));
        // Development deliveries omit the public updates endpoint. Keep the
        // privately distributed release independent of the public app site.
        if (!developmentOnly) Action("Test for updates", async () => status.Text = await LicensingClient.CheckUpdates());
        // Close is not in buttons, so it stays enabled while a request runs.
        form.Children.Add(UI.Button("Close", Close));
    }
}
