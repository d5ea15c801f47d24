/*
 * Downloads a signed update manifest from a fixed URL, checks its RSA signature and turns it into
 * static state that the rest of the app reads: a set of hidden built-in AI ids, group flags, a
 * forced-update flag, a newer-version reminder and a download page. Initialize must run first,
 * because it sets the file paths, loads the persisted reminder state and re-applies the cached
 * manifest. After that, FetchBlocking or FetchAsync download, verify and Apply a fresh manifest,
 * which Apply writes back to the cache. Every manifest passes Verify before Apply, and all changes
 * to the shared state happen under one lock. ForceUpdateForm is a modal dialog that shows a reason
 * and a button that opens a download page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    internal static class UpdateService
    {
        private const string ReleaseUrl = "https://www.product-updates.example/update.json";
        /// <summary>
        /// RSA public key used by Verify, so a manifest is accepted only if it was signed with the
        /// matching private key.
        /// </summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>tL5tzoMZOAOQN2ZnthtKVBJDN+qK7pw+VUk8otLijrb1fObftzp1xTi//+Glwco927pbfsy6fd4lLQsseFSsyo3a8ZKWL07nbRbduXMX9caSg2xdKyU/j1ni7GJWl7xu6QE26kdd3yVRNJtMbxgizsXVoH8LiLVm0sZpWy5ZOfMn0c3DRqDOrxYAyDo/Gy8yeW/6tOF2xGVjkhykzX9jp3fbDsTROXB11lOGeNIWxdKP/ZUr3WPxYbjokfCb8b0oRLN8gQ4oz1zy8ESB8VTsl+dCAfLC/nPR9VgpiHABiLqKDSsxuAIeKQZjcnpBgCCvTs9RPW8FRwkjxA49kmP/QQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Guards hidden, state, lastPayload, lastPublished and every property setter below,
        /// because FetchAsync applies payloads from a thread-pool thread while UI code reads and
        /// marks them.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Ids hidden by the current policy, compared case-insensitively, so ids differing only in
        /// letter case count as one entry.
        /// </summary>
        private static readonly HashSet<string> hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string cachePath;
        private static string testFile;
        private static bool initialized;
        private static UpdatePayload lastPayload;
        /// <summary>
        /// Publish time of the newest payload accepted so far. MinValue means none has been seen
        /// yet, and AcceptPublishedAt uses it to reject older manifests.
        /// </summary>
        private static DateTime lastPublished = DateTime.MinValue;
        /// <summary>
        /// Persisted per-user flags: whether the policy notice was shown and which version was last
        /// reminded about.
        /// </summary>
        private static UpdateState state = new UpdateState();
        private static string statePath;

        internal static bool PolicyActive { get; private set; }
        internal static bool HideIntl { get; private set; }
        internal static bool HideCn { get; private set; }
        internal static bool ForceActive { get; private set; }
        internal static string ForceReason { get; private set; }
        internal static string DownloadPage { get; private set; }

        internal static bool PendingNotice { get; private set; }
        internal static string NewerVersion { get; private set; }
        internal static bool ShouldRemind { get; private set; }

        internal static bool StartupSyncDone { get; private set; }

        internal static void MarkNoticeShown()
        {
            // PendingNotice is only cleared and persisted when it was set, so repeated calls do
            // not rewrite the state file.
            lock (sync)
            {
                if (!PendingNotice) return;
                PendingNotice = false;
                state.NoticeShown = true;
                SaveState();
            }
        }

        internal static void MarkReminded()
        {
            lock (sync)
            {
                // ShouldRemind is cleared unconditionally, but the version is saved only if a
                // reminder was actually due. Saving it stops Apply from raising ShouldRemind again
                // for that same version in later runs.
                bool on = ShouldRemind;
                ShouldRemind = false;
                if (!on || string.IsNullOrEmpty(NewerVersion)) return;
                state.RemindedVersion = NewerVersion;
                SaveState();
            }
        }

        /// <summary>
        /// Runs only from Initialize inside the lock. Any missing, empty, oversized (over 16384
        /// chars) or unreadable file leaves a fresh default state rather than failing startup.
        /// </summary>
        private static void LoadState()
        {
            state = new UpdateState();
            try
            {
                if (string.IsNullOrEmpty(statePath) || !File.Exists(statePath)) return;
                string json = File.ReadAllText(statePath);
                if (string.IsNullOrEmpty(json) || json.Length > 16384) return;
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateState));
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    UpdateState loaded = serializer.ReadObject(stream) as UpdateState;
                    if (loaded != null) state = loaded;
                }
            }
            catch
            {
                state = new UpdateState();
            }
        }

        /// <summary>
        /// Errors are swallowed, so a failed write keeps the in-memory flags for this session only.
        /// Without a statePath, meaning Initialize has not run, nothing is written.
        /// </summary>
        private static void SaveState()
        {
            try
            {
                if (string.IsNullOrEmpty(statePath)) return;
                Directory.CreateDirectory(EggConfig.StateDirectory);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateState));
                using (MemoryStream stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, state);
                    File.WriteAllText(statePath, Encoding.UTF8.GetString(stream.ToArray()));
                }
            }
            catch
            {
            }
        }

        /// <summary>只打开来自已校验 manifest 的下载地址</summary>
        internal static bool OpenDownloadPage()
        {
            try
            {
                Uri uri;
                // DownloadPage is only ever set by Apply, and Apply runs only on payloads that
                // passed Verify. An unset page gives null here, which fails TryCreate and returns
                // false.
                if (!Uri.TryCreate(DownloadPage ?? "", UriKind.Absolute, out uri)) return false;
                // Only absolute http/https URIs reach the shell, so file: or other schemes from
                // the manifest are refused.
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
                Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsHidden(string id)
        {
            lock (sync) return hidden.Contains(id);
        }

        internal static bool IsHiddenFavorite(string key)
        {
            // Matches a favourite key by converting each hidden id to its legacy key form. This is
            // a linear scan over the hidden set, done under the lock.
            if (string.IsNullOrEmpty(key)) return false;
            lock (sync)
            {
                foreach (string id in hidden)
                {
                    if (string.Equals(EggConfig.ToLegacyKey(id), key, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
        }

        internal static void Initialize(string updateTestFile)
        {
            UpdatePayload local;
            lock (sync)
            {
                // One-shot guard: later calls, including after ClearCache, do nothing.
                if (initialized) return;
                initialized = true;
                cachePath = Path.Combine(EggConfig.StateDirectory, "policy-cache.json");
                statePath = Path.Combine(EggConfig.StateDirectory, "update-state.json");
                LoadState();
                local = ReadCache();
                // The cache is applied with fromNetwork false, so it neither logs nor rewrites
                // itself. A cache whose signature fails is deleted so it is not retried on every
                // start.
                if (local != null && Verify(local)) { Apply(local, false); }
                else if (local != null) { EggLog.Write("policy-cache-invalid"); TryDeleteCache(); }
            }
        }

        /// <summary>
        /// 启动时阻塞拉取。拉不到就保持上次本地结果。
        /// 调用方可以无条件按超时调用——更新服务挂掉不会卡住启动。
        /// </summary>
        internal static bool FetchBlocking(int timeoutMs)
        {
            UpdatePayload remote = null;
            // Download and deserialization errors are swallowed here, so the previous local result
            // stays in force.
            try { remote = Load(timeoutMs); } catch { }
            // Set before any checks, so callers can tell the startup attempt finished even when it
            // returned false.
            StartupSyncDone = true;
            if (remote == null) return false;
            // Verify only reads the payload and the constant key, so it runs outside the lock.
            // Only Apply needs it.
            if (!Verify(remote)) { EggLog.Write("update-invalid"); return false; }
            lock (sync) { Apply(remote, true); }
            return true;
        }

        /// <summary>后台刷新，超时 5 秒，不阻塞调用方。应用成功后回调 onChanged。</summary>
        internal static void FetchAsync(Action onChanged)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                UpdatePayload remote = null;
                try { remote = Load(5000); } catch { remote = null; }
                if (remote == null) return;
                if (!Verify(remote)) { EggLog.Write("update-invalid"); return; }
                lock (sync) { Apply(remote, true); }
                // onChanged runs on the pool thread, so UI callers must marshal back themselves.
                // It is invoked after any verified payload reaches Apply, whether or not Apply
                // kept it.
                if (onChanged != null) onChanged();
            });
        }

        private static UpdatePayload Load(int timeoutMs)
        {
            string json = Download(timeoutMs);
            // Responses that are empty, null (download failed) or over 65536 chars are dropped.
            // Malformed JSON throws, and both callers catch that.
            if (string.IsNullOrEmpty(json) || json.Length > 65536) return null;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdatePayload));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream) as UpdatePayload;
            }
        }

        private static string Download(int timeoutMs)
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing the others
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // TLS 1.2，老系统默认不开
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ReleaseUrl);
                request.Method = "GET";
                request.Timeout = timeoutMs;
                // Timeout covers getting the response and ReadWriteTimeout covers reading the
                // body, so a slow body cannot exceed timeoutMs per read.
                request.ReadWriteTimeout = timeoutMs;
                request.AllowAutoRedirect = true;
                request.UserAgent = AppInfo.Name + "/" + EggConfig.AppVersion;
                // GetResponse throws on non-success status codes, so any HTTP error lands in the
                // catch and yields null.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream body = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 签名规范化串。
        /// </summary>
        private static string Canonical(UpdatePayload p)
        {
            // Builds the exact string the signature covers. Example: HideBuiltin ["cn", null, "B"]
            // drops the null and sorts ordinally to "B,cn", appended after seven "|"-joined string
            // fields where null fields become empty. Reordering HideBuiltin therefore does not
            // break the signature, but changing any field does.
            List<string> ids = new List<string>();
            if (p.HideBuiltin != null)
            {
                for (int i = 0; i < p.HideBuiltin.Length; i++) if (p.HideBuiltin[i] != null) ids.Add(p.HideBuiltin[i]);
            }
            ids.Sort(StringComparer.Ordinal);
            return string.Join("|", new[]
            {
                OrEmpty(p.Schema), OrEmpty(p.Latest), OrEmpty(p.MinSupported), OrEmpty(p.ForceAfter), OrEmpty(p.PublishedAt),
                OrEmpty(p.DownloadPage), OrEmpty(p.ForceReason), string.Join(",", ids.ToArray())
            });
        }

        private static string OrEmpty(string value)
        {
            return value ?? "";
        }

        private static bool Verify(UpdatePayload p)
        {
            try
            {
                // Signature is not part of Canonical, so it can sit in the same JSON object it
                // signs.
                if (p == null || string.IsNullOrEmpty(p.Signature)) return false;
                // Bad base64 throws FormatException, which the catch turns into false.
                byte[] sig = Convert.FromBase64String(p.Signature);
                byte[] data = Encoding.UTF8.GetBytes(Canonical(p));
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being stored in a machine key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);
                    // PKCS#1 v1.5 verification of a SHA-256 hash of the UTF-8 canonical string.
                    return rsa.VerifyData(data, "SHA256", sig);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Callers must hold sync. A payload with an unknown schema, or one older than the last
        /// accepted publish time, is ignored entirely, including its download page and version
        /// fields.
        /// </summary>
        private static void Apply(UpdatePayload p, bool fromNetwork)
        {
            if (!IsKnownSchema(p.Schema))
            {
                if (fromNetwork) EggLog.Write("update-schema-ignored");
                return;
            }
            if (!AcceptPublishedAt(p))
            {
                if (fromNetwork) EggLog.Write("update-stale-ignored");
                return;
            }
            // null 或空数组都表示解除。
            bool clear = p.HideBuiltin == null || p.HideBuiltin.Length == 0;
            if (clear)
            {
                // A clear resets only the hide policy. DownloadPage, force and reminder fields
                // below are still taken from this payload.
                bool wasActive = PolicyActive;
                hidden.Clear();
                PolicyActive = false;
                HideIntl = false;
                HideCn = false;
                PendingNotice = false;
                if (wasActive && fromNetwork) EggLog.Write("policy-cleared");
            }
            else
            {
                HashSet<string> next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool wantIntl = false;
                bool wantCn = false;
                for (int i = 0; i < p.HideBuiltin.Length; i++)
                {
                    // "intl" and "cn" are group markers. Other tokens are mapped through
                    // MatchAiId, and tokens it returns null for are silently dropped.
                    string token = (p.HideBuiltin[i] ?? "").Trim();
                    if (token.Length == 0) continue;
                    if (string.Equals(token, "intl", StringComparison.OrdinalIgnoreCase)) { wantIntl = true; continue; }
                    if (string.Equals(token, "cn", StringComparison.OrdinalIgnoreCase)) { wantCn = true; continue; }
                    string id = EggConfig.MatchAiId(token);
                    if (id != null) next.Add(id);
                }
                // 组标记先成员化；客户端清单里后来新增的内置 AI 也跟随组标记生效
                for (int i = 0; i < EggConfig.AiIds.Length; i++)
                {
                    string id = EggConfig.AiIds[i];
                    bool dom = EggConfig.IsDomestic(id);
                    if ((wantIntl && !dom) || (wantCn && dom)) next.Add(id);
                }

                bool wasActive = PolicyActive;
                hidden.Clear();
                foreach (string id in next) hidden.Add(id);
                // If every token was unknown, next is empty, so the policy ends up inactive even
                // though HideBuiltin was non-empty.
                PolicyActive = hidden.Count > 0;
                HideIntl = wantIntl;
                HideCn = wantCn;
                // The notice stays pending until MarkNoticeShown persists NoticeShown. Once it is
                // persisted, re-applying a policy never re-raises it.
                PendingNotice = PolicyActive && !(state.NoticeShown ?? false);
                // Logs only on the inactive-to-active transition, so the cache replay followed by
                // a network fetch of the same policy logs once.
                if (PolicyActive && !wasActive)
                {
                    EggLog.Write("policy-applied ids="
                        + string.Join(",", SortedList(hidden).ToArray()));
                }
            }
            DownloadPage = p.DownloadPage;
            ForceReason = p.ForceReason;
            ForceActive = ComputeForce(p);
            // NewerVersion is set only when Latest parses and is strictly higher than the running
            // version.
            NewerVersion = IsNewer(p.Latest, EggConfig.AppVersion) ? p.Latest : null;
            // No reminder while an update is forced, and none for a version already recorded by
            // MarkReminded.
            ShouldRemind = !ForceActive && NewerVersion != null &&
                !string.Equals(state.RemindedVersion ?? "", NewerVersion, StringComparison.Ordinal);
            DateTime when;
            if (TryParseTime(p.PublishedAt, out when))
            {
                // The stored time is capped at two days past now. Example: a payload stamped ten
                // days ahead is stored as now+2d, so a later manifest needs a publish time at or
                // after that cap, not the far-future stamp.
                DateTime cap = DateTime.UtcNow.AddDays(2);
                lastPublished = when < cap ? when : cap;
            }
            lastPayload = p;
            // Only network payloads are cached, with their signature, so Initialize can re-verify
            // them on the next start.
            if (fromNetwork) WriteCache(p);
        }

        private static bool IsKnownSchema(string schema)
        {
            // Only schema "1", ignoring surrounding spaces, is understood.
            return string.Equals((schema ?? "").Trim(), "1", StringComparison.Ordinal);
        }

        private static bool AcceptPublishedAt(UpdatePayload p)
        {
            DateTime when;
            if (!TryParseTime(p.PublishedAt, out when)) return false;
            // An unparsable PublishedAt always rejects the payload. An equal time is accepted, so
            // the same manifest can be re-applied.
            return lastPublished == DateTime.MinValue || when >= lastPublished;
        }

        private static bool SameSet(HashSet<string> a, HashSet<string> b)
        {
            if (a.Count != b.Count) return false;
            foreach (string s in a) if (!b.Contains(s)) return false;
            return true;
        }

        private static List<string> SortedList(HashSet<string> set)
        {
            List<string> list = new List<string>(set);
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>
        /// Forcing needs all three conditions: a parsable ForceAfter, the current UTC time at or
        /// past it, and MinSupported above AppVersion. At 1.0.0, MinSupported "1.0.0" never forces;
        /// "1.0.1" does.
        /// </summary>
        private static bool ComputeForce(UpdatePayload p)
        {
            DateTime after;
            if (!TryParseTime(p.ForceAfter, out after)) return false;
            if (DateTime.UtcNow < after) return false;
            return IsNewer(p.MinSupported, EggConfig.AppVersion);
        }

        private static bool TryParseTime(string value, out DateTime when)
        {
            when = DateTime.MinValue;
            if (string.IsNullOrEmpty(value)) return false;
            // Only UTC timestamps ending in Z, with whole seconds or exactly three fractional
            // digits, are accepted. Offsets and other layouts fail.
            string[] formats = { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" };
            return DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when);
        }

        /// <summary>解析不了就按"不是更新版本"返回。</summary>
        private static bool IsNewer(string candidate, string current)
        {
            if (string.IsNullOrEmpty(candidate)) return false;
            Version latest;
            // Uses System.Version, so parts compare numerically: "1.10" is newer than "1.2".
            // Strings such as "1" or ones with suffixes fail to parse and count as not newer.
            if (!Version.TryParse(candidate.Trim(), out latest)) return false;
            Version now;
            if (!Version.TryParse((current ?? "").Trim(), out now)) return false;
            return latest > now;
        }

        private static UpdatePayload ReadCache()
        {
            try
            {
                if (cachePath == null || !File.Exists(cachePath)) return null;
                string json = File.ReadAllText(cachePath);
                // Same size cap as the network path. Any read or parse error yields null, and
                // Initialize then treats the cache as absent.
                if (string.IsNullOrEmpty(json) || json.Length > 65536) return null;
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdatePayload));
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return serializer.ReadObject(stream) as UpdatePayload;
                }
            }
            catch
            {
                return null;
            }
        }

        private static void WriteCache(UpdatePayload p)
        {
            try
            {
                Directory.CreateDirectory(EggConfig.StateDirectory);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdatePayload));
                using (MemoryStream stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, p);
                    // Overwrites the cache with the latest applied network payload. Write failures
                    // are ignored, so the next start falls back to the older cache or none.
                    File.WriteAllText(cachePath, Encoding.UTF8.GetString(stream.ToArray()));
                }
            }
            catch
            {
            }
        }

        internal static void ClearCache()
        {
            lock (sync)
            {
                TryDeleteCache();
                try { if (!string.IsNullOrEmpty(statePath) && File.Exists(statePath)) File.Delete(statePath); }
                catch
                {
                }
                // Resets everything Apply and LoadState set. initialized stays true and the paths
                // are kept, so Initialize will not reload, while later fetches can still Apply and
                // recreate both files.
                state = new UpdateState();
                lastPayload = null;
                lastPublished = DateTime.MinValue;
                hidden.Clear();
                PolicyActive = false;
                HideIntl = false;
                HideCn = false;
                PendingNotice = false;
                ShouldRemind = false;
                NewerVersion = null;
                ForceActive = false;
                ForceReason = null;
                DownloadPage = null;
            }
        }

        private static void TryDeleteCache()
        {
            try { if (cachePath != null && File.Exists(cachePath)) File.Delete(cachePath); }
            catch { }
        }
    }

    /// <summary>强制更新窗口</summary>
    internal sealed class ForceUpdateForm : Form
    {
        /// <summary>
        /// AutoScaleMode None keeps the hard-coded pixel bounds as-is on any DPI. An empty reason
        /// falls back to a default message.
        /// </summary>
        private ForceUpdateForm(string reason, string downloadPage)
        {
            this.Text = AppInfo.Name;
            this.AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            this.ClientSize = new Size(420, 210);
            this.BackColor = Color.White;

            Label title = new Label();
            title.Text = "需要更新后才能继续使用";
            title.AutoSize = false;
            title.Font = UiFont.Make("Microsoft YaHei UI", 12f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(32, 33, 36);
            title.SetBounds(24, 22, 372, 28);
            this.Controls.Add(title);

            Label body = new Label();
            body.Text = string.IsNullOrEmpty(reason) ? "当前版本已停止支持。" : reason;
            body.AutoSize = false;
            body.Font = UiFont.Make("Microsoft YaHei UI", 9.5f, FontStyle.Regular);
            body.ForeColor = Color.FromArgb(95, 99, 104);
            body.SetBounds(24, 60, 372, 74);
            this.Controls.Add(body);

            Button button = new Button();
            button.Text = "去下载";
            button.Font = UiFont.Make("Microsoft YaHei UI", 10f, FontStyle.Regular);
            button.FlatStyle = FlatStyle.System;
            button.SetBounds(24, 148, 372, 42);
            button.Click += delegate
            {
                // Close runs after OpenPage whether or not the page opened, because OpenPage
                // swallows its own failures.
                OpenPage(downloadPage);
                Close();
            };
            this.Controls.Add(button);
        }

        private static void OpenPage(string url)
        {
            try
            {
                Uri uri;
                // Same absolute http/https filter as UpdateService.OpenDownloadPage. Anything else
                // is ignored without feedback.
                if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out uri)) return;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
                Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
            }
            catch
            {
            }
        }

        internal static void ShowBlocking(string reason, string downloadPage)
        {
            using (ForceUpdateForm form = new ForceUpdateForm(reason, downloadPage))
            {
                // Returns once the form closes, through either the button or the window's close
                // box. What happens next is up to the caller.
                form.ShowDialog();
            }
        }
    }
}
