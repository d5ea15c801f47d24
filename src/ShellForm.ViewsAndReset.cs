/*
 * Sets up the WebView2 browser panes for built-in and custom sites, runs login detection in the
 * background, and handles the two destructive menu actions: clearing login data and a full reset.
 * Each pane is created lazily. On first use its core is created from the shared environment, then
 * handlers are attached and the first navigation is started. The two menu handlers share the
 * destructivePromptOpen flag. Custom panes are selected through the activeView string, and
 * per-view timing is kept in the navStarted dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    internal sealed partial class ShellForm : Form
    {
        /// <summary>
        /// Does nothing once the view already has a core, so calling it again never attaches the
        /// handlers twice or repeats the first navigation.
        /// </summary>
        private async Task InitializeAsync(WebView2 view)
        {
            if (view.CoreWebView2 is null)
            {
                await view.EnsureCoreWebView2Async(environment);
                // Configuration runs only after EnsureCoreWebView2Async has finished, because the
                // handler wiring below needs view.CoreWebView2.
                BrowserSetup.Configure(view, OpenPopup);
                view.CoreWebView2.WebMessageReceived += OnWebMessage;
                view.CoreWebView2.SourceChanged += (s, e) =>
                {
                    // Background panes raise SourceChanged as well, so only the pane that
                    // activeView currently resolves to refreshes the header.
                    if (ReferenceEquals(view, GetView(activeView))) UpdateSiteHeader();
                };
                view.NavigationStarting += OnNavigationStarting;
                view.NavigationCompleted += OnNavigationCompleted;
                view.NavigationCompleted += OnGptNavigationCompleted;
                // Each known view gets its own content handler and start URL. A view matching none
                // of these branches still gets the shared handlers but no navigation.
                if (view == gemini) { view.CoreWebView2.NavigationCompleted += OnGeminiNavigationCompleted; view.CoreWebView2.Navigate(GeminiUrl); }
                else if (view == gpt) { view.CoreWebView2.NavigationCompleted += OnChatGptContentCompleted; view.CoreWebView2.Navigate(ChatGptUrl); }
                else if (view == grok) { view.CoreWebView2.NavigationCompleted += OnGrokContentCompleted; view.CoreWebView2.Navigate(GrokUrl); }
                else if (view == deepSeek) { view.CoreWebView2.NavigationCompleted += OnDeepSeekContentCompleted; view.CoreWebView2.Navigate(DeepSeekUrl); }
                else if (view == generic) { view.CoreWebView2.NavigationCompleted += OnGenericNavigationCompleted; view.CoreWebView2.NavigationCompleted += OnGenericContentCompleted; if (!string.IsNullOrEmpty(currentSiteUrl)) view.CoreWebView2.Navigate(currentSiteUrl); }
                view.CoreWebView2.NavigationCompleted += DiagnosticsService.TagNavigationCompleted(DiagnosticsService.ViewId(view));
                PostActiveState();
            }
        }

        /// <summary>
        /// Runs as async void, so every exception is caught here. It returns silently when there is
        /// no detector or no core to detect with.
        /// </summary>
        private async void DetectAllInBackground()
        {
            if (loginDetector is null) return;
            var core = GetDetectionCore();
            if (core is null) return;
            try { await loginDetector.CheckAllAsync(core); }
            catch (Exception ex)
            {
                EggLog.Write("startup detection failed: " + ex.Message);
            }
        }

        private async void ClearLoginDataMenu_Click(object sender, EventArgs e)
        {
            // Both destructive handlers share this flag. Because the handler yields at its awaits,
            // a second click can arrive mid-operation and is dropped.
            if (destructivePromptOpen) { Log("login-clear ignored (prompt open)"); return; }
            destructivePromptOpen = true;
            try
            {
                // Returning here still passes through the outer finally, so the flag is reset.
                if (EggConfig.DebugEnabled)
                {
                    MessageBox.Show(this, "调试模式：未清除登录数据。", AppInfo.Name,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Any answer other than Yes, including closing the box, cancels the action.
                if (MessageBox.Show(this,
                        "所有站点将退出登录，自定义站点和收藏保留。" + Environment.NewLine + "确定继续？",
                        AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                UseWaitCursor = true;
                try
                {
                    await ClearLoginDataAsync();
                    // Views whose core was never created are skipped. Only loaded pages are
                    // reloaded against the cleared data.
                    foreach (var view in AllViews())
                        if (view.CoreWebView2 is not null) view.CoreWebView2.Reload();
                    Log("login-data-cleared");
                    SelectFirstVisibleSite();
                }
                catch (Exception ex)
                {
                    // Only the exception type name is logged, not its message.
                    Log("login-data-clear failed: " + ex.GetType().Name);
                    MessageBox.Show(this, "清除登录数据失败。", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { UseWaitCursor = false; }
            }
            finally { destructivePromptOpen = false; }
        }

        /// <summary>
        /// Follows the same guard, debug and confirm steps as clearing login data, then also
        /// deletes stored files and ends with a restart.
        /// </summary>
        private async void ResetMenu_Click(object sender, EventArgs e)
        {
            if (destructivePromptOpen) { Log("app-reset ignored (prompt open)"); return; }
            destructivePromptOpen = true;
            try
            {
                if (EggConfig.DebugEnabled)
                {
                    MessageBox.Show(this, "调试模式：未执行重置。", AppInfo.Name,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show(this,
                        "将清除登录、自定义站点、收藏、图标和彩蛋进度，恢复初装状态。" + Environment.NewLine + "确定继续？",
                        AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

                UseWaitCursor = true;
                try
                {
                    await ClearLoginDataAsync();
                    // Persistence is switched off on both stores before their files are deleted
                    // below.
                    if (siteStore is not null) siteStore.Persist = false;
                    if (eggState is not null) eggState.Persist = false;
                    if (supportForm is not null && !supportForm.IsDisposed) supportForm.Close();

                    // 持久化文件：支持的东西都删，下次启动按初装处理。
                    TryDeleteFile(EggConfig.SitesFilePath);
                    TryDeleteFile(EggConfig.FavoritesFilePath);
                    TryDeleteFile(EggConfig.StateFilePath);
                    TryDeleteFile(EggConfig.UsageFilePath);
                    // The cache is cleared and the unlock count refreshed after the state file is
                    // gone, so the count reflects the reset state.
                    UpdateService.ClearCache();
                    RefreshUnlockCount();
                    TryDeleteDirectory(EggConfig.IconsDirectory);
                    // 支持窗口 profile 可能正被 WebView2 占用，删不掉就标记，下次启动由 Program 清理
                    if (!TryDeleteDirectory(EggConfig.SupportProfileDirectory))
                    {
                        // A failure to write the marker is swallowed, so the reset still
                        // completes.
                        try { File.WriteAllText(Path.Combine(EggConfig.StateDirectory, "support-reset.pending"), "1"); }
                        catch { }
                    }
                    Log("app-reset");
                    MessageBox.Show(this, "已重置，程序将重启。", AppInfo.Name,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The flag is set before Close so that whatever handles closing can see that a
                    // restart was requested.
                    RestartRequested = true;
                    Close();
                }
                catch (Exception ex)
                {
                    Log("app-reset failed: " + ex.GetType().Name);
                    MessageBox.Show(this, "重置失败。", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // On success the form closes, so the wait cursor is reset only on this failure
                    // path.
                    UseWaitCursor = false;
                }
            }
            finally { destructivePromptOpen = false; }
        }

        /// <summary>
        /// The pane is laid out and reported as active before its core exists, then laid out again
        /// once initialization finishes.
        /// </summary>
        private async void ActivateCustomViewAsync(string id)
        {
            if (siteStore is null || string.IsNullOrEmpty(id)) return;
            var found = siteStore.Find(id);
            if (found is null) return;
            // The key takes the form "custom:" plus the id, so id "abc" becomes "custom:abc".
            activeView = "custom:" + id;
            var view = GetOrCreateCustomView(id);
            LayoutViews();
            PostActiveState();
            try { await EnsureCustomViewAsync(id, found, view); }
            catch (Exception ex) { Log("custom view init failed: " + ex.Message); return; }
            LayoutViews(); PostActiveState();
            view.Focus();
            ClearFocusAsync(view);
            await InjectSwitcherAsync(view, true);
        }

        private async Task EnsureCustomViewAsync(string id, CustomSiteData site, WebView2 view)
        {
            // The handlers and the first navigation happen only once per view.
            if (view.CoreWebView2 is not null) return;
            await view.EnsureCoreWebView2Async(environment);
            BrowserSetup.Configure(view, OpenPopupCustom);
            view.CoreWebView2.WebMessageReceived += OnWebMessage;
            view.CoreWebView2.SourceChanged += (s, e) =>
            {
                if (ReferenceEquals(view, GetView(activeView))) UpdateSiteHeader();
            };
            view.CoreWebView2.NavigationStarting += (sender, e) =>
            {
                // Non-HTTP navigations are cancelled before any timing is recorded.
                if (!IsHttpUrl(e.Uri)) { e.Cancel = true; return; }
                navStarted[view] = DateTime.UtcNow;
                // Starting a navigation drops the view's stored logo version.
                logoVersionByView.Remove(view);
            };
            view.CoreWebView2.NavigationCompleted += async (sender, e) =>
            {
                if (navStarted.TryGetValue(view, out var started))
                {
                    // For example, a start at 12:00:00.000 and completion at 12:00:01.250 logs
                    // nav_ms=1250.
                    var ms = (int)(DateTime.UtcNow - started).TotalMilliseconds;
                    Log("[perf] custom nav_ms=" + ms);
                }
                // The favicon is cached only after a successful navigation, but the switcher is
                // injected either way.
                if (e.IsSuccess) await CacheFaviconAsync(id, view);
                await InjectSwitcherAsync(view, true);
            };
            view.CoreWebView2.Navigate(site.Url);
        }
    }
}
