using System;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    /// <summary>
    /// Settings shared by every site view. New-window requests never open a browser window of
    /// their own; they are handed to openPopup.
    /// </summary>
    internal static class BrowserSetup
    {
        internal static void Configure(WebView2 view, Action<string> openPopup)
        {
            CoreWebView2Settings settings = view.CoreWebView2.Settings;
            settings.IsWebMessageEnabled = true;
            settings.AreDevToolsEnabled = EggConfig.DebugEnabled;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
            view.CoreWebView2.NewWindowRequested += (object sender, CoreWebView2NewWindowRequestedEventArgs e) =>
            {
                e.Handled = true;
                openPopup(e.Uri);
            };
        }
    }
}
