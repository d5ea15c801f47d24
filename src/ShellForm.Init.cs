/*
 * Starts the shell's browser views and handles their navigation events. InitAsync handles a
 * pending support-profile reset, migrates legacy data, creates one shared WebView2 environment,
 * loads site, favorite, usage and unlock state, then picks and loads a startup view before
 * starting layout, the inject timer and background detection. Debug timing and cookie-export modes
 * close the form early instead of finishing startup. The navigation handlers run login checks,
 * track the generic view's success and pending black-hole entry, inject the switcher after content
 * loads, and time navigations through the navStarted map that OnNavigationStarting fills.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ALNOTIX
{
internal sealed partial class ShellForm : Form
{
    /// <summary>
    /// The whole sequence sits in one try, so any exception shows a single error box and skips
    /// every later step; if it fails before the detector and state are built, initialized stays
    /// unset.
    /// </summary>
    private async Task InitAsync()
    {
        Log("init start");
        try
        {
            // a pending support-profile reset deletes the support profile
            // directory before the browser environment is created.
            try
            {
                string pendingReset = Path.Combine(EggConfig.StateDirectory, "support-reset.pending");
                // The marker file is removed only after the directory delete succeeds, so a failed
                // delete is retried on the next start; the empty catch keeps reset errors from
                // stopping startup.
                if (File.Exists(pendingReset) && TryDeleteDirectory(
                    EggConfig.SupportProfileDirectory))
                {
                    File.Delete(pendingReset);
                }
            }
            catch { }
            bool needsMigration = NeedsDataMigration();
            // When migration is needed it runs on the thread pool with a hint shown, keeping the
            // UI responsive; otherwise MigrateLegacyData still runs, directly on the UI thread and
            // without the hint.
            if (needsMigration)
            {
                Log("data migration start");
                ShowMigrationHint(true);
                await Task.Run(new Action(MigrateLegacyData));
                ShowMigrationHint(false);
            }
            else
            {
                MigrateLegacyData();
            }
            string dataDir = EggConfig.WebViewDataDirectory;
            // The current data directory wins; the legacy one is used only when the current one is
            // missing and the legacy one exists, so existing browser data there stays in use.
            if (!Directory.Exists(dataDir) &&
                Directory.Exists(EggConfig.LegacyWebViewDataDirectory))
            {
                dataDir = EggConfig.LegacyWebViewDataDirectory;
                Log("data dir fallback to legacy");
            }
            Directory.CreateDirectory(dataDir);
            environment = await CoreWebView2Environment.CreateAsync(
                null, dataDir, null);
            Log("environment ready");

            siteStore = new SiteStore(EggConfig.SitesFilePath);
            // In debug mode the site store and unlock state load but are not written back.
            siteStore.Persist = !EggConfig.DebugEnabled;
            siteStore.Load();
            RefreshUnlockCount();
            PruneCustomIcons();
            LoadFavorites();
            LoadUsage();
            // An empty usage record marks a first run for the drawer.
            firstRunDrawer = usage.Count == 0;

            eggState = new EggState(EggConfig.StateFilePath);
            eggState.Persist = !EggConfig.DebugEnabled;
            eggState.OnUnlock(OnEggUnlocked);
            eggState.Load();
            debugWatched = EggConfig.DebugState == "C";
            loginDetector = new EggLoginDetector(eggState);
            loginDetector.OnMarked = OnAiMarked;
            initialized = true;

            // Debug state "UNLOCK" arms the unlock toast directly; with no debug state, the
            // startup toast is armed only when already unlocked and the toast was never shown.
            if (EggConfig.DebugState == "UNLOCK")
            {
                unlockToastArmed = true;
            }
            else if (EggConfig.DebugState.Length == 0 &&
                eggState.IsUnlocked() && !eggState.IsUnlockToastShown())
            {
                startupToastArmed = true;
            }

            // The timing tour replaces normal startup: it runs, then closes the form before any
            // startup view is chosen.
            if (EggConfig.DebugEnabled && EggConfig.TimingEnabled)
            {
                Log("timing tour start");
                await RunSiteTimingAsync();
                Log("timing tour complete");
                Close();
                return;
            }

            string initial;
            // The most-used id is taken unless there is none or it is blocked; either case falls
            // back to the first visible domestic id, then the first visible built-in id.
            if (!TryGetTopUsageEggId(out initial))
            {
                initial = FirstVisibleDomesticId() ?? FirstVisibleBuiltinId();
                Log("startup default to domestic: " + initial);
            }
            else if (IsSiteBlocked(initial))
            {
                initial = FirstVisibleDomesticId() ?? FirstVisibleBuiltinId();
                Log("startup view hidden, fallback to " + initial);
            }
            WebView2 startupView;
            // Four ids have dedicated views; any other id opens in the generic view with its URL
            // looked up in AiUrls.
            if (initial == "chatgpt")
            {
                activeView = "chatgpt";
                startupView = gpt;
            }
            else if (initial == "grok")
            {
                activeView = "grok";
                startupView = grok;
            }
            else if (initial == "deepseek")
            {
                activeView = "deepseek";
                startupView = deepSeek;
            }
            else if (initial == "gemini")
            {
                activeView = "gemini";
                startupView = gemini;
            }
            else
            {
                activeView = "site";
                currentSiteUrl = EggConfig.AiUrls[initial];
                startupView = generic;
            }
            await EnsureViewOnceAsync(startupView);
            Log("startup view ready: " + initial);

            // Cookie-name export uses the loaded startup view and, like the timing tour, closes
            // the form when done.
            if (EggConfig.DebugEnabled &&
                !string.IsNullOrEmpty(EggConfig.DebugExportDomain))
            {
                await loginDetector.ExportCookieNamesAsync(startupView.CoreWebView2,
                    EggConfig.DebugExportDomain);
                Log("debug cookie export complete");
                Close();
                return;
            }
            LayoutViews();
            injectTimer.Start();
            PostActiveState();
            Log("init complete");
            // only after init fully succeeds
            try { CrashReport.NoteStartupOk(); } catch { }
            try { CrashReport.NotifyRecoveredIfNeeded(); } catch { }
            // An update applied before startup is reported only here, after the views are ready.
            if (updateApplyPending)
            {
                updateApplyPending = false;
                OnUpdateApplied();
            }
            // Neither call is awaited, so init completes while focus clearing and detection
            // continue.
            ClearFocusAsync(startupView);
            DetectAllInBackground();
            // A value of "1" means chatgpt; any other non-empty value is passed to SetActive as a
            // view id.
            string autoOpen = Environment.GetEnvironmentVariable("GPT_SHELL_AUTOOPEN");
            if (!string.IsNullOrEmpty(autoOpen))
            {
                SetActive(autoOpen == "1" ? "chatgpt" : autoOpen);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "WebView2 初始化失败：" + Environment.NewLine + ex.Message,
                AppInfo.Name,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private async void OnGptNavigationCompleted(object sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        // Completions arriving before InitAsync creates the detector are ignored.
        if (loginDetector != null)
        {
            WebView2 view = (WebView2)sender;
            string url = view.Source == null ? string.Empty : view.Source.ToString();
            await loginDetector.CheckForUrlAsync(view.CoreWebView2, url);
        }
    }

    private void OnGenericNavigationCompleted(object sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        string navUrl = generic.Source == null ? "" : generic.Source.ToString();
        genericNavOk = e.IsSuccess;
        // This holds only when the last generic navigation succeeded on the BellevioUrl host. Any
        // failure, or any other host, clears it.
        bellevioPreloaded = e.IsSuccess &&
            string.Equals(EggConfig.HostOf(navUrl),
                EggConfig.HostOf(EggConfig.BellevioUrl),
                StringComparison.OrdinalIgnoreCase);
        // enterPending is read before the tlr branch, so both paths see the same value. On a
        // failed tlr open, the early return hides the overlay instead of calling
        // HideAllstarAfterReveal.
        bool blackHoleEnter = enterPending;
        if (pendingBellevioOpen)
        {
            // The pending flag is cleared on every completion, so only the first navigation after
            // a tlr open is judged.
            pendingBellevioOpen = false;
            if (!e.IsSuccess)
            {
                EggLog.WriteUrl("tlr open failed:", navUrl);
                if (blackHoleEnter)
                {
                    enterPending = false;
                    enterTimer.Stop();
                    ShowGenericBehindOverlay();
                    HideAllstar();
                }
                MessageBox.Show(this, "网络不可用，请联网后在列表中再次点击",
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        if (blackHoleEnter)
        {
            enterPending = false;
            enterTimer.Stop();
            ShowGenericBehindOverlay();
            HideAllstarAfterReveal();
        }
    }

    private async void OnGeminiNavigationCompleted(object sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        EggLog.WriteUrl("gemini navigation completed:",
            gemini.Source == null ? "" : gemini.Source.ToString());
        // Each content completion reinjects the switcher, since a new document drops earlier
        // injected script.
        await InjectSwitcherAsync(gemini, true);
    }

    private async void OnChatGptContentCompleted(object sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        await InjectChatGptSidebarAsync();
        await InjectSwitcherAsync(gpt, true);
    }

    private async void OnGrokContentCompleted(object sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        await InjectSwitcherAsync(grok, true);
    }

    private async void OnDeepSeekContentCompleted(object sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        await InjectSwitcherAsync(deepSeek, true);
    }

    private async void OnGenericContentCompleted(object sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        await InjectSwitcherAsync(generic, true);
    }

    private void OnSourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
    {
        // Source changes from background views do not touch the header.
        if (ReferenceEquals(sender, GetView(activeView))) UpdateSiteHeader();
    }

    private void OnNavigationStarting(object sender,
        CoreWebView2NavigationStartingEventArgs e)
    {
        // Each start overwrites the view's start time and drops its cached logo version so the
        // next page's logo is read again.
        navStarted[(WebView2)sender] = DateTime.UtcNow;
        logoVersionByView.Remove((WebView2)sender);
    }

    private void OnNavigationCompleted(object sender,
        CoreWebView2NavigationCompletedEventArgs navArgs)
    {
        // The network hint appears only for failures in the view currently shown.
        if (!navArgs.IsSuccess && ReferenceEquals(sender, GetView(activeView)))
        {
            string url = ((WebView2)sender).Source == null
                ? string.Empty : ((WebView2)sender).Source.ToString();
            ShowNetHint(url);
        }

        DateTime started;
        if (navStarted.TryGetValue((WebView2)sender, out started))
        {
            // The start entry is kept, so a view started at 10.000 s and completing at 11.250 s
            // logs nav_ms=1250; a completion with no new start is measured from the older start.
            int ms = (int)(DateTime.UtcNow - started).TotalMilliseconds;
            string navUrl = ((WebView2)sender).Source == null
                ? string.Empty : ((WebView2)sender).Source.ToString();
            EggLog.WriteUrl("[perf] nav_ms=" + ms, navUrl);
        }
    }

}
}
