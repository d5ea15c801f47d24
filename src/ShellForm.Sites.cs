/*
 * Drives the shell's web views and the messages sent to their pages. SetActive and TogglePane
 * choose the active view, and LayoutViews fits every view to the surface and shows only that one.
 * Whenever sites, favorites or unlock progress change, PostSites, PostFavorites and
 * PostActiveState build JSON by hand and send it through PostToPages to each view that has a core.
 * Usage counts and favorites live in the usage and favorites dictionaries/lists and are mirrored
 * to text files under StateDirectory, except in debug mode. The unlock toast and the allstar
 * animation overlay use timers and flags that their start, stop and message handlers share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    internal sealed partial class ShellForm : Form
    {
        private readonly Dictionary<string, Task> customViewTasks = new Dictionary<string, Task>();
        /// <summary>
        /// Holds the view that was active when TogglePane moved to "chatgpt". It is cleared on the
        /// way back, so each toggle returns only once.
        /// </summary>
        private string paneReturnView;

        /// <summary>
        /// Every view gets the full surface, but only the active one stays visible. A null or
        /// unknown activeView leaves every view hidden.
        /// </summary>
        private void LayoutViews()
        {
            WebView2 active = GetView(activeView);
            foreach (WebView2 view in AllViews())
            {
                view.SetBounds(0, 0, surface.ClientSize.Width, surface.ClientSize.Height);
                view.Visible = view == active;
            }
            // While the animation plays, the overlay stays visible and on top of whichever view
            // layout just showed.
            if (allstarPlaying)
            {
                allstar.Visible = true;
                allstar.BringToFront();
            }
            UpdateSiteHeader();
        }

        private void SetActive(string name)
        {
            // Custom views are activated asynchronously by the id after the "custom:" prefix.
            // Every other name, including null, goes to ShowView.
            if (name != null && name.StartsWith("custom:", StringComparison.Ordinal))
            {
                ActivateCustomViewAsync(name.Substring("custom:".Length));
                return;
            }
            ShowView(name);
        }

        /// <summary>
        /// Ctrl+Shift+G and "toggle-gpt-pane": to ChatGPT, and from it back to the view that was
        /// active before.
        /// </summary>
        private void TogglePane()
        {
            // From any other view the toggle opens "chatgpt", unless that site is blocked; in that
            // case nothing changes and the return view is left as it was.
            if (activeView != "chatgpt")
            {
                if (IsSiteBlocked("chatgpt")) return;
                paneReturnView = activeView;
                ShowView("chatgpt");
                return;
            }
            string back = paneReturnView;
            paneReturnView = null;
            // The generic "site" view is restored in place: activeView is set directly and the
            // layout, state post and injection are repeated, instead of going through SetActive.
            // An empty return view leaves "chatgpt" showing.
            if (back == "site")
            {
                activeView = "site";
                LayoutViews();
                PostActiveState();
                InjectActiveView();
            }
            else if (!string.IsNullOrEmpty(back)) SetActive(back);
        }

        private string DescribeView(WebView2 view)
        {
            return DiagnosticsService.ViewId(view);
        }

        /// <summary>
        /// Keys are trimmed and lowercased, so " GPT " and "gpt" share one count. The in-memory
        /// count always rises, but in debug mode the file is not written.
        /// </summary>
        private void RecordUsage(string key)
        {
            key = (key ?? "").Trim().ToLowerInvariant();
            if (key.Length == 0) return;
            int count;
            usage.TryGetValue(key, out count);
            usage[key] = count + 1;
            if (EggConfig.DebugEnabled) return;
            try
            {
                List<string> lines = new List<string>();
                // The whole file is rewritten on every call, one "key<TAB>count" line per entry,
                // which is the format LoadUsage reads back.
                foreach (KeyValuePair<string, int> pair in usage) lines.Add(pair.Key + "\t" + pair.Value);
                Directory.CreateDirectory(EggConfig.StateDirectory);
                File.WriteAllLines(EggConfig.UsageFilePath, lines.ToArray());
            }
            catch (Exception ex)
            {
                Log("usage save failed: " + ex.Message);
            }
        }

        private void LoadUsage()
        {
            // The dictionary is cleared first. A read that fails partway keeps the lines already
            // parsed, and a missing file leaves it empty.
            usage.Clear();
            try
            {
                if (!File.Exists(EggConfig.UsageFilePath)) return;
                foreach (string line in File.ReadAllLines(EggConfig.UsageFilePath))
                {
                    string[] parts = line.Split('\t');
                    int count;
                    // A line is skipped unless it has exactly two tab-separated parts, a non-blank
                    // key and a positive integer count. Keys that differ only in case collapse,
                    // and the later line wins.
                    if (parts.Length == 2 && parts[0].Trim().Length > 0 && int.TryParse(parts[1], out count) && count > 0)
                        usage[parts[0].Trim().ToLowerInvariant()] = count;
                }
            }
            catch (Exception ex)
            {
                Log("usage load failed: " + ex.Message);
            }
        }

        private void LoadFavorites()
        {
            favorites.Clear();
            try
            {
                if (!File.Exists(EggConfig.FavoritesFilePath)) return;
                foreach (string line in File.ReadAllLines(EggConfig.FavoritesFilePath))
                {
                    // Keys are lowercased, blank lines are dropped, and only the first copy of a
                    // duplicate is kept, so the file's order is kept.
                    string key = line.Trim().ToLowerInvariant();
                    if (key.Length > 0 && !favorites.Contains(key)) favorites.Add(key);
                }
            }
            catch (Exception ex)
            {
                Log("favorites load failed: " + ex.Message);
            }
        }

        private void SaveFavorites()
        {
            // In debug mode favorites change only in memory. Otherwise the whole list replaces the
            // file.
            if (EggConfig.DebugEnabled) return;
            try
            {
                Directory.CreateDirectory(EggConfig.StateDirectory);
                File.WriteAllLines(EggConfig.FavoritesFilePath, favorites.ToArray());
            }
            catch (Exception ex)
            {
                Log("favorites save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Pages get JSON objects with a "type": sites, favorites, state and toast. Only views
        /// with a core are told; a later page gets the lists when the switcher is injected.
        /// </summary>
        private void PostToPages(string json, WebView2 only)
        {
            foreach (WebView2 view in AllViews())
            {
                // With only set, every other view is skipped. A view whose core is not created yet
                // is skipped either way, and a post that fails for one view does not stop the
                // rest.
                if (view.CoreWebView2 == null || (only != null && view != only)) continue;
                try { view.CoreWebView2.PostWebMessageAsJson(json); }
                catch (Exception ex) { Log("post to page failed: " + ex.Message); }
            }
        }

        private void PostSites(WebView2 only = null)
        {
            // Sample shape:
            // {"type":"sites","builtin":[{"id":…,"key":…,"name":…,"hidden":false,"blocked":false}],"custom":[{"id":…,"name":…,"url":…,"icon":…}]}.
            // "hidden" comes from the user's site store and "blocked" from UpdateService.
            StringBuilder sb = new StringBuilder("{\"type\":\"sites\",\"builtin\":[");
            for (int i = 0; i < EggConfig.AiIds.Length; i++)
            {
                string id = EggConfig.AiIds[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(JsString(id))
                    .Append(",\"key\":").Append(JsString(EggConfig.ToLegacyKey(id)))
                    .Append(",\"name\":").Append(JsString(BuiltinNames[id]))
                    .Append(",\"hidden\":").Append(siteStore != null && siteStore.IsHidden(id) ? "true" : "false")
                    .Append(",\"blocked\":").Append(UpdateService.IsHidden(id) ? "true" : "false")
                    .Append('}');
            }
            sb.Append("],\"custom\":[");
            // Without a site store, the custom list is empty and no built-in site is marked
            // hidden.
            List<CustomSiteData> customs = siteStore == null ? new List<CustomSiteData>() : siteStore.CustomSnapshot();
            for (int i = 0; i < customs.Count; i++)
            {
                string icon;
                // A saved custom icon comes first, then a cached favicon, and otherwise the icon
                // is an empty string.
                if (!TryGetCustomIconData(customs[i].Id, out icon) && !faviconCache.TryGetValue(customs[i].Id, out icon)) icon = "";
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(JsString(customs[i].Id))
                    .Append(",\"name\":").Append(JsString(customs[i].Name))
                    .Append(",\"url\":").Append(JsString(customs[i].Url))
                    .Append(",\"icon\":").Append(JsString(icon))
                    .Append('}');
            }
            sb.Append("]}");
            PostToPages(sb.ToString(), only);
        }

        private void PostFavorites(WebView2 only = null)
        {
            StringBuilder sb = new StringBuilder("{\"type\":\"favorites\",\"items\":[");
            bool first = true;
            foreach (string key in favorites)
            {
                // Favorites hidden by UpdateService are left out of the message only; they stay in
                // the list and in the file.
                if (UpdateService.IsHiddenFavorite(key)) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsString(key));
            }
            sb.Append("]}");
            PostToPages(sb.ToString(), only);
        }

        /// <summary>
        /// The active entry is the view key, or for the generic view the id of the site it shows
        /// ("tlr" for Bellevio). The debug states show fixed progress: A0 none, A3 three, A4 one
        /// short of the threshold until a simulated fifth sign-in, B and C unlocked.
        /// </summary>
        private void PostActiveState()
        {
            string active = activeView;
            // For the generic view, the current URL's host decides the key. A match among AiUrls
            // overrides "tlr", and if several pairs match, the last one wins.
            if (active == "site")
            {
                string host = EggConfig.HostOf(currentSiteUrl);
                if (string.Equals(host, EggConfig.HostOf(EggConfig.BellevioUrl), StringComparison.OrdinalIgnoreCase)) active = "tlr";
                foreach (KeyValuePair<string, string> pair in EggConfig.AiUrls)
                {
                    if (string.Equals(host, EggConfig.HostOf(pair.Value), StringComparison.OrdinalIgnoreCase)) active = pair.Key;
                }
            }
            // Without egg state, the configured unlock count is required, progress is 0 and
            // nothing is unlocked.
            int required = EggConfig.ActiveUnlockCount;
            int count = 0;
            bool unlocked = false;
            if (eggState != null)
            {
                EggProgress progress = eggState.GetProgress();
                required = progress.Required;
                count = progress.Count;
                unlocked = eggState.IsUnlocked();
            }
            // In debug mode "watched" is only the in-memory flag that the animation's "enter"
            // sets.
            bool watched = EggConfig.DebugEnabled ? debugWatched : eggState != null && eggState.IsWatched();
            // Debug states replace the real progress. With required = 5, A4 gives 4/5 and locked
            // until SimulateFifthLogin, then 5/5 and unlocked. A3 with required = 2 gives 2/2 but
            // stays locked.
            switch (EggConfig.DebugState)
            {
                case "A0": count = 0; unlocked = false; break;
                case "A3": count = Math.Min(3, required); unlocked = false; break;
                case "A4": unlocked = debugSimulatedUnlock; count = unlocked ? required : required - 1; break;
                case "B":
                case "C": count = required; unlocked = true; break;
            }
            string egg = count + "/" + required + " unlocked=" + unlocked + " watched=" + watched;
            // The state is logged only when it changes, so repeated posts add no log lines.
            if (egg != lastEggStateLog)
            {
                lastEggStateLog = egg;
                Log("egg state: " + egg);
            }
            PostToPages("{\"type\":\"state\",\"active\":" + JsString(active)
                + ",\"egg\":{\"count\":" + count + ",\"required\":" + required
                + ",\"unlocked\":" + (unlocked ? "true" : "false")
                + ",\"watched\":" + (watched ? "true" : "false") + "}}", null);
        }

        /// <summary>
        /// The logos as data URIs in window.__shellLogos, keyed by LogoKeys ("tlr" is the
        /// Bellevio logo). A file is read again only when its write time changes, and then
        /// logoAssetVersion changes too.
        /// </summary>
        private string BuildLogoAssetsScript()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "logos");
            StringBuilder script = new StringBuilder("window.__shellLogos={");
            StringBuilder stamps = new StringBuilder();
            bool first = true;
            for (int i = 0; i < LogoKeys.Length; i++)
            {
                // The "tlr" key is read from a file with a different base name but is still posted
                // under "tlr".
                string name = LogoKeys[i] == "tlr" ? "bellevio" : LogoKeys[i];
                string path = Path.Combine(dir, name + ".png");
                string mime = "image/png";
                // A PNG is preferred over an SVG, and a key with neither file is left out of the
                // script.
                if (!File.Exists(path))
                {
                    path = Path.Combine(dir, name + ".svg");
                    mime = "image/svg+xml";
                    if (!File.Exists(path)) continue;
                }
                // The cache key joins the path and the write time in ticks, so a rewritten file
                // misses the cache and is read again. Older entries are never removed.
                string stamp = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
                string dataUri;
                if (!logoAssetCache.TryGetValue(stamp, out dataUri))
                {
                    dataUri = "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
                    logoAssetCache[stamp] = dataUri;
                }
                stamps.Append(stamp).Append(';');
                if (!first) script.Append(',');
                first = false;
                script.Append(JsString(LogoKeys[i])).Append(':').Append(JsString(dataUri));
            }
            // The version is the string hash of all stamps, written as eight hex digits (a hash of
            // -1 gives "ffffffff"). It changes when any logo's path or write time changes, or when
            // a logo appears or disappears.
            logoAssetVersion = stamps.ToString().GetHashCode().ToString("x8");
            script.Append("};window.__shellLogoVersion=").Append(JsString(logoAssetVersion)).Append(';');
            return script.ToString();
        }

        private WebView2 GetOrCreateCustomView(string id)
        {
            WebView2 view;
            // There is one view per id. A second call returns the existing control, whether or not
            // its core is ready.
            if (customViews.TryGetValue(id, out view)) return view;
            // The new view is hidden and has no core yet; EnsureCustomViewAsync sets the core up
            // later. Its Name uses the same "custom:" form as the view keys.
            view = new WebView2();
            view.Name = "custom:" + id;
            view.Visible = false;
            surface.Controls.Add(view);
            customViews[id] = view;
            return view;
        }

        private async Task CreateCustomViewAsync(CustomSiteData site)
        {
            await EnsureCustomViewAsync(site.Id, site, GetOrCreateCustomView(site.Id));
        }

        /// <summary>
        /// The icon chosen in the dialog is saved after the store took the site; a failed save
        /// keeps the site and only warns.
        /// </summary>
        private void ShowSiteAddDialog()
        {
            if (siteStore == null) return;
            using (SiteAddForm form = new SiteAddForm(siteStore))
            {
                // Cancelling, or an OK without a created id, changes nothing.
                if (form.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(form.CreatedSiteId)) return;
                string err;
                if (!string.IsNullOrEmpty(form.SelectedIconPath) && !SaveCustomIcon(form.CreatedSiteId, form.SelectedIconPath, out err))
                {
                    MessageBox.Show(this, err, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Log("custom-site-added");
                // The new site list is posted before the site is selected, so pages already list
                // it when it becomes active.
                PostSites();
                SelectCustomSite(form.CreatedSiteId);
            }
        }

        /// <summary>
        /// A custom site is deleted with its icon, favorite, favicon and view; a built-in one is
        /// only hidden, and can come back with "sites-restore".
        /// </summary>
        private void RemoveSite(string id)
        {
            if (siteStore == null || string.IsNullOrEmpty(id)) return;
            // When RemoveCustom returns false, the id is treated as a built-in one; after
            // conversion it must be a valid AI id, or the method returns without posting anything.
            if (siteStore.RemoveCustom(id))
            {
                DeleteCustomIcon(id);
                faviconCache.Remove(id);
                // The favorites file is rewritten, and the favorites posted, only if the site was
                // a favorite.
                if (favorites.Remove(id))
                {
                    SaveFavorites();
                    PostFavorites();
                }
                WebView2 view;
                if (customViews.TryGetValue(id, out view))
                {
                    // The view is taken out of the dictionary and the surface before it is
                    // disposed, so layout never reaches a disposed control.
                    customViews.Remove(id);
                    surface.Controls.Remove(view);
                    view.Dispose();
                }
                Log("custom-site-removed");
                // If the removed site was showing, the first visible site takes its place.
                if (activeView == "custom:" + id) SelectFirstVisibleSite();
            }
            else
            {
                string builtin = EggConfig.ToEggId(id);
                if (!EggConfig.IsValidAiId(builtin)) return;
                siteStore.HideBuiltin(builtin);
                Log("builtin-site-hidden: " + builtin);
                // Hiding a built-in site can change the unlock count, and it can hide the active
                // view, which EnsureActiveVisible then replaces.
                RefreshUnlockCount();
                EnsureActiveVisible();
            }
            PostSites();
            PostActiveState();
        }

        private void OnAiMarked()
        {
            if (IsDisposed) return;
            // This method can be called from other threads, so it re-runs itself on the UI thread.
            // A failed BeginInvoke, for example once the handle is gone, is ignored.
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)OnAiMarked); } catch { }
                return;
            }
            PostActiveState();
        }

        private void OnEggUnlocked()
        {
            try
            {
                // The work is always queued, even on the UI thread, so it runs after the current
                // handler returns. A failed queue is ignored.
                BeginInvoke((Action)delegate
                {
                    Log("egg unlocked");
                    PostActiveState();
                    StartUnlockToast(true);
                });
            }
            catch { }
        }

        /// <summary>
        /// The toast shows on the active page. It hides after 4 seconds, counted again when the
        /// page reports it shown.
        /// </summary>
        private void StartUnlockToast(bool justUnlocked)
        {
            WebView2 view = GetView(activeView);
            // With no active view or no core yet, no toast is shown and toastShouldShow stays
            // unchanged.
            if (view == null || view.CoreWebView2 == null) return;
            toastShouldShow = true;
            // The view's name is kept, so the hide goes to the page that got the show, even if the
            // active view changes meanwhile.
            lastToastViewName = activeView;
            Log("unlock toast show justUnlocked=" + justUnlocked);
            PostToPages("{\"type\":\"toast\",\"show\":true,\"justUnlocked\":" + (justUnlocked ? "true" : "false") + "}", view);
            // The timer is restarted, so each show gets a full 4000 ms.
            toastTimer.Stop();
            toastTimer.Interval = 4000;
            toastTimer.Start();
        }

        private void StopUnlockToast(bool markShown)
        {
            toastTimer.Stop();
            toastShouldShow = false;
            WebView2 view = GetView(lastToastViewName);
            if (view != null && view.CoreWebView2 != null) PostToPages("{\"type\":\"toast\",\"show\":false}", view);
            Log("unlock toast hide");
            // Only a hide with markShown records the toast as seen, and never after a simulated
            // unlock, which sets debugToastNoWrite.
            if (markShown && !debugToastNoWrite && eggState != null) eggState.MarkUnlockToastShown();
        }

        private void SimulateFifthLogin()
        {
            // The simulated fifth sign-in happens once per run. It also sets debugToastNoWrite, so
            // closing its toast writes nothing.
            if (debugSimulatedUnlock) return;
            debugSimulatedUnlock = true;
            debugToastNoWrite = true;
            Log("debug: simulated fifth login");
            PostActiveState();
            StartUnlockToast(true);
        }

        private void HideAllstar()
        {
            allstarTimer.Stop();
            // allstarPlaying is cleared before LayoutViews, so layout no longer raises the
            // overlay. Focus then returns to the active view.
            allstarPlaying = false;
            allstarReady = false;
            allstar.Visible = false;
            LayoutViews();
            WebView2 view = GetView(activeView);
            if (view != null) view.Focus();
            Log("allstar hidden");
        }

        private void FailAnimation(string reason)
        {
            Log("allstar failed: " + reason);
            HideAllstar();
            // When the animation fails, the tlr site is opened directly.
            OpenTlrSite();
        }

        private void ShowGenericBehindOverlay()
        {
            // The generic view is sized and shown beneath the overlay, and the overlay is raised
            // again while it plays.
            generic.SetBounds(0, 0, surface.ClientSize.Width, surface.ClientSize.Height);
            generic.Visible = true;
            if (allstarPlaying) allstar.BringToFront();
        }

        private void OpenTlrSite()
        {
            pendingBellevioOpen = true;
            OpenSite(EggConfig.BellevioUrl);
        }

        /// <summary>
        /// Messages of the animation page, accepted only from tlr-egg.local while it plays.
        /// "enter" is handled once until the next play or two seconds later.
        /// </summary>
        private void OnAllstarMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri uri;
            // Only the host is checked, not the scheme or port. A null source is read as "" and
            // rejected.
            if (!Uri.TryCreate(e.Source ?? "", UriKind.Absolute, out uri) ||
                !string.Equals(uri.Host, "tlr-egg.local", StringComparison.OrdinalIgnoreCase))
            {
                EggLog.Write("allstar message rejected: origin");
                return;
            }
            string message;
            // A message that cannot be read as a string is dropped.
            try { message = e.TryGetWebMessageAsString(); }
            catch { return; }
            // The origin is checked before the play state, so a rejected origin is logged even
            // when nothing plays.
            if (!allstarPlaying) return;
            if (message == "ready")
            {
                // "ready" stops allstarTimer, which HideAllstar also stops.
                allstarReady = true;
                allstarTimer.Stop();
                Log("allstar ready");
            }
            else if (message == "enter")
            {
                // Two guards apply: enterPending, and 2000 ms since the last handled "enter". For
                // example, an "enter" at 0 s is handled; one at 1.5 s is dropped; one at 2.1 s
                // runs only if enterPending has been cleared.
                if (enterPending || (DateTime.UtcNow - lastEnterHandled).TotalMilliseconds < 2000) return;
                lastEnterHandled = DateTime.UtcNow;
                Log("allstar enter");
                // In debug mode "watched" is set in memory only.
                if (EggConfig.DebugEnabled) debugWatched = true;
                else eggState.MarkWatched();
                enterPending = true;
                enterTimer.Stop();
                enterTimer.Start();
                OpenTlrSite();
            }
            else if (message == "close")
            {
                Log("allstar close");
                HideAllstar();
            }
        }
    }
}
