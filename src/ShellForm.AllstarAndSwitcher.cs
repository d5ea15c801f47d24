/*
 * Drives two WebView2 features of the shell window: a one-time animation page and the script
 * bundle injected into site views. PlayAllstarAnimation decides whether to play, prepares the
 * animation view, restarts a timer and navigates. It falls back to OpenTlrSite whenever playback
 * cannot start, and HideAllstarAfterReveal hides the view shortly after the reveal.
 * InjectSwitcherAsync loads logo assets, the drawer UI library and the switcher script into a view
 * in a fixed order, then posts sites, favorites and optionally the active state. Script text is
 * read from disk once and cached in fields shared by every view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    internal sealed partial class ShellForm : Form
    {
        /// <summary>
        /// Because this is async void, callers cannot await it. The allstarPlaying flag is what
        /// stops a second run while the first is still setting up.
        /// </summary>
        private async void PlayAllstarAnimation(bool replay)
        {
            if (CrashReport.SafeMode) return;
            if (allstarPlaying || !initialized || eggState == null) return;
            lastEnterHandled = DateTime.MinValue;
            // In debug mode the watched flag comes from an in-memory field instead of the
            // persisted egg state.
            bool watched = EggConfig.DebugEnabled ? debugWatched : eggState.IsWatched();
            // A replay request ignores the watched flag. A normal request for an already watched
            // animation goes straight to the site.
            if (!replay && watched)
            {
                Log("allstar skipped (already watched)");
                OpenTlrSite();
                return;
            }
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", EggConfig.AnimationFileName);
            if (!File.Exists(path))
            {
                Log("allstar file missing: " + path);
                OpenTlrSite();
                return;
            }

            // These flags are set before the first await, so a call arriving during
            // EnsureAllstarAsync is turned away by the guard above.
            allstarPlaying = true;
            allstarReady = false;
            allstarReplay = replay;
            // Captures the view showing before the animation.
            allstarReturnView = GetView(activeView);
            Log("allstar play start replay=" + replay);
            try
            {
                await EnsureAllstarAsync();
            }
            catch (Exception ex)
            {
                Log("allstar init failed: " + ex.Message);
                HideAllstar();
                OpenTlrSite();
                return;
            }

            allstar.Visible = true;
            allstar.BringToFront();
            allstar.Focus();
            UpdateSiteHeader();
            allstarTimer.Stop();
            // The timer is stopped before its interval changes, so a pending run restarts from a
            // full 3000 ms.
            allstarTimer.Interval = 3000;
            allstarTimer.Start();
            PreloadTlr();

            // A replay appends "?replay=1" after the animation file name, so replay and first play
            // use different addresses.
            string url = "https://tlr-egg.local/" + EggConfig.AnimationFileName + (replay ? "?replay=1" : "");
            string currentUrl = allstar.Source == null ? "" : allstar.Source.ToString();
            try
            {
                // When the view already shows this exact address (ignoring case), it is reloaded
                // so the page starts over.
                if (string.Equals(currentUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    allstar.CoreWebView2.Reload();
                }
                else
                {
                    allstar.CoreWebView2.Navigate(url);
                }
            }
            catch (Exception ex)
            {
                Log("allstar navigate failed: " + ex.Message);
                // Once the view is visible, a navigation exception goes through FailAnimation
                // rather than the HideAllstar/OpenTlrSite path used when setup fails.
                FailAnimation("navigate threw");
            }
        }

        private async void HideAllstarAfterReveal()
        {
            try
            {
                // The 250 ms wait lets the reveal show before hiding. Because the form may be
                // disposed during the wait, it is checked before HideAllstar runs.
                await Task.Delay(250);
                if (IsDisposed) return;
                HideAllstar();
            }
            catch (Exception ex)
            {
                Log("allstar cleanup error: " + ex.Message);
            }
        }

        private async Task InjectSwitcherAsync(WebView2 view, bool postState)
        {
            try
            {
                // Returns quietly when the shell is not initialized or the view has no core yet,
                // leaving injection to a later call.
                if (view == null || !initialized || view.CoreWebView2 == null) return;
                string switcherPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inject-switcher.js");
                if (!File.Exists(switcherPath))
                {
                    // One flag covers both missing-file cases, so this form logs at most one of
                    // them, and only a missing switcher script shows a message box.
                    if (!injectScriptWarned)
                    {
                        injectScriptWarned = true;
                        Log("switcher script missing: " + switcherPath);
                        MessageBox.Show(this, "缺少注入脚本 inject-switcher.js，抽屉和彩蛋入口不可用。", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }
                try
                {
                    // The injected page sets this flag, so a second injection into the same
                    // document stops here. If the probe throws, the exception is swallowed and
                    // injection proceeds.
                    string installed = await view.CoreWebView2.ExecuteScriptAsync("window.__gptShellSwitcherInstalled===true?1:0");
                    // ExecuteScriptAsync returns JSON text, so the value may arrive quoted. Both a
                    // bare 1 and "1" count as installed.
                    if (!string.IsNullOrEmpty(installed) && installed.Trim().Trim('"') == "1") return;
                }
                catch { }
                var perf = Stopwatch.StartNew();
                string assets = BuildLogoAssetsScript();
                // Logo assets are re-sent only when this view last received a different asset
                // version, for example after logoAssetVersion changes. The script text is built
                // either way.
                if (!logoVersionByView.TryGetValue(view, out string assetVersion) || assetVersion != logoAssetVersion)
                {
                    await view.CoreWebView2.ExecuteScriptAsync(assets);
                    logoVersionByView[view] = logoAssetVersion;
                }
                // JsString turns the version into a JavaScript string literal before it is
                // assigned.
                await view.CoreWebView2.ExecuteScriptAsync("window.__shellAppVersion=" + JsString(EggConfig.AppVersion) + ";");
                string uiPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bellevio-drawer-ui.js");
                if (!File.Exists(uiPath))
                {
                    if (!injectScriptWarned)
                    {
                        injectScriptWarned = true;
                        Log("drawer ui missing: " + uiPath);
                    }
                    return;
                }
                // The file is read on first use and the text is reused for every view, so later
                // edits to the file are not picked up by this form.
                if (uiLibScriptText == null) uiLibScriptText = File.ReadAllText(uiPath);
                await view.CoreWebView2.ExecuteScriptAsync(uiLibScriptText);
                // The UI library is loaded and initialised before the switcher script runs.
                await view.CoreWebView2.ExecuteScriptAsync("if (window.TLRUI) { TLRUI.init(document); }");
                if (switcherScriptText == null) switcherScriptText = File.ReadAllText(switcherPath);
                string result = await view.CoreWebView2.ExecuteScriptAsync(switcherScriptText);
                // Sites and favorites are posted only after the switcher script has run in this
                // view.
                PostSites(view);
                PostFavorites(view);
                Log("[perf] inject_ms=" + perf.ElapsedMilliseconds + " view=" + activeView);
                // Pin the drawer open for a first-run user.
                if (firstRunDrawer && usage.Count == 0)
                {
                    // A failed post is swallowed so the remaining steps still run.
                    try { view.CoreWebView2.PostWebMessageAsString("panel-pin"); } catch { }
                }
                if (EggConfig.DebugEnabled)
                {
                    string handle = await view.CoreWebView2.ExecuteScriptAsync("(function(){var e=document.querySelector('[data-gpt-shell-hover-handle]');if(!e)return 'missing';var r=e.getBoundingClientRect();var s=getComputedStyle(e);return [Math.round(r.left),Math.round(r.top),Math.round(r.width),Math.round(r.height),window.innerWidth,window.innerHeight,s.position,s.zIndex,s.display,s.visibility].join('|');})()");
                    Log("switcher inject: " + (result == null ? "null" : result) + " handle=" + handle);
                }
                // Toasts are shown only for the active view. The unlock toast takes precedence,
                // and clearing each armed flag makes it fire at most once.
                if (view == GetView(activeView))
                {
                    if (EggConfig.DebugState == "UNLOCK" && unlockToastArmed)
                    {
                        unlockToastArmed = false;
                        StartUnlockToast(true);
                    }
                    else if (startupToastArmed)
                    {
                        startupToastArmed = false;
                        StartUnlockToast(false);
                    }
                }
                // The active state, when requested, is posted after all scripts and lists are in
                // place.
                if (postState) PostActiveState();
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps for this view and is only logged.
                Log("switcher inject failed: " + ex.Message);
            }
        }
    }
}
