/*
 * Opens a fixed-size window holding a single WebView2 for the support chat. The window appears
 * first. Its Shown handler then reads the address, creates an environment on the support profile
 * folder, starts the core and navigates. Any failure is logged and leaves the page empty.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    /// <summary>
    /// The support chat, on its own profile so it never shares the AI sites' sign-ins. The page's
    /// address is read from support/support.txt when the window opens.
    /// </summary>
    internal sealed class SupportForm : Form
    {
        private readonly WebView2 view = new WebView2();

        internal SupportForm()
        {
            Text = "在线客服 - " + AppInfo.Name;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(480, 720);
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            // The async handler runs on the UI thread after the window is displayed, so the form
            // opens without waiting for WebView2.
            Shown += async (object sender, EventArgs e) =>
            {
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "support", "support.txt");
                    // The whole file, trimmed, is the address. A missing file or a bad address
                    // goes to the catch.
                    string url = File.ReadAllText(path).Trim();
                    Directory.CreateDirectory(EggConfig.SupportProfileDirectory);
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, EggConfig.SupportProfileDirectory, null);
                    // The core must exist before Navigate, because CoreWebView2 is null until this
                    // await completes.
                    await view.EnsureCoreWebView2Async(environment);
                    view.CoreWebView2.Navigate(url);
                    EggLog.WriteUrl("support opened:", url);
                }
                catch (Exception ex)
                {
                    EggLog.Write("support init failed: " + ex.Message);
                }
            };
        }
    }
}
