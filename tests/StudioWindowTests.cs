/*
 * These tests check the studio window's browser setup and its navigation rules, with the WebView2
 * stub in place of the browser. Open creates the window by reflection and shows it, so that the
 * window's Shown handling attaches a CoreWebView2. The tests then read its settings and source, or
 * drive it. Navigate goes through the window's NavigationStarting handler. Raise fires events
 * directly, through their compiler-made backing fields, so a test can supply arguments that a real
 * page would.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace MelteVik.Tests
{
    // No test takes a path that shows a MessageBox: it is modal and would hang the run.
    public sealed class StudioWindowTests
    {
        private const string Studio = "https://app.example/studio";

        // Opens the window as Main does and lets Shown start the browser.
        private static Form Open(out CoreWebView2 core)
        {
            // The true argument lets Activator use a non-public parameterless constructor. If the
            // type name does not resolve, GetType gives null and CreateInstance throws.
            Form window = (Form)Activator.CreateInstance(
                Type.GetType("MelteVik.StudioWindow, MelteVik"), true);
            window.Show();
            // Windows Forms posts Shown to the message queue instead of raising it inside Show, so
            // DoEvents is what runs it. The stub's EnsureCoreWebView2Async finishes at once, so
            // the core is already set here.
            Application.DoEvents();
            core = window.Controls.OfType<WebView2>().Single().CoreWebView2;
            return window;
        }

        // Raises an event of the core as a loaded page would.
        private static void Raise(CoreWebView2 core, string name, EventArgs args)
        {
            // A field-like event keeps its delegate in a private field with the event's own name.
            // If the window subscribed no handler, GetValue gives null and DynamicInvoke fails the
            // test.
            Delegate handler = (Delegate)typeof(CoreWebView2)
                .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(core);
            handler.DynamicInvoke(core, args);
        }

        [Fact]
        public void StartShowsStudioWithBridgeOff()
        {
            CoreWebView2 core;
            using (Form window = Open(out core))
            {
                Assert.Equal("MelteVik Studio", window.Text);
                Assert.Equal(DockStyle.Fill, window.Controls.OfType<WebView2>().Single().Dock);
                Assert.False(core.Settings.IsWebMessageEnabled);
                Assert.False(core.Settings.AreHostObjectsAllowed);
                Assert.Equal(Studio, core.Source);
            }
        }

        [Fact]
        public void NavigationStaysOnStudioOrigin()
        {
            CoreWebView2 core;
            using (Open(out core))
            {
                core.Navigate("https://app.example/projects");
                Assert.Equal("https://app.example/projects", core.Source);
                // The three addresses differ from the studio origin by scheme, port and host. Each
                // must be cancelled, which leaves Source on the projects page.
                foreach (string address in new[] { "http://app.example/studio",
                    "https://app.example:8443/studio", "https://other.example/studio" })
                {
                    core.Navigate(address);
                    Assert.Equal("https://app.example/projects", core.Source);
                }
                // The args are raised directly because Navigate always passes isUserInitiated as
                // false. This way a user-initiated, non-web link can be checked for Cancel.
                CoreWebView2NavigationStartingEventArgs mail =
                    new CoreWebView2NavigationStartingEventArgs("mailto:team@app.example", true);
                Raise(core, "NavigationStarting", mail);
                Assert.True(mail.Cancel);
            }
        }

        [Fact]
        public void NewWindowsNeverPopUp()
        {
            CoreWebView2 core;
            using (Open(out core))
            {
                // Two requests are expected to be handled without opening anything: a script-made
                // one on the studio origin, and a user-initiated one over http.
                foreach (CoreWebView2NewWindowRequestedEventArgs dropped in new[] {
                    new CoreWebView2NewWindowRequestedEventArgs(Studio + "/script", false),
                    new CoreWebView2NewWindowRequestedEventArgs("http://app.example/plain", true) })
                {
                    Raise(core, "NewWindowRequested", dropped);
                    Assert.True(dropped.Handled);
                    Assert.Equal(Studio, core.Source);
                }
                // A user-initiated link on the studio origin is expected to be handled by loading
                // it in the same view, so Source changes.
                CoreWebView2NewWindowRequestedEventArgs link =
                    new CoreWebView2NewWindowRequestedEventArgs("https://app.example/projects", true);
                Raise(core, "NewWindowRequested", link);
                Assert.True(link.Handled);
                Assert.Equal("https://app.example/projects", core.Source);
            }
        }
    }
}
