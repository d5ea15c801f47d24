/*
 * Handles crash reporting the user starts by hand: it keeps state files that spot repeated startup
 * failures and runs that ended without a clean exit, and it turns an exception or a recovered
 * crash into one JSON payload. Handle and NotifyRecoveredIfNeeded build that payload with
 * BuildPayload, which gathers version, OS, WebView2, install-folder file hashes and a log tail.
 * They then show either CrashForm or a plain message box, and both let the user upload the payload
 * or save it to disk. The callers pair MarkRunStart with MarkCleanExit and NoteStartupAttempt with
 * NoteStartupOk. TakePreviousRun must run before NotifyRecoveredIfNeeded, because it is what sets
 * HasRecoveredCrash.
 */
using System;
using System.Globalization;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ALNOTIX
{
    /// <summary>
    /// 诊断信息由用户自愿、手动发送，程序不做任何自动或静默上报。
    /// </summary>
    internal static class CrashReport
    {
        /// <summary>
        /// Written into the payload's build field and into the upload User-Agent.
        /// </summary>
        internal const string BuildTag = "20261027";
        internal const string Endpoint = "https://www.diag-service.example/api/diag";
        /// <summary>
        /// Upload limit in bytes of the UTF-8 body (256 KiB), checked in TryUpload before any
        /// network call.
        /// </summary>
        internal const int MaxUploadBytes = 262144;
        /// <summary>
        /// Guards only the check-and-set of showing in Handle.
        /// </summary>
        static readonly object sync = new object();

        /// <summary>
        /// True while Handle is showing a report, so a crash raised during reporting, or a second
        /// crash at the same time, is dropped and not queued.
        /// </summary>
        static bool showing;

        /// <summary>
        /// Holds the UTC start time in round-trip format while the process runs.
        /// </summary>
        internal static string MarkerPath
        {
            get { return Path.Combine(EggConfig.StateDirectory, "run.flag"); }
        }

        /// <summary>
        /// Holds the number of startup attempts, as plain text, made since the last successful
        /// startup.
        /// </summary>
        static string StartupCounterPath
        {
            get { return Path.Combine(EggConfig.StateDirectory, "startup-failures.txt"); }
        }

        /// <summary>
        /// Set only by TakePreviousRun and cleared by NotifyRecoveredIfNeeded; BuildPayload reads
        /// it into the recovered field.
        /// </summary>
        internal static bool HasRecoveredCrash { get; private set; }
        internal static bool SafeMode { get; private set; }
        /// <summary>
        /// Once set it is never cleared, so every later payload in this process also carries
        /// recoveredNote.
        /// </summary>
        internal static string RecoveredSummary { get; private set; }

        /// <summary>
        /// 记一次启动尝试；在连续失败达到阈值后进入安全模式。
        /// 安全模式只在界面线程创建之前生效，目的是避免启动崩溃→自动重试→再崩溃的循环。
        /// </summary>
        internal static void NoteStartupAttempt()
        {
            try
            {
                // A missing file counts as zero, and so does unparsable content, because TryParse
                // writes 0 to count when it fails.
                int count = 0;
                if (File.Exists(StartupCounterPath))
                {
                    int.TryParse(File.ReadAllText(StartupCounterPath).Trim(), out count);
                }
                count++;
                Directory.CreateDirectory(EggConfig.StateDirectory);
                File.WriteAllText(StartupCounterPath, count.ToString());
                // Traced from a missing file, the first attempt writes 1, the second writes 2 and
                // the third writes 3 and turns on SafeMode, until NoteStartupOk deletes the
                // counter.
                SafeMode = count >= 3;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks startup as successful: deleting the counter restarts the failure count from zero
        /// on the next attempt, and safe mode is turned off for this process.
        /// </summary>
        internal static void NoteStartupOk()
        {
            try
            {
                if (File.Exists(StartupCounterPath)) File.Delete(StartupCounterPath);
                SafeMode = false;
            }
            catch
            {
            }
        }

        /// <summary>运行标记：正常退出时删除，下次启动若发现还在，说明上次非正常退出（含崩溃/被杀）。</summary>
        internal static void MarkRunStart()
        {
            try
            {
                Directory.CreateDirectory(EggConfig.StateDirectory);
                // The timestamp is read back by TakePreviousRun to work out how long the previous
                // run lasted.
                File.WriteAllText(MarkerPath, DateTime.UtcNow.ToString("o"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removing the marker is what tells the next TakePreviousRun that this run ended normally;
        /// a missing marker is not an error.
        /// </summary>
        internal static void MarkCleanExit()
        {
            try
            {
                if (File.Exists(MarkerPath)) File.Delete(MarkerPath);
            }
            catch
            {
            }
        }

        /// <summary>检查上次是否异常退出。只查标记文件，不弹任何界面。</summary>
        internal static bool TakePreviousRun()
        {
            try
            {
                if (!File.Exists(MarkerPath)) return false;
                string raw = File.ReadAllText(MarkerPath).Trim();
                // The marker is deleted before it is parsed, so even an unreadable marker is
                // consumed and reported at most once.
                File.Delete(MarkerPath);
                DateTime started;
                if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out started))
                {
                    return false;
                }
                // A negative elapsed time, for example after the clock moved backwards, is
                // rejected by the check below.
                double elapsed = (DateTime.UtcNow - started).TotalSeconds;
                // 运行不足 2 分钟就没了，最可能是启动期原生崩溃；更久的大概率是被杀或断电。
                if (elapsed < 0 || elapsed > 120) return false;
                // For example, a marker written 45 seconds before the next startup passes the
                // 0–120 window, and the summary reports about 45 seconds.
                HasRecoveredCrash = true;
                RecoveredSummary = "上次启动在约 " + (int)elapsed + " 秒后直接消失，没有留下异常信息。这种通常是原生崩溃（显卡/WebView2）或被安全软件结束，需要这份现场才能判断。";
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 收集现场并询问用户是否发送；界面线程抛出的异常才创建窗体。
        /// 任何抛出自本方法的异常都会被吞掉——上报器坏了不能变成第二个崩溃点。
        /// </summary>
        internal static void Handle(Exception ex, string stage, bool uiThread)
        {
            // The check and the set happen together under the lock, so two threads crashing at
            // once cannot both open a report.
            lock (sync)
            {
                if (showing) return;
                showing = true;
            }

            try
            {
                if (ex != null)
                {
                    EggLog.Write("crash: stage=" + stage + " " + ex.GetType().FullName + ": " + ex.Message);
                }

                string payload = BuildPayload(ex, stage);
                if (uiThread)
                {
                    ShowForm(payload, ex, stage);
                }
                else
                {
                    // 后台或启动阶段的异常：那时可能还没有可用的界面消息循环，
                    // 用一个普通对话框兜底，让用户看到并选择是否发送。
                    ShowFallback(payload, ex, stage);
                }
            }
            catch
            {
            }
            finally
            {
                // Cleared without the lock, which lets a later crash be reported once this dialog
                // has closed.
                showing = false;
            }
        }

        /// <summary>
        /// Offers the report for a run that TakePreviousRun found had ended early; it does nothing
        /// unless that flag was set.
        /// </summary>
        internal static void NotifyRecoveredIfNeeded()
        {
            if (!HasRecoveredCrash) return;
            // The payload is built while the flag is still set, so it carries recovered=true. The
            // flag is cleared before the form is shown, so the recovered crash is offered only
            // once per process, even if showing fails.
            string payload = BuildPayload(null, "previous-run");
            HasRecoveredCrash = false;
            try
            {
                Application.DoEvents();
                ShowForm(payload, null, "previous-run");
            }
            catch
            {
            }
        }

        // ----- 载荷与上报 ---------------------------------------------------

        static string BuildPayload(Exception ex, string stage)
        {
            // Builds the JSON by hand, and every free-text value goes through Escape; only
            // recovered and files are emitted unquoted.
            StringBuilder doc = new StringBuilder(8192);
            // The first 10 hex characters of a new GUID give a short report id made on this side,
            // which is separate from the id the server returns.
            string id = Guid.NewGuid().ToString("N").Substring(0, 10);
            doc.Append("{\"schema\":\"1\"");
            doc.Append(",\"id\":\"").Append(id).Append("\"");
            doc.Append(",\"stage\":\"").Append(Escape(stage)).Append("\"");
            doc.Append(",\"build\":\"").Append(Escape(BuildTag)).Append("\"");
            doc.Append(",\"version\":\"").Append(Escape(EggConfig.AppVersion)).Append("\"");
            doc.Append(",\"time\":\"").Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append("\"");
            doc.Append(",\"os\":\"").Append(Escape(OsName())).Append("\"");
            doc.Append(",\"clr\":\"").Append(Escape(Environment.Version.ToString())).Append("\"");
            doc.Append(",\"wv2\":\"").Append(Escape(WebView2Version())).Append("\"");
            doc.Append(",\"install\":\"").Append(Escape(AppDomain.CurrentDomain.BaseDirectory)).Append("\"");
            // Reflects the flag at build time, so a payload built after NotifyRecoveredIfNeeded
            // has run contains false.
            doc.Append(",\"recovered\":").Append(HasRecoveredCrash ? "true" : "false");
            if (RecoveredSummary != null)
            {
                doc.Append(",\"recoveredNote\":\"").Append(Escape(RecoveredSummary)).Append("\"");
            }
            // A null exception, as for the previous-run report, is written as a fixed placeholder
            // string.
            doc.Append(",\"exception\":\"").Append(Escape(ex == null ? "(no managed exception)" : ex.ToString())).Append("\"");
            doc.Append(",\"files\":").Append(FilesJson());
            // Adds at most the last 12000 characters of the shell log.
            doc.Append(",\"log\":\"").Append(Escape(LogTail(12000))).Append("\"");
            doc.Append("}");
            return doc.ToString();
        }

        /// <summary>
        /// Builds a string of the form "&lt;detected name&gt; / &lt;ProductName&gt; build
        /// &lt;CurrentBuild&gt;.&lt;UBR&gt; 64bit", and leaves out any part that could not be read.
        /// </summary>
        static string OsName()
        {
            string name = "";
            string build = "";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        build = Convert.ToString(key.GetValue("ProductName"));
                        object b = key.GetValue("CurrentBuild");
                        if (b != null) build = build + " build " + b;
                        object ubr = key.GetValue("UBR");
                        if (ubr != null) build = build + "." + ubr;
                    }
                }
            }
            catch
            {
            }
            try
            {
                // A failure here leaves name empty, which the next line replaces with the runtime
                // OS version string.
                name = Prerequisites.DetectWindows().ToString();
            }
            catch
            {
            }
            if (name.Length == 0) name = Environment.OSVersion.VersionString;
            if (build.Length > 0) name = name + " / " + build;
            return name + " " + (Environment.Is64BitOperatingSystem ? "64bit" : "32bit");
        }

        /// <summary>
        /// Passing null for both arguments asks for the installed runtime rather than a fixed
        /// folder; the exception type name appears in the result when no runtime is found.
        /// </summary>
        static string WebView2Version()
        {
            try
            {
                string ver = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                return string.IsNullOrEmpty(ver) ? "(unknown)" : ver;
            }
            catch (Exception ex)
            {
                return "(missing: " + ex.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Returns a JSON array of {n, l, h} objects for the top-level files in the install folder,
        /// plus one summary entry for assets; any error ends the list early but still returns valid
        /// brackets.
        /// </summary>
        static string FilesJson()
        {
            StringBuilder arr = new StringBuilder(2048);
            arr.Append("[");
            bool first = true;
            try
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                DirectoryInfo info = new DirectoryInfo(dir);
                // 列顶层文件并按文件名排序，最多取前 40 个。
                FileInfo[] all = info.GetFiles();
                Array.Sort(all, delegate(FileInfo a, FileInfo b)
                {
                    return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                });
                int count = 0;
                foreach (FileInfo file in all)
                {
                    // count is tested before it is incremented, so files 1 to 40 in sorted order
                    // are listed and the 41st ends the loop.
                    if (count++ >= 40) break;
                    if (!first) arr.Append(",");
                    first = false;
                    string hash = "";
                    // Files of 5 MiB or more get an empty hash, and a file that cannot be read
                    // gets "(fail)" but still keeps its entry.
                    if (file.Length < 5 * 1024 * 1024L)
                    {
                        try { hash = Sha256Of(file.FullName); } catch { hash = "(fail)"; }
                    }
                    arr.Append("{\"n\":\"").Append(Escape(file.Name)).Append("\"");
                    arr.Append(",\"l\":").Append(file.Length.ToString(CultureInfo.InvariantCulture));
                    arr.Append(",\"h\":\"").Append(Escape(hash)).Append("\"}");
                }
                string assets = Path.Combine(dir, "assets");
                if (Directory.Exists(assets))
                {
                    if (!first) arr.Append(",");
                    first = false;
                    int aCount = 0;
                    try { aCount = Directory.GetFiles(assets, "*", SearchOption.AllDirectories).Length; }
                    catch { }
                    // For this entry l holds the number of files under assets at any depth rather
                    // than a byte length, and h marks it as a count.
                    arr.Append("{\"n\":\"assets/**\",\"l\":").Append(aCount.ToString(CultureInfo.InvariantCulture)).Append(",\"h\":\"(count)\"}");
                }
            }
            catch
            {
            }
            arr.Append("]");
            return arr.ToString();
        }

        /// <summary>
        /// Returns the SHA-256 of the file as 64 lowercase hex characters.
        /// </summary>
        static string Sha256Of(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) hex.Append(hash[i].ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Returns the end of the log, or a marker string in parentheses when the log is missing or
        /// unreadable, so it never throws.
        /// </summary>
        static string LogTail(int maxChars)
        {
            try
            {
                string path = EggConfig.ShellLogPath;
                if (!File.Exists(path)) return "(no log)";
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Reads up to twice maxChars bytes from the end to cover multi-byte UTF-8;
                    // with 12000 that is 24000 bytes, trimmed below to the last 12000 characters.
                    long length = Math.Min(fs.Length, maxChars * 2L);
                    fs.Seek(-length, SeekOrigin.End);
                    byte[] buffer = new byte[length];
                    int read = fs.Read(buffer, 0, buffer.Length);
                    string text = Encoding.UTF8.GetString(buffer, 0, read);
                    if (text.Length > maxChars) text = text.Substring(text.Length - maxChars);
                    return text;
                }
            }
            catch (Exception ex)
            {
                return "(log read failed: " + ex.Message + ")";
            }
        }

        /// <summary>朴素 JSON 字符串转义。</summary>
        static string Escape(string value)
        {
            if (value == null) return "";
            StringBuilder sb = new StringBuilder(value.Length + 16);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append(' ');
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// ALNOTIX_DIAG_ENDPOINT, when set, points the upload at another diagnostics server.
        /// </summary>
        internal static string ActiveEndpoint
        {
            get
            {
                // Read on each upload, so a change to the variable applies to the next send.
                string local = Environment.GetEnvironmentVariable("ALNOTIX_DIAG_ENDPOINT");
                return string.IsNullOrEmpty(local) ? Endpoint : local;
            }
        }

        /// <summary>
        /// Returns true only when the POST succeeds and the response text contains both "ok" and
        /// "true" anywhere. It fills id from an alphanumeric "id" field when one is present and
        /// puts any exception message in error.
        /// </summary>
        internal static bool TryUpload(string json, out string id, out string error)
        {
            id = "";
            error = "";
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                if (body.Length > MaxUploadBytes)
                {
                    error = "诊断内容过大";
                    return false;
                }
                // The OR adds TLS 1.2 to the protocols already allowed, without removing any.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ActiveEndpoint);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.UserAgent = AppInfo.Name + "/" + EggConfig.AppVersion + " (" + BuildTag + ")";
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                // Sends the body right away instead of first waiting for a 100 Continue reply.
                request.ServicePoint.Expect100Continue = false;
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream s = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    // Only an id made of ASCII letters and digits is taken; any other value leaves
                    // id empty.
                    Match m = Regex.Match(text, "\"id\"\\s*:\\s*\"([A-Za-z0-9]+)\"");
                    if (m.Success) id = m.Groups[1].Value;
                    return text.IndexOf("\"ok\"", StringComparison.OrdinalIgnoreCase) >= 0
                        && text.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes the pretty-printed payload to a new file and returns its full path; write errors
        /// propagate to the caller.
        /// </summary>
        internal static string SaveToDesktop(string json)
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // When the desktop cannot be found, the app's state directory is used instead.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = EggConfig.StateDirectory;
            string path = Path.Combine(dir, "TLRAI诊断-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            // UTF8Encoding(true) writes a byte-order mark so the Chinese text reads correctly in
            // basic editors.
            File.WriteAllText(path, PrettyJson(json), new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Makes the saved text readable: it turns escaped newlines into real line breaks and
        /// escaped quotes into quotes, and leaves the other escapes as they are.
        /// </summary>
        static string PrettyJson(string json)
        {
            return json.Replace("\\n", Environment.NewLine).Replace("\\\"", "\"");
        }

        // ----- UI ----------------------------------------------------------

        static void ShowForm(string json, Exception ex, string stage)
        {
            // Shown modally on the calling thread, so Handle returns only after the user closes
            // the form.
            using (CrashForm form = new CrashForm(json, ex, stage))
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Used off the UI thread: a blocking message box asks the user, and a No answer sends
        /// nothing and saves nothing.
        /// </summary>
        static void ShowFallback(string json, Exception ex, string stage)
        {
            string text = "ALNOTIX 出现了问题：" + Environment.NewLine +
                          (ex == null ? "(未捕获到异常信息)" : ex.GetType().Name + ": " + ex.Message) + Environment.NewLine +
                          Environment.NewLine +
                          "是否把诊断信息发送给我们？（只含程序版本、系统信息和日志，不含账号、密码、聊天内容）";
            // MessageBox.Show runs its own modal loop, so it works without the application's
            // message loop.
            DialogResult answer = MessageBox.Show(text, AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Error);
            if (answer != DialogResult.Yes) return;
            string id;
            string error;
            if (!TryUpload(json, out id, out error))
            {
                // Upload failure falls back to a save, and the user is told the error and where the
                // report went.
                string saved;
                try { saved = "已保存：" + SaveToDesktop(json); }
                catch (Exception saveEx) { saved = "保存失败：" + saveEx.Message; }
                MessageBox.Show("发送失败" + (string.IsNullOrEmpty(error) ? "" : "：" + error) + Environment.NewLine + saved,
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Modal dialog that holds one prepared payload and lets the user send it, save it or close it,
    /// with results shown in the status label.
    /// </summary>
    internal sealed class CrashForm : Form
    {
        readonly string json;
        readonly Label status;
        readonly Button sendButton;
        readonly Button saveButton;
        readonly Button closeButton;
        /// <summary>
        /// Stays at 1 at 96 DPI or lower and is only ever raised, so the layout never shrinks.
        /// </summary>
        readonly float scale = 1f;

        /// <summary>
        /// Rounds to the nearest pixel; at scale 1.25, Scaled(28) gives 35.
        /// </summary>
        int Scaled(int value)
        {
            return (int)Math.Round(value * scale);
        }

        /// <summary>
        /// The "previous-run" stage switches the title and the reason text.
        /// </summary>
        internal CrashForm(string json, Exception ex, string stage)
        {
            this.json = json;
            Text = AppInfo.Name;
            // Automatic scaling is off because every size goes through Scaled(). At 144 DPI the scale
            // is 1.5, so Scaled(520) gives 780.
            this.AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            try
            {
                using (System.Drawing.Graphics screen = this.CreateGraphics())
                {
                    // CreateGraphics forces the window handle to be created; if it fails, the
                    // scale stays at 1.
                    if (screen.DpiX > 96f) scale = screen.DpiX / 96f;
                }
            }
            catch
            {
            }
            ClientSize = new Size(Scaled(520), Scaled(392));
            BackColor = Color.White;

            Label icon = new Label();
            icon.Text = "!";
            icon.AutoSize = false;
            icon.TextAlign = ContentAlignment.MiddleCenter;
            icon.Font = UiFont.Make("Segoe UI", 18, FontStyle.Bold);
            icon.ForeColor = Color.White;
            icon.BackColor = Color.FromArgb(217, 48, 37);
            icon.SetBounds(Scaled(24), Scaled(26), Scaled(28), Scaled(28));
            Controls.Add(icon);

            Label title = new Label();
            title.Text = stage == "previous-run" ? "上次启动异常退出" : "ALNOTIX 遇到了问题";
            title.AutoSize = false;
            title.Font = UiFont.Make("Microsoft YaHei UI", 12, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(32, 33, 36);
            title.SetBounds(Scaled(64), Scaled(22), Scaled(430), Scaled(32));
            Controls.Add(title);

            Label note = new Label();
            note.AutoSize = false;
            note.Font = UiFont.Make("Microsoft YaHei UI", 9.5f);
            note.ForeColor = Color.FromArgb(60, 64, 67);
            note.SetBounds(Scaled(24), Scaled(70), Scaled(472), Scaled(52));
            note.Text = "程序刚刚出错了，已经记录下现场。" + Environment.NewLine + "把诊断信息发给我们，可以帮助我们尽快定位原因。";
            Controls.Add(note);

            Label reason = new Label();
            reason.AutoSize = false;
            reason.Font = UiFont.Make("Microsoft YaHei UI", 8.5f);
            reason.ForeColor = Color.FromArgb(154, 160, 166);
            reason.SetBounds(Scaled(24), Scaled(126), Scaled(472), Scaled(22));
            string detail;
            if (stage == "previous-run")
            {
                detail = "上次运行没有正常关闭";
            }
            else
            {
                detail = ex == null ? "未捕获到异常类型" : "错误类型：" + ex.GetType().Name;
            }
            // Cuts long reasons to 40 characters plus an ellipsis so they fit the single-line
            // label.
            if (detail.Length > 40) detail = detail.Substring(0, 40) + "…";
            reason.Text = detail;
            Controls.Add(reason);

            Label help = new Label();
            help.AutoSize = false;
            help.Font = UiFont.Make("Microsoft YaHei UI", 8.5f);
            help.ForeColor = Color.FromArgb(128, 134, 139);
            help.SetBounds(Scaled(24), Scaled(154), Scaled(472), Scaled(86));
            help.Text = "只发送：程序版本、系统版本、WebView2 版本、错误详情、最近的运行日志（网址已脱敏）。" + Environment.NewLine +
                        "不含账号、密码、对话内容。发送自愿，也可以只保存到桌面。";
            Controls.Add(help);

            status = new Label();
            status.AutoSize = false;
            status.Font = UiFont.Make("Microsoft YaHei UI", 9f);
            status.ForeColor = Color.FromArgb(52, 101, 164);
            status.SetBounds(Scaled(24), Scaled(246), Scaled(472), Scaled(56));
            status.Text = "";
            Controls.Add(status);

            sendButton = new Button();
            sendButton.Text = "发送诊断信息";
            sendButton.Font = UiFont.Make("Microsoft YaHei UI", 9.5f);
            sendButton.FlatStyle = FlatStyle.System;
            sendButton.SetBounds(Scaled(24), Scaled(320), Scaled(180), Scaled(38));
            // Enter triggers send through AcceptButton below, and Esc closes through CancelButton.
            sendButton.Click += delegate { DoSend(); };
            Controls.Add(sendButton);

            saveButton = new Button();
            saveButton.Text = "仅保存到桌面";
            saveButton.Font = UiFont.Make("Microsoft YaHei UI", 9.5f);
            saveButton.FlatStyle = FlatStyle.System;
            saveButton.SetBounds(Scaled(216), Scaled(320), Scaled(160), Scaled(38));
            saveButton.Click += delegate { DoSave(); };
            Controls.Add(saveButton);

            closeButton = new Button();
            closeButton.Text = "关闭";
            closeButton.Font = UiFont.Make("Microsoft YaHei UI", 9.5f);
            closeButton.FlatStyle = FlatStyle.System;
            closeButton.SetBounds(Scaled(432), Scaled(320), Scaled(64), Scaled(38));
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);

            AcceptButton = sendButton;
            CancelButton = closeButton;
        }

        void DoSend()
        {
            sendButton.Enabled = false;
            saveButton.Enabled = false;
            status.ForeColor = Color.FromArgb(95, 99, 104);
            status.Text = "正在发送…";
            // Repaints the disabled buttons and status text before the upload blocks the UI thread
            // for up to the 15-second timeouts.
            Application.DoEvents();
            string id = "";
            string error = "";
            bool ok = false;
            try
            {
                ok = TryUploadInternal(out id, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (ok)
            {
                status.ForeColor = Color.FromArgb(24, 128, 56);
                status.Text = "已发送，编号 " + (string.IsNullOrEmpty(id) ? "(未返回)" : id) + "。谢谢！";
            }
            else
            {
                string saved = "";
                try
                {
                    // After a failed send a copy is saved at once, and the status shows only its
                    // file name; if that save fails too, the user is told to check the network.
                    saved = CrashReportSave();
                }
                catch
                {
                }
                status.ForeColor = Color.FromArgb(191, 84, 0);
                status.Text = "发送失败" +
                              (string.IsNullOrEmpty(error) ? "" : "：" + error) +
                              Environment.NewLine +
                              (saved.Length > 0 ? "已保存到桌面：" + Path.GetFileName(saved) + "，可以直接发给我们。" : "请检查网络后重试。");
            }
            // Send is re-enabled only after a failure, so the user can retry.
            sendButton.Enabled = !ok;
            saveButton.Enabled = true;
        }

        /// <summary>
        /// Saving can be repeated, and each save writes a new timestamped file.
        /// </summary>
        void DoSave()
        {
            try
            {
                string path = CrashReportSave();
                status.ForeColor = Color.FromArgb(24, 128, 56);
                status.Text = "已保存：" + path;
            }
            catch (Exception ex)
            {
                status.ForeColor = Color.FromArgb(191, 84, 0);
                status.Text = "保存失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Both send and save act on the same payload string the form was given.
        /// </summary>
        string CrashReportSave()
        {
            return CrashReport.SaveToDesktop(json);
        }

        bool TryUploadInternal(out string id, out string error)
        {
            return CrashReport.TryUpload(json, out id, out error);
        }
    }
}
