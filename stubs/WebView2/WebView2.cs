// Stand-in for the Microsoft Edge WebView2 control and its runtime, which need Windows. It renders
// no page: the control paints the address of the page shown. Only what StudioWindow.cs uses.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// EnsureCoreWebView2Async completes synchronously here, while the real control sets up the
        /// runtime asynchronously. A null CreationProperties throws here, while the real control
        /// falls back to its defaults.
        /// </summary>
        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                // A named runtime folder that is missing stands for a machine without the runtime.
                string runtime = Environment.GetEnvironmentVariable(
                    "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
                if (runtime != null && !Directory.Exists(runtime))
                {
                    throw new WebView2RuntimeNotFoundException();
                }
                Directory.CreateDirectory(CreationProperties.UserDataFolder);
                CoreWebView2 = new CoreWebView2(this);
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 != null)
            {
                TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, ClientRectangle,
                    Color.White);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class CoreWebView2Settings
    {
        // Both are on until the host turns them off, as in the real runtime.
        public bool IsWebMessageEnabled { get; set; } = true;

        public bool AreHostObjectsAllowed { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly Control view;

        internal CoreWebView2(Control view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public string Source { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        // Only a loaded page raises this, and the stand-in loads none.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067

        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs navigation =
                new CoreWebView2NavigationStartingEventArgs(uri, false);
            // NavigationStarting is raised inside Navigate here, before Source changes. The real
            // runtime raises it asynchronously, after Navigate has returned.
            NavigationStarting?.Invoke(this, navigation);
            if (!navigation.Cancel)
            {
                Source = uri;
                view.Invalidate();
            }
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated)
        {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
        }

        public string Uri { get; }

        public bool IsUserInitiated { get; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated)
        {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
        }

        public string Uri { get; }

        public bool IsUserInitiated { get; }

        public bool Handled { get; set; }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }
}
