using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    /// <summary>
    /// A window that a page opened, on the shared environment so it shares the sign-in. Its own
    /// new-window requests go to onNewWindow. Popups from custom sites never log their URLs.
    /// </summary>
    internal sealed class PopupForm : Form
    {
        private readonly WebView2 view = new WebView2();

        internal PopupForm(CoreWebView2Environment environment, string url, Action<string> onNewWindow, bool custom)
        {
            Text = AppInfo.Name;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1000, 720);
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            if (!custom)
            {
                view.NavigationCompleted += (object sender, CoreWebView2NavigationCompletedEventArgs e) =>
                    EggLog.WriteUrl("popup navigation completed: ok=" + (e.IsSuccess ? "1" : "0"), view.Source == null ? "" : view.Source.ToString());
            }
            Shown += async (object sender, EventArgs e) =>
            {
                try
                {
                    await view.EnsureCoreWebView2Async(environment);
                    BrowserSetup.Configure(view, onNewWindow);
                    view.CoreWebView2.Navigate(url);
                }
                catch (Exception ex)
                {
                    EggLog.Write("popup init failed: " + ex.Message);
                }
            };
        }

        internal void CloseForClear()
        {
            Close();
        }
    }
}
