// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the WebView2 runtime does not run on Mono).
// Instead of a page it shows the current URL and the last message the app posted to the page.
// Enter in its text box makes the page post that text as a web message; the button makes the
// page ask for a new window at the address in the box.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label page = new Label();
        private readonly TextBox input = new TextBox();
        private readonly Button newWindow = new Button();
        private Color defaultBackgroundColor = Color.White;

        public WebView2()
        {
            page.Dock = DockStyle.Fill;
            page.TextAlign = ContentAlignment.MiddleCenter;
            input.Dock = DockStyle.Bottom;
            input.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                string message = input.Text;
                input.Clear();
                CoreWebView2.PostFromPage(message);
            };
            newWindow.Dock = DockStyle.Bottom;
            newWindow.Text = "window.open(address in the box)";
            newWindow.Click += (s, e) => { if (CoreWebView2 != null) CoreWebView2.RequestNewWindow(input.Text); };
            Controls.Add(page);
            Controls.Add(newWindow);
            Controls.Add(input);
            ShowPage();
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);

        public Color DefaultBackgroundColor
        {
            get => defaultBackgroundColor;
            set
            {
                defaultBackgroundColor = value;
                BackColor = value;
                page.ForeColor = value.GetBrightness() < 0.5f ? Color.White : Color.Black;
            }
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return Task.FromResult(0);
            if (environment == null) environment = CoreWebView2Environment.CreateAsync().Result;
            CoreWebView2 = new CoreWebView2(environment);
            CoreWebView2.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
            CoreWebView2.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            CoreWebView2.PageChanged += ShowPage;
            ShowPage();
            return Task.FromResult(0);
        }

        private void ShowPage()
        {
            bool ready = CoreWebView2 != null;
            input.Visible = ready;
            newWindow.Visible = ready;
            page.Text = ready
                ? CoreWebView2.Source + Environment.NewLine + Environment.NewLine + "last message posted to the page:" + Environment.NewLine + CoreWebView2.LastPostedMessage
                : "";
        }
    }
}
