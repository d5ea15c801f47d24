/*
 * Handles the shell window's events: title-bar painting and window buttons, timer ticks, closing,
 * loading and showing, plus a timing routine. The tick handlers check shared flags
 * (toastShouldShow, allstarPlaying/allstarReady, enterPending) so that a late tick does nothing
 * once its state has moved on. Closing stops all four timers and unregisters the replay hotkey.
 * RunSiteTimingAsync loads each configured AI URL in turn in the generic view and logs how long
 * each load took, along with the slowest and fastest successful ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ALNOTIX
{
    internal sealed partial class ShellForm : Form
    {
        /// <summary>
        /// Maps keys to display names. The default comparer is used, so lookups are ordinal and
        /// case-sensitive. Some keys here differ from those in LogoKeys ("youcom" against "you",
        /// "tongyi" against "qwen"), so a key valid in one collection is not always valid in the
        /// other.
        /// </summary>
        private static readonly Dictionary<string, string> BuiltinNames = new Dictionary<string, string> {
            { "deepseek", "DeepSeek" }, { "chatgpt", "ChatGPT" }, { "gemini", "Gemini" },
            { "doubao", "豆包" }, { "claude", "Claude" }, { "grok", "Grok" },
            { "perplexity", "Perplexity" }, { "copilot", "Microsoft Copilot" }, { "metaai", "Meta AI" },
            { "mistral", "Mistral Vibe" }, { "poe", "Poe" }, { "youcom", "You.com" },
            { "huggingchat", "HuggingChat" }, { "tongyi", "通义千问" }, { "yuanbao", "腾讯元宝" },
            { "wenxin", "百度文心" }, { "kimi", "Kimi" }, { "zhipu", "智谱清言" },
            { "xinghuo", "讯飞星火" }, { "metaso", "秘塔AI搜索" }, { "minimax", "MiniMax" }
        };

        /// <summary>
        /// An array keeps the order of its 22 keys; FavoriteKeys holds the same 22 keys as a set.
        /// </summary>
        private static readonly string[] LogoKeys = { "gemini", "chatgpt", "grok", "claude",
            "perplexity", "copilot", "metaai", "mistral", "poe", "you", "huggingchat",
            "deepseek", "doubao", "qwen", "yuanbao", "yiyan", "kimi", "chatglm",
            "xinghuo", "metaso", "minimax", "tlr" };

        /// <summary>
        /// A HashSet gives fast membership tests but keeps no order.
        /// </summary>
        private static readonly HashSet<string> FavoriteKeys = new HashSet<string> {
            "gemini", "chatgpt", "grok", "deepseek", "claude", "perplexity",
            "copilot", "metaai", "mistral", "poe", "you", "huggingchat",
            "doubao", "qwen", "yuanbao", "yiyan", "kimi", "chatglm",
            "xinghuo", "metaso", "minimax", "tlr"
        };

        private void OnTitleBarPaint(object sender, PaintEventArgs e)
        {
            using (Pen border = new Pen(Color.FromArgb(229, 231, 235)))
            {
                // Drawing at Height - 1 puts the line on the last visible pixel row; at Height it
                // would fall outside the control and be clipped.
                e.Graphics.DrawLine(border, 0, titleBar.Height - 1, titleBar.Width, titleBar.Height - 1);
            }
        }

        /// <summary>
        /// Child controls get their own double-click events rather than passing them to the bar, so
        /// each of these four handlers toggles maximize to make the whole title area behave alike.
        /// </summary>
        private void OnTitleBarDoubleClick(object sender, EventArgs e)
        {
            ToggleMaximize();
        }

        private void OnTitleTextDoubleClick(object sender, EventArgs e)
        {
            ToggleMaximize();
        }

        private void OnTitleIconDoubleClick(object sender, EventArgs e)
        {
            ToggleMaximize();
        }

        private void OnTitleFillerDoubleClick(object sender, EventArgs e)
        {
            ToggleMaximize();
        }

        private void OnSupportClick(object sender, EventArgs e)
        {
            OpenSupportWindow();
        }

        private void OnMinimizeClick(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        private void OnMaximizeClick(object sender, EventArgs e)
        {
            ToggleMaximize();
        }

        private void OnCloseClick(object sender, EventArgs e)
        {
            Close();
        }

        private void OnCloseMouseEnter(object sender, EventArgs e)
        {
            // Hover colors for the close button; OnCloseMouseLeave sets the colors back.
            titleClose.BackColor = Color.FromArgb(232, 17, 35);
            titleClose.ForeColor = Color.White;
        }

        private void OnCloseMouseLeave(object sender, EventArgs e)
        {
            titleClose.BackColor = Color.FromArgb(248, 249, 250);
            titleClose.ForeColor = Color.FromArgb(60, 64, 67);
        }

        private void OnTitleBarResize(object sender, EventArgs e)
        {
            LayoutTitleBar();
        }

        private void OnShellResize(object sender, EventArgs e)
        {
            LayoutViews();
        }

        private void OnInjectTimerTick(object sender, EventArgs e)
        {
            InjectAllDrawers();
        }

        private void OnToastTimerTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire only once per start.
            toastTimer.Stop();
            // Does nothing if the toast was already dismissed before the tick.
            if (toastShouldShow) StopUnlockToast(true);
        }

        private void OnAllstarTimerTick(object sender, EventArgs e)
        {
            allstarTimer.Stop();
            // A one-shot ready timeout: it fails the animation only if it is still playing and has
            // not yet reported ready.
            if (allstarPlaying && !allstarReady) FailAnimation("ready timeout");
        }

        private void OnEnterTimerTick(object sender, EventArgs e)
        {
            enterTimer.Stop();
            if (enterPending)
            {
                // The flag is cleared before hiding, so a later tick or another path does not hide
                // a second time.
                enterPending = false;
                HideAllstar();
            }
        }

        private void OnShellFormClosed(object sender, FormClosedEventArgs e)
        {
            // Stopping every timer keeps tick handlers from running against the closed form.
            injectTimer.Stop();
            toastTimer.Stop();
            allstarTimer.Stop();
            enterTimer.Stop();
            UnregisterReplayHotkey();
        }

        /// <summary>
        /// Event handlers must return void, so the method is async void; an exception from
        /// InitAsync is raised on the UI synchronization context, not returned to a caller.
        /// </summary>
        private async void OnShellLoad(object sender, EventArgs e)
        {
            await InitAsync();
        }

        private void OnShellShown(object sender, EventArgs e)
        {
            // If startup sync already finished, the update is applied right away; otherwise it is
            // fetched and applied through the callback. Either way OnUpdateApplied is queued onto
            // the UI thread with BeginInvoke. Any exception from BeginInvoke, for example once the
            // form's handle is gone, is swallowed.
            if (UpdateService.StartupSyncDone)
            {
                try
                {
                    BeginInvoke(new Action(OnUpdateApplied));
                }
                catch
                {
                }
            }
            else
            {
                UpdateService.FetchAsync(() =>
                {
                    try
                    {
                        BeginInvoke(new Action(OnUpdateApplied));
                    }
                    catch
                    {
                    }
                });
            }
        }

        private void OnAllstarNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only failed navigations are handled. A null Source is logged as an empty URL.
            if (e.IsSuccess) return;
            string url = allstar.Source == null ? "" : allstar.Source.ToString();
            EggLog.WriteUrl("allstar navigation failed:", url);
            FailAnimation("navigation failed");
        }

        private async Task RunSiteTimingAsync()
        {
            // Switches to the site view and clears currentSiteUrl before the generic view is used.
            // If that view cannot be created, the run ends after logging.
            activeView = "site";
            currentSiteUrl = "";
            LayoutViews();
            if (generic.CoreWebView2 == null)
            {
                try
                {
                    await EnsureViewOnceAsync(generic);
                }
                catch (Exception err)
                {
                    Log("[timing] view init failed: " + err.Message);
                    return;
                }
            }
            string slowestId = "", fastestId = "";
            int slowestMs = -1, fastestMs = -1;
            foreach (KeyValuePair<string, string> entry in EggConfig.AiUrls)
            {
                string sid = entry.Key, url = entry.Value;
                // Each URL gets a fresh completion source. The ID from NavigationStarting is
                // recorded so that a NavigationCompleted from an earlier or different navigation
                // is ignored. A startedId of 0 means no start has been seen yet.
                var finished = new TaskCompletionSource<bool>();
                ulong startedId = 0;
                EventHandler<CoreWebView2NavigationStartingEventArgs> starting = (s, args) =>
                {
                    startedId = args.NavigationId;
                };
                EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (s, args) =>
                {
                    if (startedId == 0 || args.NavigationId != startedId) return;
                    finished.TrySetResult(args.IsSuccess);
                };
                generic.CoreWebView2.NavigationStarting += starting;
                generic.CoreWebView2.NavigationCompleted += completed;
                DateTime started = DateTime.UtcNow;
                try
                {
                    generic.CoreWebView2.Navigate(url);
                    // Waits at most 30 seconds. On a timeout the navigation is stopped, and a 500
                    // ms pause lets it settle before the next URL.
                    Task winner = await Task.WhenAny(finished.Task, Task.Delay(30000));
                    int elapsedMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;
                    if (!ReferenceEquals(winner, finished.Task))
                    {
                        try { generic.CoreWebView2.Stop(); } catch { }
                        Log("[timing] " + sid + " " + url + " timeout ms=" + elapsedMs);
                        await Task.Delay(500);
                    }
                    else
                    {
                        bool ok = finished.Task.Result;
                        Log("[timing] " + sid + " " + url + " ok=" + (ok ? "1" : "0") + " ms=" + elapsedMs);
                        if (ok)
                        {
                            // Only successful loads count. For example, loads of 1200, 800 and
                            // 3000 ms give a slowest of 1200, then 1200, then 3000, and a fastest
                            // of 1200, then 800, then 800.
                            if (elapsedMs > slowestMs) { slowestMs = elapsedMs; slowestId = sid; }
                            if (fastestMs < 0 || elapsedMs < fastestMs) { fastestMs = elapsedMs; fastestId = sid; }
                        }
                    }
                }
                catch (Exception err)
                {
                    Log("[timing] " + sid + " failed: " + err.Message);
                }
                finally
                {
                    // Unsubscribing in finally stops this URL's handlers from reacting to the next
                    // URL's navigations, even after a failure.
                    try { generic.CoreWebView2.NavigationStarting -= starting; } catch { }
                    try { generic.CoreWebView2.NavigationCompleted -= completed; } catch { }
                }
            }
            // slowestMs stays at -1 unless at least one load succeeded, so the summary is skipped
            // when none did.
            if (slowestMs >= 0)
            {
                Log("[timing] slowest=" + slowestId + " ms=" + slowestMs + " fastest=" + fastestId + " ms=" + fastestMs);
            }
        }
    }
}
