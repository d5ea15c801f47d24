using System;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    internal static class DiagnosticsService
    {
        /// <summary>
        /// The key ShellForm gives each view as its Name: "gemini", "chatgpt", "grok", "deepseek",
        /// "site" or "custom:&lt;id&gt;".
        /// </summary>
        internal static string ViewId(WebView2 view)
        {
            return view == null || string.IsNullOrEmpty(view.Name) ? "(unknown)" : view.Name;
        }

        internal static EventHandler<CoreWebView2NavigationCompletedEventArgs> TagNavigationCompleted(string id)
        {
            return (object sender, CoreWebView2NavigationCompletedEventArgs e) =>
                EggLog.Write("navigation completed: view=" + id + " ok=" + (e.IsSuccess ? "1" : "0"));
        }
    }
}
