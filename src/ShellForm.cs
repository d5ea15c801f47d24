using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    internal sealed partial class ShellForm : Form
    {
        internal static bool RestartRequested;
        private SiteStore siteStore;
        private const int ReplayHotkeyId = 19026;
        private const string GeminiUrl = "https://gemini.google.com/app";
        private const string ChatGptUrl = "https://chatgpt.com/";
        private const string GrokUrl = "https://grok.com/";
        private const string DeepSeekUrl = "https://chat.deepseek.com/";
        private const string PrivacyUrl = "https://www.product.example/privacy";
        private bool replayHotkeyRegistered;
        private readonly WebView2 gemini = new WebView2();
        private readonly WebView2 gpt = new WebView2();
        private readonly WebView2 grok = new WebView2();
        private readonly WebView2 deepSeek = new WebView2();
        private readonly WebView2 generic = new WebView2();
        private readonly WebView2 allstar = new WebView2();
        private readonly Panel surface = new Panel();
        private readonly System.Windows.Forms.Timer injectTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer toastTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer allstarTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer enterTimer = new System.Windows.Forms.Timer();
        private readonly List<PopupForm> popups = new List<PopupForm>();
        private readonly Dictionary<WebView2, Task> initTasks = new Dictionary<WebView2, Task>();
        private readonly Dictionary<WebView2, DateTime> navStarted = new Dictionary<WebView2, DateTime>();
        private readonly List<string> favorites = new List<string>();
        private readonly Dictionary<string, int> usage = new Dictionary<string, int>();
        private readonly Dictionary<string, string> logoAssetCache = new Dictionary<string, string>();
        private readonly Dictionary<WebView2, string> logoVersionByView = new Dictionary<WebView2, string>();
        private string logoAssetVersion = "";
        private string lastEggStateLog = "";
        private readonly Dictionary<string, WebView2> customViews = new Dictionary<string, WebView2>();
        private readonly Dictionary<string, string> faviconCache = new Dictionary<string, string>();
        private readonly Dictionary<string, string> customIconCache = new Dictionary<string, string>();
        private Panel titleBar;
        private Label titleApp;
        private Label titleDomain;
        private PictureBox titleLogo;
        private Button titleHelp;
        private Button titleMin;
        private Button titleMax;
        private Button titleClose;
        private SupportForm supportForm;
        private ToolTip titleTip;
        private readonly Font titleFont = UiFont.Make("Microsoft YaHei UI", 9f, FontStyle.Regular);
        private string lastToastViewName = "";

        private CoreWebView2Environment environment;
        private EggState eggState;
        private EggLoginDetector loginDetector;
        private string activeView = "gemini";
        private string currentSiteUrl = "";
        private bool initialized;
        private bool toastShouldShow;
        private bool debugToastNoWrite;
        private bool debugSimulatedUnlock;
        private bool unlockToastArmed;
        private bool startupToastArmed;
        private bool allstarPlaying;
        private bool allstarReady;
        private bool updateApplyPending;
        private bool firstRunDrawer;
        private Label netHint;
        private System.Windows.Forms.Timer netHintTimer;
        private bool allstarReplay;
        private bool bellevioPreloaded;
        private bool enterPending;
        private DateTime lastEnterHandled = DateTime.MinValue;
        private Label migrationHint;
        private WebView2 allstarReturnView;
        private bool pendingBellevioOpen;
        private bool debugWatched;
        private bool injectBusy;
        private string switcherScriptText;
        private string uiLibScriptText;
        private bool injectPending;
        private bool injectScriptWarned;
        private bool chatGptScriptWarned;
        private bool switchingSite;
        private bool genericNavOk;
        private bool destructivePromptOpen;
        private DateTime lastTitleClick = DateTime.MinValue;

        public ShellForm()
        {
            Text = AppInfo.Name;
            try { using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("bellevio.ico")) if (s != null) Icon = new Icon(s); } catch { }
            AutoScaleMode = AutoScaleMode.None;
            MinimumSize = new Size(1000, 640);
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            int w = Math.Min(1440, Math.Max(1000, work.Width - 80));
            int h = Math.Min(900, Math.Max(640, work.Height - 80));
            Size = new Size(w, h);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(work.Left + (work.Width - w) / 2, work.Top + (work.Height - h) / 2);
            MaximizedBounds = Screen.PrimaryScreen.WorkingArea;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.White;

            surface.Dock = DockStyle.Fill;
            surface.BackColor = Color.White;
            Controls.Add(surface);

            titleBar = new Panel();
            titleBar.Dock = DockStyle.Top;
            titleBar.Height = 36;
            titleBar.BackColor = Color.FromArgb(248, 249, 250);
            titleBar.Paint += (object sender, PaintEventArgs e) =>
            {
                using (Pen pen = new Pen(Color.FromArgb(229, 231, 235))) e.Graphics.DrawLine(pen, 0, titleBar.Height - 1, titleBar.Width, titleBar.Height - 1);
            };
            titleBar.MouseDown += TitleBarMouseDown;
            titleBar.DoubleClick += (object sender, EventArgs e) => ToggleMaximize();

            titleDomain = new Label();
            titleDomain.AutoSize = false;
            titleDomain.BackColor = Color.Transparent;
            titleDomain.TextAlign = ContentAlignment.MiddleCenter;
            titleDomain.Font = titleFont;
            titleDomain.ForeColor = Color.FromArgb(32, 33, 36);
            titleDomain.Text = "";
            titleDomain.MouseDown += TitleBarMouseDown;
            titleDomain.DoubleClick += (object sender, EventArgs e) => ToggleMaximize();
            titleBar.Controls.Add(titleDomain);

            titleLogo = new PictureBox();
            titleLogo.AutoSize = false;
            titleLogo.SizeMode = PictureBoxSizeMode.Zoom;
            titleLogo.BackColor = Color.Transparent;
            try
            {
                string logo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "logos", "bellevio.png");
                if (File.Exists(logo))
                {
                    using (Image raw = Image.FromFile(logo))
                    {
                        Bitmap bm = new Bitmap(20, 20);
                        using (Graphics g = Graphics.FromImage(bm)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality; g.DrawImage(raw, 0, 0, 20, 20); }
                        titleLogo.Image = bm;
                    }
                }
            }
            catch { }
            titleLogo.MouseDown += TitleBarMouseDown;
            titleLogo.DoubleClick += (object sender, EventArgs e) => ToggleMaximize();
            titleBar.Controls.Add(titleLogo);

            titleApp = new Label();
            titleApp.AutoSize = false;
            titleApp.Text = AppInfo.Name;
            titleApp.TextAlign = ContentAlignment.MiddleLeft;
            titleApp.Font = titleFont;
            titleApp.ForeColor = Color.FromArgb(95, 99, 104);
            titleApp.BackColor = Color.Transparent;
            titleApp.MouseDown += TitleBarMouseDown;
            titleApp.DoubleClick += (object sender, EventArgs e) => ToggleMaximize();
            titleBar.Controls.Add(titleApp);

            titleHelp = MakeTitleButton("\uE8BD");
            titleHelp.Font = UiFont.Make("Segoe MDL2 Assets", 10.0f, FontStyle.Regular);
            titleHelp.AccessibleName = "在线客服";
            titleHelp.Click += (object sender, EventArgs e) => OpenSupportWindow();
            titleBar.Controls.Add(titleHelp);
            titleMin = MakeTitleButton("—");
            titleMax = MakeTitleButton("□");
            titleClose = MakeTitleButton("✕");
            titleMin.Click += (object sender, EventArgs e) => WindowState = FormWindowState.Minimized;
            titleMax.Click += (object sender, EventArgs e) => ToggleMaximize();
            titleClose.Click += (object sender, EventArgs e) => Close();
            titleClose.MouseEnter += (object sender, EventArgs e) => { titleClose.BackColor = Color.FromArgb(232, 17, 35); titleClose.ForeColor = Color.White; };
            titleClose.MouseLeave += (object sender, EventArgs e) => { titleClose.BackColor = Color.FromArgb(248, 249, 250); titleClose.ForeColor = Color.FromArgb(60, 64, 67); };
            titleBar.Controls.Add(titleMin);
            titleBar.Controls.Add(titleMax);
            titleBar.Controls.Add(titleClose);
            titleTip = new ToolTip();
            titleTip.SetToolTip(titleHelp, Obf.D(""));
            titleTip.SetToolTip(titleMin, "最小化");
            titleTip.SetToolTip(titleMax, "最大化");
            titleTip.SetToolTip(titleClose, "关闭");
            titleBar.Resize += (object sender, EventArgs e) => LayoutTitleBar();
            Controls.Add(titleBar);
            LayoutTitleBar();

            migrationHint = new Label();
            migrationHint.Dock = DockStyle.Fill;
            migrationHint.TextAlign = ContentAlignment.MiddleCenter;
            migrationHint.BackColor = Color.White;
            migrationHint.ForeColor = Color.FromArgb(55, 65, 81);
            migrationHint.Font = UiFont.Make("Microsoft YaHei UI", 12f, FontStyle.Regular);
            migrationHint.Text = "正在迁移数据，请稍候…" + Environment.NewLine + "首次升级可能需要几十秒，请勿关闭窗口";
            migrationHint.Visible = false;
            surface.Controls.Add(migrationHint);

            gemini.Name = "gemini";
            gpt.Name = "chatgpt";
            grok.Name = "grok";
            deepSeek.Name = "deepseek";
            generic.Name = "site";
            gemini.Visible = true;
            gpt.Visible = false;
            grok.Visible = false;
            deepSeek.Visible = false;
            generic.Visible = false;
            surface.Controls.Add(gemini);
            surface.Controls.Add(gpt);
            surface.Controls.Add(grok);
            surface.Controls.Add(deepSeek);
            surface.Controls.Add(generic);

            allstar.Dock = DockStyle.Fill;
            allstar.Visible = false;
            allstar.DefaultBackgroundColor = Color.Black;
            surface.Controls.Add(allstar);

            surface.Resize += (object sender, EventArgs e) => LayoutViews();
            injectTimer.Interval = 15000;
            injectTimer.Tick += (object sender, EventArgs e) => InjectAllDrawers();
            toastTimer.Interval = 4000;
            toastTimer.Tick += (object sender, EventArgs e) =>
            {
                toastTimer.Stop();
                if (toastShouldShow) StopUnlockToast(true);
            };
            allstarTimer.Interval = 3000;
            allstarTimer.Tick += (object sender, EventArgs e) =>
            {
                allstarTimer.Stop();
                if (allstarPlaying && !allstarReady) FailAnimation("ready timeout");
            };
            enterTimer.Interval = 4000;
            enterTimer.Tick += (object sender, EventArgs e) =>
            {
                enterTimer.Stop();
                if (enterPending)
                {
                    enterPending = false;
                    HideAllstar();
                }
            };
            FormClosed += (object sender, FormClosedEventArgs e) =>
            {
                injectTimer.Stop();
                toastTimer.Stop();
                allstarTimer.Stop();
                enterTimer.Stop();
                UnregisterReplayHotkey();
            };
            Shown += async (object sender, EventArgs e) => await InitAsync();
            Shown += (object sender, EventArgs e) =>
            {
                if (UpdateService.StartupSyncDone)
                {
                    try { this.BeginInvoke((Action)OnUpdateApplied); } catch { }
                }
                else UpdateService.FetchAsync(delegate () { try { this.BeginInvoke((Action)OnUpdateApplied); } catch { } });
            };
        }

        private void OnUpdateApplied()
        {
            if (IsDisposed) return;
            if (!initialized) { updateApplyPending = true; return; }
            if (UpdateService.ForceActive)
            {
                UpdateService.MarkNoticeShown();
                ForceUpdateForm.ShowBlocking(UpdateService.ForceReason, UpdateService.DownloadPage);
                Close();
                return;
            }
            RefreshUnlockCount();
            EnsureActiveVisible();
            if (UpdateService.PendingNotice)
            {
                MessageBox.Show(this, "根据合规要求，部分第三方站点入口已调整。你自己添加的站点不受影响。",
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateService.MarkNoticeShown();
            }
            if (UpdateService.ShouldRemind)
            {
                string latest = UpdateService.NewerVersion;
                bool go = MessageBox.Show(this, "发现新版本 " + latest + "，是否前往下载？",
                    AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
                UpdateService.MarkReminded();
                if (go) UpdateService.OpenDownloadPage();
            }
            PostSites();
            PostFavorites();
        }

        private void RefreshUnlockCount()
        {
            EggConfig.ActiveUnlockCount = EggConfig.UnlockThreshold(siteStore == null ? null : siteStore.IsHidden);
        }

        private bool IsSiteBlocked(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            if (UpdateService.IsHidden(id)) return true;
            return siteStore != null && siteStore.IsHidden(id);
        }

        private void EnsureActiveVisible()
        {
            if (activeView == "site")
            {
                if (string.IsNullOrEmpty(currentSiteUrl)) return;
                for (int i = 0; i < EggConfig.AiIds.Length; i++)
                {
                    string ai = EggConfig.AiIds[i];
                    if (!IsSiteBlocked(ai)) continue;
                    if (string.Equals(EggConfig.HostOf(currentSiteUrl), EggConfig.HostOf(EggConfig.AiUrls[ai]), StringComparison.OrdinalIgnoreCase))
                    {
                        SelectFirstVisibleSite();
                        return;
                    }
                }
                return;
            }
            if (IsSiteBlocked(activeView)) SelectFirstVisibleSite();
        }

        private Button MakeTitleButton(string text)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = false;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Color.FromArgb(248, 249, 250);
            b.ForeColor = Color.FromArgb(60, 64, 67);
            b.Font = titleFont;
            b.TabStop = false;
            b.MouseEnter += (object sender, EventArgs e) => b.BackColor = Color.FromArgb(232, 234, 237);
            b.MouseLeave += (object sender, EventArgs e) => b.BackColor = Color.FromArgb(248, 249, 250);
            return b;
        }

        private void LayoutTitleBar()
        {
            if (titleBar == null) return;
            int w = titleBar.ClientSize.Width, h = titleBar.ClientSize.Height;
            int bw = 46;
            titleDomain.SetBounds(0, 0, w, h);
            titleLogo.SetBounds(12, (h - 20) / 2, 20, 20);
            titleApp.SetBounds(38, 0, 220, h);
            titleHelp.SetBounds(w - bw * 4, 0, bw, h);
            titleMin.SetBounds(w - bw * 3, 0, bw, h);
            titleMax.SetBounds(w - bw * 2, 0, bw, h);
            titleClose.SetBounds(w - bw, 0, bw, h);
            titleApp.BringToFront();
            titleLogo.BringToFront();
            titleHelp.BringToFront();
            titleMin.BringToFront();
            titleMax.BringToFront();
            titleClose.BringToFront();
            titleMax.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";
        }

        private void ToggleMaximize()
        {
            if (WindowState != FormWindowState.Maximized)
            {
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
            }
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            LayoutTitleBar();
        }

        private void TitleBarMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            DateTime now = DateTime.UtcNow;
            if ((now - lastTitleClick).TotalMilliseconds < 400)
            {
                lastTitleClick = DateTime.MinValue;
                ToggleMaximize();
                return;
            }
            lastTitleClick = now;
            ReleaseCapture();
            SendMessage(Handle, 161, (IntPtr)2, IntPtr.Zero);
        }

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private IEnumerable<WebView2> AllViews()
        {
            List<WebView2> views = new List<WebView2>();
            views.Add(gemini);
            views.Add(gpt);
            views.Add(grok);
            views.Add(deepSeek);
            views.Add(generic);
            views.AddRange(customViews.Values);
            return views;
        }

        private WebView2 GetView(string name)
        {
            if (name != null && name.StartsWith("custom:", StringComparison.Ordinal))
            {
                WebView2 view;
                if (customViews.TryGetValue(name.Substring("custom:".Length), out view))
                    return view;
                return null;
            }
            if (name == "chatgpt") return gpt;
            if (name == "grok") return grok;
            if (name == "deepseek") return deepSeek;
            if (name == "site") return generic;
            return gemini;
        }

        private string GetTopUsageEggId()
        {
            string id;
            return TryGetTopUsageEggId(out id) ? id : "gemini";
        }

        private bool TryGetTopUsageEggId(out string id)
        {
            id = null;
            Dictionary<string, int> counts = new Dictionary<string, int>();
            List<string> order = new List<string>();
            foreach (KeyValuePair<string, int> pair in usage)
            {
                string eggId = EggConfig.ToEggId(pair.Key);
                if (!EggConfig.IsValidAiId(eggId)) continue;
                int existing;
                if (!counts.TryGetValue(eggId, out existing)) { existing = 0; order.Add(eggId); }
                counts[eggId] = existing + pair.Value;
            }
            if (order.Count == 0) return false;
            string best = order[0];
            int bestScore = counts[order[0]];
            for (int i = 1; i < order.Count; i++)
            {
                int score = counts[order[i]];
                if (score > bestScore) { best = order[i]; bestScore = score; }
            }
            id = best;
            return true;
        }

        private bool NeedsDataMigration()
        {
            return Directory.Exists(EggConfig.LegacyWebViewDataDirectory)
                && !Directory.Exists(EggConfig.WebViewDataDirectory);
        }

        private void ShowMigrationHint(bool show)
        {
            if (migrationHint == null) return;
            migrationHint.Visible = show;
            if (show)
            {
                migrationHint.BringToFront();
                migrationHint.Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
        }

        private static void MigrateLegacyData()
        {
            try
            {
                Directory.CreateDirectory(EggConfig.StateDirectory);
                CopyIfMissing(EggConfig.LegacyFavoritesFilePath, EggConfig.FavoritesFilePath);
                CopyIfMissing(EggConfig.LegacyUsageFilePath, EggConfig.UsageFilePath);
                if (!Directory.Exists(EggConfig.WebViewDataDirectory)
                    && Directory.Exists(EggConfig.LegacyWebViewDataDirectory))
                {
                    try
                    {
                        Directory.Move(EggConfig.LegacyWebViewDataDirectory, EggConfig.WebViewDataDirectory);
                        EggLog.Write("data migrated: move");
                    }
                    catch (Exception ex)
                    {
                        string temp = EggConfig.WebViewDataDirectory + ".migrating";
                        try
                        {
                            if (Directory.Exists(temp)) Directory.Delete(temp, true);
                            CopyDirectory(EggConfig.LegacyWebViewDataDirectory, temp);
                            Directory.Move(temp, EggConfig.WebViewDataDirectory);
                            EggLog.Write("data migrated: copy");
                        }
                        catch (Exception ex2)
                        {
                            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
                            EggLog.Write("data migration failed: " + ex.Message + " / " + ex2.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EggLog.Write("legacy migration failed: " + ex.Message);
            }
        }

        private static void CopyIfMissing(string source, string target)
        {
            try
            {
                if (!File.Exists(source) || File.Exists(target)) return;
                File.Copy(source, target, false);
                EggLog.Write("migrated: " + Path.GetFileName(target));
            }
            catch (Exception ex)
            {
                EggLog.Write("migrate failed: " + Path.GetFileName(target) + " " + ex.Message);
            }
        }
    }
}
