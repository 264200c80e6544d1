/*
 * Hosts one embedded WebView2 page in a desktop window and keeps in-page navigation on a single
 * https host and port. The constructor sets up the window and control, and WebView2 startup waits
 * for the Shown event. InitializeStudio turns off web messaging and host objects, attaches the
 * handlers and loads the studio page. Both handlers sort targets through TryGetWebAddress and
 * IsStudio, which keep matching addresses in the control and send other https links the user
 * clicked to the default browser. A missing runtime leads to an offer of the download page; any
 * other startup failure closes the window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelteVik
{
    internal sealed class StudioWindow : Form
    {
        private const string RuntimeDownload =
            "https://developer.microsoft.com/microsoft-edge/webview2/";

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, or Windows Forms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new StudioWindow());
        }

        private readonly WebView2 browser = new WebView2();

        private StudioWindow()
        {
            Text = "MelteVik Studio";
            ClientSize = new Size(1200, 800);
            MinimumSize = new Size(400, 480);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(11, 13, 20);

            browser.Dock = DockStyle.Fill;
            // The page area shows the dark window color instead of the control's default until
            // content paints.
            browser.DefaultBackgroundColor = BackColor;
            // Creation properties must be set before the control initializes; the profile lives
            // under LocalApplicationData\MelteVik\WebView2.
            browser.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MelteVik", "WebView2")
            };
            Controls.Add(browser);
            // Startup runs once the form is visible, so failure dialogs have an owner window.
            Shown += InitializeStudio;
        }

        /// <summary>
        /// As an async void handler, nothing above can catch its exceptions, so both catch blocks
        /// report the failure and close the window.
        /// </summary>
        private async void InitializeStudio(object sender, EventArgs args)
        {
            try
            {
                // This throws WebView2RuntimeNotFoundException when no runtime is installed.
                await browser.EnsureCoreWebView2Async();
                CoreWebView2 core = browser.CoreWebView2;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.NavigationStarting += Navigation;
                core.NewWindowRequested += delegate(object source,
                    CoreWebView2NewWindowRequestedEventArgs request) {
                    // Marking every request handled blocks all popup windows, including ones that
                    // are refused.
                    request.Handled = true;
                    Uri address;
                    if (request.IsUserInitiated
                        && TryGetWebAddress(request.Uri, out address))
                    {
                        if (IsStudio(address))
                        {
                            // This navigation also passes through Navigation, which allows it.
                            core.Navigate(address.AbsoluteUri);
                        }
                        else
                        {
                            OpenInBrowser(address.AbsoluteUri);
                        }
                    }
                };
                core.Navigate(Studio.AbsoluteUri);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                DialogResult choice = MessageBox.Show(this,
                    "MelteVik needs the Microsoft Edge WebView2 Runtime. " +
                    "Open Microsoft's download page?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (choice == DialogResult.Yes)
                {
                    OpenInBrowser(RuntimeDownload);
                }
                // Closing the main form ends Application.Run, so the process exits.
                Close();
            }
            catch (Exception)
            {
                MessageBox.Show(this,
                    "MelteVik could not start. Close the app and try again.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        private static readonly Uri Studio =
            new Uri("https://app.example/studio");

        private static bool TryGetWebAddress(string value, out Uri address)
        {
            // For example, an http address parses but fails the scheme test, and a relative string
            // fails TryCreate.
            if (Uri.TryCreate(value, UriKind.Absolute, out address)
                && address.Scheme == Uri.UriSchemeHttps)
            {
                return true;
            }
            // TryCreate may already have set a non-https address, and Navigation relies on null to
            // skip opening it.
            address = null;
            return false;
        }

        private static bool IsStudio(Uri address)
        {
            // Path and query are ignored, so any page on that host and port is allowed.
            return address.Host == Studio.Host && address.Port == Studio.Port;
        }

        private void OpenInBrowser(string address)
        {
            try
            {
                // With shell execute, Windows opens the address in the user's default handler.
                Process.Start(new ProcessStartInfo(address)
                {
                    UseShellExecute = true
                });
            }
            catch (Win32Exception)
            {
                MessageBox.Show(this,
                    "Windows could not open your default browser.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void Navigation(object source,
            CoreWebView2NavigationStartingEventArgs navigation)
        {
            Uri address;
            if (TryGetWebAddress(navigation.Uri, out address) && IsStudio(address))
            {
                return;
            }
            // Every other target is cancelled, including non-https schemes and script-driven
            // navigations.
            navigation.Cancel = true;
            // Only https targets the user clicked are opened outside; other targets are just
            // blocked.
            if (address != null && navigation.IsUserInitiated)
            {
                OpenInBrowser(address.AbsoluteUri);
            }
        }
    }
}
