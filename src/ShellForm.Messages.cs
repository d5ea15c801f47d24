/*
 * Handles what the main shell window receives from its hosted pages and from the keyboard, along
 * with the helpers those handlers use. OnWebMessage maps the sending CoreWebView2 back to a view
 * key and checks the page origin against that key. It then dispatches the message text to site
 * selection, favorites, icon, dialog and data-clearing handlers. Keyboard shortcuts go through
 * ProcessCmdKey, and a Ctrl+Shift+R hotkey is registered only while the form is active. Custom
 * site icons are decoded, scaled into PNG bytes, and either written to the icons directory or held
 * in customIconCache, which also serves data URIs to the page. Pending view creation is shared
 * through initTasks and customViewTasks, so one view is never initialized twice at the same time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    sealed partial class ShellForm : Form
    {
        /// <summary>
        /// Copies the files at each level first, then recurses into subdirectories. File.Copy is
        /// called with overwrite false, so a file that already exists in the target throws
        /// IOException and stops the copy, leaving only what was copied before it.
        /// </summary>
        static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), false);
            }

            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Returns a completed task if the view already has a core. Otherwise it returns the task
        /// stored in initTasks for that view, so concurrent callers await one InitializeAsync call.
        /// The entry is stored before anyone awaits it. If initialization faults, the faulted task
        /// stays in initTasks and later callers get that same task.
        /// </summary>
        Task EnsureViewOnceAsync(WebView2 view)
        {
            if (view.CoreWebView2 != null) return Task.FromResult(0);
            Task running;
            if (initTasks.TryGetValue(view, out running)) return running;
            Task task = InitializeAsync(view);
            initTasks[view] = task;
            return task;
        }

        /// <summary>
        /// Returns the core of the first initialized view in a fixed order. The generic view comes
        /// last, and its core is returned even when it is null, so callers can receive null if no
        /// view is ready.
        /// </summary>
        CoreWebView2 GetDetectionCore()
        {
            if (gemini.CoreWebView2 != null) return gemini.CoreWebView2;
            if (gpt.CoreWebView2 != null) return gpt.CoreWebView2;
            if (grok.CoreWebView2 != null) return grok.CoreWebView2;
            if (deepSeek.CoreWebView2 != null) return deepSeek.CoreWebView2;
            return generic.CoreWebView2;
        }

        void OpenPopup(string url)
        {
            OpenPopupInternal(url, false);
        }

        void OpenPopupCustom(string url)
        {
            OpenPopupInternal(url, true);
        }

        /// <summary>
        /// Non-http(s) URLs are dropped before any logging or form creation. The callback handles a
        /// popup opened from inside this popup by calling back in with the same custom flag, so a
        /// chain of popups keeps one mode. Each popup stays in the popups list until its FormClosed
        /// handler removes it. Show(this) makes the shell the owner.
        /// </summary>
        void OpenPopupInternal(string url, bool custom)
        {
            if (!IsHttpUrl(url)) return;
            if (custom) Log("custom popup opened");
            else EggLog.WriteUrl("open popup:", url);
            PopupForm popup = new PopupForm(environment, url, delegate(string popupUrl)
            {
                Log("popup opened");
                OpenPopupInternal(popupUrl, custom);
            }, custom);
            popup.FormClosed += delegate { popups.Remove(popup); };
            popups.Add(popup);
            popup.Show(this);
        }

        internal static bool IsHttpUrl(string url)
        {
            return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                const int WsCaption = 0x00C00000;
                CreateParams parameters = base.CreateParams;
                // Clearing the caption style bits creates the window without the system title bar,
                // while every other style from the base class is kept.
                parameters.Style &= ~WsCaption;
                return parameters;
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            // The replay hotkey exists only while this window is active, so Ctrl+Shift+R is not
            // taken from other applications while the user works in them.
            base.OnActivated(e);
            RegisterReplayHotkey();
        }

        protected override void OnDeactivate(EventArgs e)
        {
            UnregisterReplayHotkey();
            base.OnDeactivate(e);
        }

        protected override void WndProc(ref Message m)
        {
            const int WmHotkey = 0x0312;
            // WM_HOTKEY carries the registered id in WParam. A matching message is consumed and
            // not passed to the base procedure, and it does nothing while the animation is already
            // playing.
            if (m.Msg == WmHotkey && m.WParam.ToInt32() == ReplayHotkeyId)
            {
                if (!allstarPlaying) PlayAllstarAnimation(true);
            }
            else base.WndProc(ref m);
        }

        void RegisterReplayHotkey()
        {
            const uint ModControl = 0x0002;
            const uint ModShift = 0x0004;
            // Registers only when debug is enabled and nothing is registered yet, so repeated
            // activation does not register twice. The flag holds the RegisterHotKey result, so a
            // failed registration is never unregistered.
            if (!EggConfig.DebugEnabled || replayHotkeyRegistered) return;
            replayHotkeyRegistered = RegisterHotKey(Handle, ReplayHotkeyId, ModControl | ModShift, (uint)Keys.R);
        }

        void UnregisterReplayHotkey()
        {
            // Skipping when nothing is registered means deactivating a window that never got the
            // hotkey makes no call to UnregisterHotKey.
            if (!replayHotkeyRegistered) return;
            UnregisterHotKey(Handle, ReplayHotkeyId);
            replayHotkeyRegistered = false;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While the animation plays, the four shortcuts handled below are consumed and do
            // nothing, so they cannot toggle the pane, restart the replay, simulate a login or
            // open DevTools mid-animation. All other keys still go to the base class.
            if (allstarPlaying)
            {
                if (keyData == (Keys.Control | Keys.Shift | Keys.G) ||
                    keyData == (Keys.Control | Keys.Shift | Keys.U) ||
                    keyData == (Keys.Control | Keys.Shift | Keys.R) ||
                    keyData == Keys.F12)
                {
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            // The order of checks matters: the debug replay is tested before the pane toggle. Each
            // handled shortcut returns true so the key does not also reach the focused control.
            if (EggConfig.DebugEnabled && keyData == (Keys.Control | Keys.Shift | Keys.R))
            {
                PlayAllstarAnimation(true);
                return true;
            }

            if (keyData == (Keys.Control | Keys.Shift | Keys.G))
            {
                TogglePane();
                return true;
            }

            if (EggConfig.DebugEnabled && EggConfig.DebugState == "A4" && keyData == (Keys.Control | Keys.Shift | Keys.U))
            {
                SimulateFifthLogin();
                return true;
            }

            // F12 is consumed whenever initialization is done and debug is on, even if the active
            // view has no core and no DevTools window can open.
            if (keyData == Keys.F12 && initialized && EggConfig.DebugEnabled)
            {
                WebView2 view = GetView(activeView);
                if (view != null && view.CoreWebView2 != null) view.CoreWebView2.OpenDevToolsWindow();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        internal static void Log(string message)
        {
            EggLog.Write(message);
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The sender is mapped back to a view by reference identity. A core that belongs to no
            // known view is rejected before its source is even read.
            CoreWebView2 core = sender as CoreWebView2;
            string ownerKey = ViewKeyForCore(core);
            if (ownerKey == null) { EggLog.Write("web message rejected: unknown view"); return; }
            string source = e.Source == null ? "" : e.Source;
            Uri uri;
            // The origin must be an absolute http(s) URI whose host fits the owning view. For
            // example, a message from a custom view may come only from that site's host or one of
            // its subdomains.
            bool trusted = Uri.TryCreate(source, UriKind.Absolute, out uri) &&
                           (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) &&
                           HostMatchesOwner(ownerKey, uri.Host);
            if (!trusted) { EggLog.Write("web message rejected: origin"); return; }
            string message;
            // TryGetWebMessageAsString throws when the page posted a non-string value, for example
            // a JSON object. That case is logged and the message is dropped.
            try { message = e.TryGetWebMessageAsString(); }
            catch (Exception ex) { Log("web message parse failed: " + ex.Message); return; }
            // Any message beginning with "select" clears the first-run drawer flag, including the
            // "select-site|" and "select-custom|" forms. This happens before the size check.
            if (message != null && message.StartsWith("select", StringComparison.Ordinal))
            {
                firstRunDrawer = false;
            }
            // Messages longer than 4096 characters are logged as oversize and not handled. Only
            // messages within the cap are written to the message log.
            if (message != null && message.Length > 4096) { EggLog.Write("web message ignored: oversize"); return; }
            EggLog.WriteMessage(message);
            if (message == "toggle-gpt-pane") TogglePane();
            else if (message == "egg-open")
            {
                Log("egg-open");
                if (toastShouldShow) StopUnlockToast(true);
                PlayAllstarAnimation(false);
            }
            else if (message == "egg-replay")
            {
                // A replay request from the page is honoured only in debug mode or once the egg
                // state reports itself unlocked.
                if (EggConfig.DebugEnabled || (eggState != null && eggState.IsUnlocked()))
                {
                    Log("egg-replay");
                    PlayAllstarAnimation(true);
                }
            }
            else if (message == "egg-toast-dismiss")
            {
                if (toastShouldShow) StopUnlockToast(true);
            }
            else if (message == "egg-toast-shown")
            {
                if (toastShouldShow)
                {
                    // Restarting the timer with a 4000 ms interval starts the toast's dismissal
                    // countdown from the moment the page reports the toast as visible.
                    toastTimer.Stop();
                    toastTimer.Interval = 4000;
                    toastTimer.Start();
                }
            }
            else if (message == "select-gemini") { SelectBuiltinSite("gemini"); }
            else if (message == "select-chatgpt") { SelectBuiltinSite("chatgpt"); }
            else if (message == "select-grok") { SelectBuiltinSite("grok"); }
            else if (message == "select-deepseek") { SelectBuiltinSite("deepseek"); }
            else if (message.StartsWith("select-site|", StringComparison.Ordinal))
            {
                // The text after the prefix may carry a second "|" segment, which is cut off.
                // Example: "select-site|Abc|7" gives rawSiteId "Abc|7", serialSplit 3, and siteId
                // "abc".
                string rawSiteId = message.Substring("select-site|".Length);
                int serialSplit = rawSiteId.IndexOf('|');
                string siteId = (serialSplit >= 0 ? rawSiteId.Substring(0, serialSplit) : rawSiteId).Trim().ToLowerInvariant();
                // The "tlr" id skips the AiUrls lookup and opens a fixed URL from EggConfig.
                if (siteId == "tlr")
                {
                    RecordUsage("tlr");
                    OpenSite(EggConfig.BellevioUrl);
                }
                else
                {
                    // Lookup and the block check use the mapped key, but usage is recorded under
                    // the raw siteId. An id with no entry in AiUrls is ignored without logging.
                    string key = EggConfig.ToEggId(siteId);
                    string siteUrl;
                    if (EggConfig.AiUrls.TryGetValue(key, out siteUrl))
                    {
                        if (IsSiteBlocked(key)) return;
                        RecordUsage(siteId);
                        OpenSite(siteUrl);
                    }
                }
            }
            else if (message.StartsWith("select-custom|", StringComparison.Ordinal))
            {
                SelectCustomSite(message.Substring("select-custom|".Length).Trim());
            }
            else if (message.StartsWith("site-icon|", StringComparison.Ordinal))
            {
                ShowIconDialog(message.Substring("site-icon|".Length).Trim());
            }
            else if (message == "open-support") OpenSupportWindow();
            else if (message == "open-privacy") OpenPrivacyPage();
            else if (message == "site-add-request") ShowSiteAddDialog();
            else if (message.StartsWith("site-remove|", StringComparison.Ordinal))
            {
                RemoveSite(message.Substring("site-remove|".Length).Trim());
            }
            else if (message == "sites-restore")
            {
                // Restoring happens only after the user answers Yes in a confirmation box.
                // PostSites then sends the refreshed list back to the page.
                if (siteStore == null) return;
                if (MessageBox.Show(this,
                        "恢复默认站点？" + Environment.NewLine + "（自定义站点不受影响）",
                        AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                siteStore.RestoreDefaults();
                Log("sites restored");
                PostSites();
            }
            else if (message.StartsWith("favorite-add:", StringComparison.Ordinal))
            {
                // Keys are trimmed and lower-cased before checks, so " Foo " and "foo" are the
                // same favorite. A key is added only if it is allowed and not already present, and
                // the save and post happen only when the list changes.
                string key = message.Substring("favorite-add:".Length).Trim().ToLowerInvariant();
                if (IsFavoriteKeyAllowed(key) && !favorites.Contains(key))
                {
                    favorites.Add(key);
                    SaveFavorites();
                    PostFavorites();
                }
            }
            else if (message.StartsWith("favorite-remove:", StringComparison.Ordinal))
            {
                string key = message.Substring("favorite-remove:".Length).Trim().ToLowerInvariant();
                // Removal has no allow check. If the key is not in the list, Remove returns false
                // and nothing is saved or posted.
                if (favorites.Remove(key))
                {
                    SaveFavorites();
                    PostFavorites();
                }
            }
            else if (message == "login-clear")
            {
                // Clearing login data and resetting the app are refused when the message came from
                // a custom site's view. Only built-in views, whose hosts passed IsAllowedHost, can
                // trigger them.
                if (ownerKey.StartsWith("custom:", StringComparison.Ordinal)) return;
                ClearLoginDataMenu_Click(this, EventArgs.Empty);
            }
            else if (message == "app-reset")
            {
                if (ownerKey.StartsWith("custom:", StringComparison.Ordinal)) return;
                ResetMenu_Click(this, EventArgs.Empty);
            }
        }

        async Task ClearLoginDataAsync()
        {
            // Iterates over a copy of the list because closing a popup runs its FormClosed
            // handler, which removes it from popups. Changing the list while enumerating it
            // directly would throw.
            foreach (PopupForm popup in new List<PopupForm>(popups)) popup.CloseForClear();

            WebView2[] ownViews = new WebView2[] { gemini, gpt, grok, deepSeek, generic };
            string failedView = null;

            // Each built-in view is cleared on its own. A view without a core is counted as a
            // failure and skipped, and failedView keeps only the first failure it meets.
            for (int i = 0; i < ownViews.Length; i++)
            {
                WebView2 view = ownViews[i];
                if (view.CoreWebView2 == null)
                {
                    if (failedView == null)
                        failedView = DescribeView(view);
                    continue;
                }

                try
                {
                    CoreWebView2Profile profile = view.CoreWebView2.Profile;
                    try
                    {
                        // The profile call clears cookies and all DOM storage for the whole
                        // profile. The script in the catch block is the fallback when this call
                        // throws.
                        await profile.ClearBrowsingDataAsync(
                            CoreWebView2BrowsingDataKinds.AllDomStorage | CoreWebView2BrowsingDataKinds.Cookies);
                    }
                    catch
                    {
                        // This script affects only the origin of the page currently loaded in the
                        // view. It clears local and session storage, expires each visible cookie
                        // by name at path "/", deletes IndexedDB databases where they can be
                        // listed, and deletes Cache Storage entries.
                        await view.CoreWebView2.ExecuteScriptAsync(
                            "localStorage.clear();" +
                            "sessionStorage.clear();" +
                            "document.cookie.split(';').forEach(function(c){document.cookie=c.trim().split('=')[0]+'=;max-age=0;path=/';});" +
                            "if(indexedDB&&indexedDB.databases){indexedDB.databases().then(function(dbs){dbs.forEach(function(d){indexedDB.deleteDatabase(d.name)})}).catch(function(){})}else if(window.indexedDB){try{indexedDB.deleteDatabase('_')}catch(e){}}" +
                            "if(caches){caches.keys().then(function(ks){ks.forEach(function(k){caches.delete(k)})});caches.delete('google-material-icons-cache')}");
                    }
                }
                catch
                {
                    if (failedView == null)
                        failedView = DescribeView(view);
                }
            }

            // The logged result covers the five built-in views in ownViews.
            if (failedView == null)
                Log("login-data-cleared");
            else
                Log("login-data-clear-partial failed=" + failedView);

            // Custom views are cleared with the same primary call and script fallback, and their
            // keys are recorded with the "custom:" prefix.
            foreach (var entry in customViews)
            {
                WebView2 view = entry.Value;
                if (view.CoreWebView2 == null)
                {
                    if (failedView == null)
                        failedView = "custom:" + entry.Key;
                    continue;
                }

                try
                {
                    CoreWebView2Profile profile = view.CoreWebView2.Profile;
                    try
                    {
                        await profile.ClearBrowsingDataAsync(
                            CoreWebView2BrowsingDataKinds.AllDomStorage | CoreWebView2BrowsingDataKinds.Cookies);
                    }
                    catch
                    {
                        await view.CoreWebView2.ExecuteScriptAsync(
                            "localStorage.clear();" +
                            "sessionStorage.clear();" +
                            "document.cookie.split(';').forEach(function(c){document.cookie=c.trim().split('=')[0]+'=;max-age=0;path=/';});" +
                            "if(indexedDB&&indexedDB.databases){indexedDB.databases().then(function(dbs){dbs.forEach(function(d){indexedDB.deleteDatabase(d.name)})}).catch(function(){})}else if(window.indexedDB){try{indexedDB.deleteDatabase('_')}catch(e){}}" +
                            "if(caches){caches.keys().then(function(ks){ks.forEach(function(k){caches.delete(k)})});caches.delete('google-material-icons-cache')}");
                    }
                }
                catch
                {
                    if (failedView == null)
                        failedView = "custom:" + entry.Key;
                }
            }
        }

        /// <summary>
        /// An async void wrapper, so event-style callers can start the clearing without awaiting
        /// it.
        /// </summary>
        async void ClearLoginData()
        {
            await ClearLoginDataAsync();
        }

        static void TryDeleteFile(string path)
        {
            // Deletion errors, such as a locked file or a denied path, are swallowed, so callers
            // cannot tell whether the file is gone.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* ignore */ }
        }

        static bool TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch { /* ignore */ }
            // Success is judged by whether the directory exists afterwards, so a path that never
            // existed also returns true.
            return !Directory.Exists(path);
        }

        /// <summary>
        /// Builds a double-quoted literal, escaping only '"' and '\\' with a backslash. null
        /// becomes "". Example: a"b\c becomes "a\"b\\c". Every other character is copied unchanged.
        /// </summary>
        static string JsString(string value)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            string text = value ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"' || c == '\\') sb.Append('\\');
                sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        void EnsureNetHint()
        {
            // The label and its timer are created once, on first use. The Tick handler hides the
            // hint 8 seconds after the timer was last started.
            if (netHint != null) return;
            netHint = new Label();
            netHint.AutoSize = false;
            netHint.TextAlign = ContentAlignment.MiddleCenter;
            netHint.BackColor = Color.FromArgb(32, 33, 36);
            netHint.ForeColor = Color.White;
            netHint.Font = UiFont.Make("Microsoft YaHei UI", 10F);
            netHint.Visible = false;
            surface.Controls.Add(netHint);
            netHintTimer = new Timer();
            netHintTimer.Interval = 8000;
            netHintTimer.Tick += delegate { netHintTimer.Stop(); if (netHint != null) netHint.Visible = false; };
        }

        void ShowNetHint(string url)
        {
            if (IsDisposed) return;
            try
            {
                string host = "";
                // An unparsable or null url leaves host empty, which selects the generic message
                // text below.
                Uri u; if (Uri.TryCreate(url ?? "", UriKind.Absolute, out u)) host = u.Host;
                EnsureNetHint();
                Log("net hint: " + (host.Length > 0 ? host : "(unknown)"));
                netHint.Text = host.Length > 0 ? ("无法访问 " + host + "，请检查网络连接") : "无法访问该站点，请检查网络连接";
                // The width is clamped to 220–460. Example: a surface 800 px wide gives min(460,
                // 760) = 460 at x = 170, and one 200 px wide gives 220 at x = -10. The top is 72
                // px above the bottom edge, but never less than 10.
                int w = Math.Min(460, Math.Max(220, surface.ClientSize.Width - 40));
                int y = Math.Max(10, surface.ClientSize.Height - 72);
                netHint.SetBounds((surface.ClientSize.Width - w) / 2, y, w, 40);
                netHint.Visible = true;
                netHint.BringToFront();
                // Stopping before starting resets the 8-second countdown, so a repeated failure
                // keeps the hint up for the full time.
                netHintTimer.Stop(); netHintTimer.Start();
            }
            catch { }
        }

        static void OpenPrivacyPage()
        {
            // Opens the URL through the shell's default handler, and start failures are ignored.
            try { Process.Start(new ProcessStartInfo { FileName = PrivacyUrl, UseShellExecute = true }); }
            catch { /* ignore */ }
        }

        void OpenSupportWindow()
        {
            // Only one support window exists at a time. A live one is brought to the front, and
            // its FormClosed handler clears the field so the next request creates a new one.
            if (supportForm != null && !supportForm.IsDisposed)
            {
                supportForm.Activate();
                return;
            }

            supportForm = new SupportForm();
            supportForm.FormClosed += delegate { supportForm = null; };
            supportForm.Show();
        }

        static byte[] ResizePng(Bitmap src, out string error)
        {
            error = "";
            int w = src.Width;
            int h = src.Height;
            // Images larger than 4096 px on either side, or with no size, are rejected with a
            // user-facing message, and null is returned.
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096)
            {
                error = "图片尺寸过大（最大 4096×4096）。";
                return null;
            }

            int tw = w, th = h;
            // Only images larger than 128 px on some side are scaled. Both sides use one factor
            // that fits the image in 128×128, so the aspect ratio is kept. Example: 300×150 gives
            // scale min(0.4267, 0.8533), which is 128×64. Smaller images keep their size.
            if (w > 128 || h > 128)
            {
                double scale = Math.Min(128d / w, 128d / h);
                tw = Math.Max(1, (int)Math.Round(w * scale));
                th = Math.Max(1, (int)Math.Round(h * scale));
            }

            using (Bitmap dst = new Bitmap(tw, th, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(dst))
                {
                    // Drawing onto a cleared 32bpp ARGB bitmap keeps transparency in the PNG that
                    // is returned.
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, tw, th);
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    dst.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        byte[] ProcessIconFile(string path, out string error)
        {
            error = "";
            try
            {
                FileInfo info = new FileInfo(path);
                // The 5 MB file-size check runs before any decoding.
                if (info.Length > 5 * 1024 * 1024)
                {
                    error = "图片不能超过 5 MB。";
                    return null;
                }
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // With image data validation off, the probe reads the dimensions without fully
                    // decoding, so an oversized image is rejected cheaply.
                    using (Image probe = Image.FromStream(fs, false, false))
                    {
                        if (probe.Width <= 0 || probe.Height <= 0 || probe.Width > 4096 || probe.Height > 4096)
                        {
                            error = "图片尺寸过大（最大 4096×4096）。";
                            return null;
                        }
                    }
                    // The probe left the stream at some unknown position, so the stream is rewound
                    // before the full decode. The Bitmap is used inside the FileStream's using
                    // block, while the stream is still open.
                    fs.Position = 0;
                    using (Bitmap src = new Bitmap(fs))
                    {
                        return ResizePng(src, out error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O or decode exception becomes an error message for the user, and the
                // method returns null.
                error = "无法读取图片：" + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Reads in 8 KB chunks and returns null once the running total goes past maxBytes, or if a
        /// read throws. Exactly maxBytes is accepted. Example: with a 10000 byte cap, 8192 + 1808
        /// bytes pass, and one more byte returns null.
        /// </summary>
        static byte[] ReadStreamCapped(Stream stream, int maxBytes)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int total = 0;
                    for (;;)
                    {
                        int n = stream.Read(buffer, 0, buffer.Length);
                        if (n <= 0) break;
                        total += n;
                        if (total > maxBytes) return null;
                        ms.Write(buffer, 0, n);
                    }
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        string CustomIconPath(string id)
        {
            // Only ids that pass IsValidCustomId are joined into a path under the icons directory.
            // Any other id returns null.
            if (!SiteUrlRules.IsValidCustomId(id)) return null;
            return Path.Combine(EggConfig.IconsDirectory, id + ".png");
        }

        bool TryGetCustomIconData(string id, out string dataUri)
        {
            dataUri = null;
            if (!SiteUrlRules.IsValidCustomId(id)) return false;
            // The cache is checked first, so each icon file is read at most once per session.
            // Failed reads are not cached and are tried again on the next call.
            if (customIconCache.TryGetValue(id, out dataUri)) return true;
            string path = CustomIconPath(id);
            try
            {
                if (path == null || !File.Exists(path)) return false;
                byte[] bytes = File.ReadAllBytes(path);
                // Empty files and files over 256 KB are treated as having no icon.
                if (bytes.Length <= 0 || bytes.Length > 256 * 1024) return false;
                dataUri = "data:image/png;base64," + Convert.ToBase64String(bytes);
                customIconCache[id] = dataUri;
                return true;
            }
            catch { return false; }
        }

        bool SaveCustomIcon(string id, string sourcePath, out string error)
        {
            error = "";
            byte[] png = ProcessIconFile(sourcePath, out error);
            if (png == null) return false;
            // When the store does not persist, the icon is kept only in customIconCache and
            // nothing is written to disk.
            if (siteStore != null && !siteStore.Persist)
            {
                customIconCache[id] = "data:image/png;base64," + Convert.ToBase64String(png);
                return true;
            }
            try
            {
                string path = CustomIconPath(id);
                if (path == null) { error = "站点 id 无效。"; return false; }
                Directory.CreateDirectory(EggConfig.IconsDirectory);
                File.WriteAllBytes(path, png);
                // The cache is updated only after the file write succeeds, so the cache and the
                // disk stay in step.
                customIconCache[id] = "data:image/png;base64," + Convert.ToBase64String(png);
                return true;
            }
            catch (Exception ex)
            {
                error = "图标保存失败：" + ex.Message;
                return false;
            }
        }

        void DeleteCustomIcon(string id)
        {
            if (!SiteUrlRules.IsValidCustomId(id)) return;
            // A non-persisting store keeps icons only in the cache, so removing the cache entry is
            // the whole deletion.
            if (siteStore != null && !siteStore.Persist)
            {
                customIconCache.Remove(id);
                return;
            }
            try
            {
                string path = CustomIconPath(id);
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch { }
            // The cache entry is removed even if deleting the file failed, and
            // TryGetCustomIconData would then reread that file.
            customIconCache.Remove(id);
        }

        void ShowIconDialog(string id)
        {
            // The dialog opens only for an id the store knows.
            if (siteStore == null) return;
            CustomSiteData site = siteStore.Find(id);
            if (site == null) return;
            using (IconPickerForm picker = new IconPickerForm())
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                // The picker either asks for a reset, which deletes the custom icon, or supplies a
                // file path to import. After either, the site list is posted again.
                if (picker.ResetRequested)
                {
                    DeleteCustomIcon(id);
                    Log("custom-site-icon-reset");
                }
                else if (!string.IsNullOrEmpty(picker.SelectedPath))
                {
                    string err;
                    if (!SaveCustomIcon(id, picker.SelectedPath, out err))
                    {
                        MessageBox.Show(this, err, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // A failed save shows the error and returns before PostSites, so the page
                        // keeps its previous icon.
                        return;
                    }
                    Log("custom-site-icon-updated");
                }
                PostSites();
            }
        }

        void UpdateSiteHeader()
        {
            string name = AppInfo.Name;
            // During the animation, the header shows a fixed title in the normal dark colour.
            if (allstarPlaying)
            {
                if (titleDomain != null)
                {
                    titleDomain.ForeColor = Color.FromArgb(32, 33, 36);
                    titleDomain.Text = "AI全明星";
                }
                Text = name;
                return;
            }
            WebView2 view = GetView(activeView);
            string src = "";
            try
            {
                if (view != null && view.CoreWebView2 != null && view.Source != null)
                    src = view.Source.ToString();
            }
            catch { }

            Uri uri;
            // Anything that is not an absolute http(s) URI with a host clears the domain label.
            // This covers an empty source, about: pages and file URLs.
            if (!Uri.TryCreate(src, UriKind.Absolute, out uri) ||
                (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) ||
                string.IsNullOrEmpty(uri.Host))
            {
                if (titleDomain != null) titleDomain.Text = "";
                Text = name;
                return;
            }

            bool secure = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            string host = uri.Host;
            // Hosts with non-ASCII characters are shown in their ASCII (punycode) form through
            // IdnMapping. If the conversion fails, the original host is kept.
            if (HasNonAscii(host))
            {
                try { host = new IdnMapping().GetAscii(host); } catch { }
            }
            // A non-default port is shown after the host, for example "host:8443". The scheme's
            // default port is omitted.
            int port = uri.IsDefaultPort ? -1 : uri.Port;
            string display = host + (port > 0 ? ":" + port : "");
            display = MiddleEllipsis(display, 64);
            if (titleDomain != null)
            {
                // https pages get the dark colour and a lock prefix. Plain http gets an amber
                // colour and a warning prefix.
                titleDomain.ForeColor = secure ? Color.FromArgb(32, 33, 36) : Color.FromArgb(180, 83, 9);
                titleDomain.Text = (secure ? "🔒 " : "不安全 — ") + display;
            }
            Text = name;
        }

        /// <summary>
        /// Any character above 127 counts as non-ASCII.
        /// </summary>
        static bool HasNonAscii(string value)
        {
            for (int i = 0; i < value.Length; i++)
                if (value[i] > 127) return true;
            return false;
        }

        /// <summary>
        /// Keeps 13 leading and max-14 trailing characters around "…" whenever max is at least 22.
        /// Example: an 80-character value with max 64 gives 13 + 1 + 50 = 64 characters. Below
        /// that, the floors of 8 (tail) and 4 (head) apply.
        /// </summary>
        static string MiddleEllipsis(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max) return value;
            int tail = max - 14;
            if (tail < 8) tail = 8;
            int head = max - tail - 1;
            if (head < 4) head = 4;
            return value.Substring(0, head) + "…" + value.Substring(value.Length - tail);
        }

        void PruneCustomIcons()
        {
            // Pruning runs only for a persisting store, because a non-persisting one writes no
            // icon files.
            if (siteStore == null || !siteStore.Persist) return;
            try
            {
                if (!Directory.Exists(EggConfig.IconsDirectory)) return;
                string[] files = Directory.GetFiles(EggConfig.IconsDirectory, "*.png");
                for (int i = 0; i < files.Length; i++)
                {
                    string baseName = Path.GetFileNameWithoutExtension(files[i]);
                    // A PNG is deleted when its base name is not a valid custom id or no longer
                    // matches a stored site. A failed delete skips only that file.
                    if (!SiteUrlRules.IsValidCustomId(baseName) || siteStore.Find(baseName) == null)
                    {
                        try { File.Delete(files[i]); } catch { }
                    }
                }
            }
            catch { }
        }

        string ViewKeyForCore(CoreWebView2 core)
        {
            // Cores are matched by reference. Custom views get the "custom:" prefix, which other
            // handlers check to restrict what those views may do. An unknown or null core gives
            // null.
            if (core == null) return null;
            else if (ReferenceEquals(gemini.CoreWebView2, core)) return "gemini";
            else if (ReferenceEquals(gpt.CoreWebView2, core)) return "chatgpt";
            else if (ReferenceEquals(grok.CoreWebView2, core)) return "grok";
            else if (ReferenceEquals(deepSeek.CoreWebView2, core)) return "deepseek";
            else if (ReferenceEquals(generic.CoreWebView2, core)) return "site";
            foreach (KeyValuePair<string, WebView2> e in customViews)
            {
                if (ReferenceEquals(e.Value.CoreWebView2, core)) return "custom:" + e.Key;
            }
            return null;
        }

        /// <summary>
        /// Compares the host of the core's current page with the given host, ignoring case. Any
        /// non-http(s) page, unparsable source or exception returns false.
        /// </summary>
        static bool HostMatchesCurrentPage(CoreWebView2 core, string host)
        {
            try
            {
                string source = (core != null && core.Source != null) ? core.Source : "";
                Uri page;
                if (!Uri.TryCreate(source, UriKind.Absolute, out page)) return false;
                if (page.Scheme != Uri.UriSchemeHttp && page.Scheme != Uri.UriSchemeHttps) return false;
                return string.Equals(page.Host, host, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        bool HostMatchesOwner(string ownerKey, string host)
        {
            // A custom view's host must equal the stored site's host or end with "." plus that
            // host. With "example.com", "a.example.com" passes and "badexample.com" does not.
            if (ownerKey.StartsWith("custom:", StringComparison.Ordinal))
            {
                string id = ownerKey.Substring("custom:".Length);
                CustomSiteData site = siteStore == null ? null : siteStore.Find(id);
                if (site == null) return false;
                string siteHost = EggConfig.HostOf(site.Url);
                if (siteHost.Length == 0) return false;
                return string.Equals(host, siteHost, StringComparison.OrdinalIgnoreCase) ||
                       host.EndsWith("." + siteHost, StringComparison.OrdinalIgnoreCase);
            }
            // Every built-in view is checked against the same EggConfig allow-list, not against a
            // per-view host.
            return EggConfig.IsAllowedHost(host);
        }

        bool IsFavoriteKeyAllowed(string key)
        {
            // A favorite key must be a fixed built-in key or the id of a site that exists in the
            // store.
            if (FavoriteKeys.Contains(key)) return true;
            return siteStore != null && siteStore.Find(key) != null;
        }

        string FirstVisibleDomesticId()
        {
            // Walks AiIds in order and returns the first domestic id that is not blocked, or null
            // if none is left.
            for (int i = 0; i < EggConfig.AiIds.Length; i++)
            {
                string id = EggConfig.AiIds[i];
                if (!EggConfig.IsDomestic(id)) continue;
                if (IsSiteBlocked(id)) continue;
                return id;
            }
            return null;
        }

        string FirstVisibleBuiltinId()
        {
            for (int i = 0; i < EggConfig.AiIds.Length; i++)
            {
                if (!IsSiteBlocked(EggConfig.AiIds[i])) return EggConfig.AiIds[i];
            }
            // Falls back to "gemini" even if it is blocked, so callers always get an id.
            return "gemini";
        }

        void SelectBuiltinSite(string id)
        {
            // Usage is recorded only for a site that is not blocked, and before the view switch.
            if (IsSiteBlocked(id)) { return; }
            RecordUsage(id);
            SetActive(id);
        }

        /// <summary>
        /// Picks the first unblocked id in AiIds order. The four sites with their own views are
        /// activated directly, and other built-ins load through OpenSite. If all are blocked, the
        /// first custom site is selected. Failing that, or with no store, it falls back to
        /// "gemini".
        /// </summary>
        void SelectFirstVisibleSite()
        {
            if (siteStore != null)
            {
                for (int i = 0; i < EggConfig.AiIds.Length; i++)
                {
                    string id = EggConfig.AiIds[i];
                    if (IsSiteBlocked(id)) continue;
                    if (id == "gemini" || id == "chatgpt" || id == "grok" || id == "deepseek")
                    {
                        ShowView(id);
                        return;
                    }
                    // Any other unblocked built-in id must have an entry in AiUrls, because the
                    // indexer throws KeyNotFoundException otherwise.
                    OpenSite(EggConfig.AiUrls[id]);
                    return;
                }

                List<CustomSiteData> customs = siteStore.CustomSnapshot();
                if (customs.Count > 0)
                {
                    SelectCustomSite(customs[0].Id);
                    return;
                }
            }

            // This line is reached with no store, or with every built-in blocked and no custom
            // sites.
            ShowView("gemini");
        }

        /// <summary>
        /// This method is async void, and state can change across its awaits. After each await it
        /// checks again that the site still exists and is not blocked. A request for a site whose
        /// view is still being created awaits the existing task instead of creating a second view.
        /// A failed creation is logged once, by the request that started it.
        /// </summary>
        async void SelectCustomSite(string id)
        {
            if (siteStore == null) return;
            CustomSiteData site = siteStore.Find(id);
            if (site == null || IsSiteBlocked(id)) return;
            // Usage is recorded before the view exists, so it counts even if creating the view
            // later fails.
            RecordUsage(id);
            if (customViews.ContainsKey(id))
            {
                SetActive("custom:" + id);
                return;
            }

            Task pending;
            if (customViewTasks.TryGetValue(id, out pending))
            {
                // A request that joined an existing creation returns quietly if that creation
                // fails. Only the request that started it logs the failure.
                try { await pending; }
                catch { return; }
                if (siteStore.Find(id) == null || IsSiteBlocked(id)) return;
                SetActive("custom:" + id);
                return;
            }

            Task createTask = CreateCustomViewAsync(site);
            // The task is registered before the first await, so a second request for the same id
            // finds it and joins it. The finally block removes the entry whether creation succeeds
            // or fails.
            customViewTasks[id] = createTask;
            try
            {
                await createTask;
                if (siteStore.Find(id) == null || IsSiteBlocked(id)) return;
                SetActive("custom:" + id);
            }
            catch (Exception ex) { Log("custom view init failed: " + ex.Message); }
            finally
            {
                customViewTasks.Remove(id);
            }
        }
    }
}
