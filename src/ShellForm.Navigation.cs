/*
 * Switches among the embedded WebView2 panes: the chatgpt, grok, deepseek and gemini views, a
 * generic site view and the allstar view. Each pane is initialized lazily, and page scripts are
 * injected again after a switch. ShowView and OpenSite set activeView, lay out and post state
 * before any await, so the selection shows even while initialization is pending or fails.
 * InjectActiveView serves the current pane, while InjectAllDrawers covers every pane and merges
 * overlapping calls through injectBusy and injectPending. Favicons are fetched, size-checked,
 * re-encoded to PNG and cached as data URIs, then the site list is posted again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    internal sealed partial class ShellForm : Form
    {
        /// <summary>
        /// Any exception is swallowed, so a failed fetch leaves faviconCache[id] as it was.
        /// </summary>
        private async Task CacheFaviconAsync(string id, WebView2 view)
        {
            try
            {
                if (view.CoreWebView2 == null)
                {
                    return;
                }

                using (Stream stream = await view.CoreWebView2.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png))
                {
                    // A null stream counts as no favicon, and the read is capped at 262144 bytes.
                    byte[] raw = stream == null ? null : ReadStreamCapped(stream, 262144);
                    if (raw == null || raw.Length == 0)
                    {
                        return;
                    }

                    using (MemoryStream buffer = new MemoryStream(raw))
                    {
                        // Decodes with validation off only to read the size, rejecting anything
                        // outside 1 to 4096 pixels per side before a full Bitmap is built.
                        using (Image probe = Image.FromStream(buffer, false, false))
                        {
                            if (probe.Width <= 0 || probe.Height <= 0 || probe.Width > 4096 || probe.Height > 4096)
                            {
                                return;
                            }
                        }

                        // The probe decode moved the stream position, so it must be rewound or the
                        // Bitmap would read from the end.
                        buffer.Position = 0L;
                        using (Bitmap bitmap = new Bitmap(buffer))
                        {
                            string error;
                            byte[] png = ResizePng(bitmap, out error);
                            // The re-encoded PNG is held to the same 262144-byte limit, which
                            // keeps the base64 part at most 349528 characters.
                            if (png == null || png.Length <= 0 || png.Length > 262144)
                            {
                                return;
                            }

                            faviconCache[id] = "data:image/png;base64," + Convert.ToBase64String(png);
                            // The list is posted again so the page picks up the new icon.
                            PostSites();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads inject-chatgpt.js from the application folder on every call and runs it in the gpt
        /// view. A missing file is logged only the first time, through chatGptScriptWarned.
        /// </summary>
        private async Task InjectChatGptSidebarAsync()
        {
            if (!initialized)
            {
                return;
            }

            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inject-chatgpt.js");
                if (!File.Exists(path))
                {
                    if (!chatGptScriptWarned)
                    {
                        chatGptScriptWarned = true;
                        Log("chatgpt script missing: " + path);
                    }
                    return;
                }

                string script = File.ReadAllText(path);
                await gpt.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Log("chatgpt inject failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Any name other than the three listed falls back to gemini, so "site" or null shows
        /// gemini.
        /// </summary>
        private async void ShowView(string view)
        {
            if (view != "chatgpt" && view != "grok" && view != "deepseek")
            {
                view = "gemini";
            }

            activeView = view;
            LayoutViews();
            PostActiveState();
            // State is updated before this check, so the layout follows the selection even before
            // initialization.
            if (!initialized)
            {
                return;
            }

            WebView2 target = GetView(view);
            if (target == null)
            {
                return;
            }

            try
            {
                if (target.CoreWebView2 == null)
                {
                    // After lazy creation, layout and state are posted again because the core now
                    // exists.
                    await EnsureViewOnceAsync(target);
                    LayoutViews();
                    PostActiveState();
                }
            }
            catch (Exception ex)
            {
                Log("view init failed: " + ex.Message);
                return;
            }

            // Focus, blur and injection only run once the view has a core.
            target.Focus();
            ClearFocusAsync(target);
            InjectActiveView();
        }

        /// <summary>
        /// Non-http URLs are ignored. sameSite compares with currentSiteUrl case-insensitively
        /// before that field is overwritten.
        /// </summary>
        private async void OpenSite(string url)
        {
            if (!IsHttpUrl(url))
            {
                return;
            }

            bool sameSite = string.Equals(currentSiteUrl, url, StringComparison.OrdinalIgnoreCase);
            currentSiteUrl = url;
            activeView = "site";
            LayoutViews();
            PostActiveState();

            try
            {
                // First use creates the core. The same URL keeps the current page only when it is
                // loaded, the last navigation succeeded and no enter is pending, and otherwise
                // reloads. A different URL navigates.
                if (generic.CoreWebView2 == null)
                {
                    await EnsureViewOnceAsync(generic);
                }
                else if (sameSite)
                {
                    string source = generic.Source == null ? string.Empty : generic.Source.ToString();
                    bool loaded = source.Length > 0 && !string.Equals(source, "about:blank", StringComparison.OrdinalIgnoreCase);
                    if (!enterPending && genericNavOk && loaded)
                    {
                        Log("site switch without reload");
                    }
                    else
                    {
                        generic.CoreWebView2.Reload();
                    }
                }
                else
                {
                    generic.CoreWebView2.Navigate(url);
                }

                LayoutViews();
                PostActiveState();
                generic.Focus();
                ClearFocusAsync(generic);
                await InjectSwitcherAsync(generic, true);
            }
            catch (Exception ex)
            {
                // Clearing currentSiteUrl makes a retry with the same URL take the navigate path
                // instead of sameSite. A pending enter is cancelled and the generic view is shown
                // with allstar hidden.
                currentSiteUrl = null;
                Log("site load failed: " + ex.Message);
                if (enterPending)
                {
                    enterPending = false;
                    enterTimer.Stop();
                    ShowGenericBehindOverlay();
                    HideAllstar();
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: blurs the focused element about 120 ms after the call and again about
        /// 470 ms after it, so focus the page takes after the first pass is also cleared. Errors
        /// are ignored.
        /// </summary>
        private async void ClearFocusAsync(WebView2 view)
        {
            if (view == null || view.CoreWebView2 == null)
            {
                return;
            }

            const string blurScript = "if(document.activeElement && document.activeElement.blur) document.activeElement.blur();";
            try
            {
                await Task.Delay(120);
                await view.CoreWebView2.ExecuteScriptAsync(blurScript);
                await Task.Delay(350);
                await view.CoreWebView2.ExecuteScriptAsync(blurScript);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The site view injects into generic. Other views use GetView, and chatgpt also gets the
        /// sidebar script.
        /// </summary>
        private async void InjectActiveView()
        {
            if (!initialized)
            {
                return;
            }

            if (activeView == "site")
            {
                await InjectSwitcherAsync(generic, true);
                return;
            }

            WebView2 view = GetView(activeView);
            await InjectSwitcherAsync(view, true);
            if (activeView == "chatgpt")
            {
                await InjectChatGptSidebarAsync();
            }
        }

        /// <summary>
        /// Injects into every view with false, unlike the true used for the active view. A call
        /// made during a run only sets injectPending, and when the run ends exactly one rerun
        /// follows, however many calls arrived.
        /// </summary>
        private async void InjectAllDrawers()
        {
            if (!initialized)
            {
                return;
            }

            if (injectBusy)
            {
                injectPending = true;
                return;
            }

            injectBusy = true;
            try
            {
                foreach (WebView2 view in AllViews())
                {
                    await InjectSwitcherAsync(view, false);
                }

                if (activeView == "chatgpt")
                {
                    await InjectChatGptSidebarAsync();
                }
            }
            finally
            {
                // Cleared in finally so an injection that throws cannot leave later calls queued
                // forever.
                injectBusy = false;
            }

            if (injectPending)
            {
                injectPending = false;
                InjectAllDrawers();
                return;
            }

            // State is posted only after the last queued run.
            PostActiveState();
        }

        /// <summary>
        /// Does nothing once the core exists, so the settings, folder mapping and event handlers
        /// are applied only once. Dev tools follow EggConfig.DebugEnabled.
        /// </summary>
        private async Task EnsureAllstarAsync()
        {
            if (allstar.CoreWebView2 != null)
            {
                return;
            }

            await allstar.EnsureCoreWebView2Async(environment);
            CoreWebView2Settings settings = allstar.CoreWebView2.Settings;
            settings.IsWebMessageEnabled = true;
            settings.AreDevToolsEnabled = EggConfig.DebugEnabled;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
            string assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
            // Serves the assets folder under tlr-egg.local with cross-origin access denied.
            allstar.CoreWebView2.SetVirtualHostNameToFolderMapping("tlr-egg.local", assets, CoreWebView2HostResourceAccessKind.DenyCors);
            allstar.CoreWebView2.WebMessageReceived += OnAllstarMessage;
            allstar.CoreWebView2.NavigationCompleted += OnAllstarNavigationCompleted;
            allstar.DefaultBackgroundColor = Color.Black;
        }

        /// <summary>
        /// Skipped while the site view is active. If generic is already on the Bellevio host, for
        /// example the same host with another path, it only sets bellevioPreloaded and does not
        /// navigate.
        /// </summary>
        private async void PreloadTlr()
        {
            if (!initialized || activeView == "site")
            {
                return;
            }

            try
            {
                if (generic.CoreWebView2 == null)
                {
                    await EnsureViewOnceAsync(generic);
                }

                // EnsureViewOnceAsync can return without a core, so this is checked again.
                if (generic.CoreWebView2 == null)
                {
                    return;
                }

                ShowGenericBehindOverlay();
                string source = generic.Source == null ? "" : generic.Source.ToString();
                if (string.Equals(EggConfig.HostOf(source), EggConfig.HostOf(EggConfig.BellevioUrl), StringComparison.OrdinalIgnoreCase))
                {
                    bellevioPreloaded = true;
                    return;
                }

                generic.CoreWebView2.Navigate(EggConfig.BellevioUrl);
            }
            catch (Exception ex)
            {
                Log("tlr preload failed: " + ex.Message);
            }
        }
    }
}
