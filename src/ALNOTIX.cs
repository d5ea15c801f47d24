/*
 * Detects logins on configured sites by reading WebView2 cookies and recording matches in shared
 * progress state. It also persists a user's custom site list and hidden built-in entries as JSON.
 * EggLoginDetector walks EggConfig.LoginRules, gathers cookie snapshots for each rule's domains,
 * passes them to the rule's IsSatisfied test, marks the rule through EggState and raises OnMarked
 * when that mark is new. SiteStore keeps one SiteConfigData behind a lock. Load should run first
 * to read and normalize the file, and each mutator writes the whole object back through a temp
 * file while Persist is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ALNOTIX
{
    internal sealed class EggLoginDetector
    {
        /// <summary>
        /// Shared progress store; read by IsMarked and written by MarkLoggedIn.
        /// </summary>
        private readonly EggState state;
        private readonly object sync = new object();
        /// <summary>
        /// Ids of rules whose cookie check is running right now, guarded by sync so one rule is
        /// never queried twice at the same time.
        /// </summary>
        private readonly HashSet<string> inFlight = new HashSet<string>();

        /// <summary>
        /// Raised only when MarkLoggedIn reports a change, so repeat detections of the same rule
        /// stay silent.
        /// </summary>
        internal Action OnMarked;

        internal EggLoginDetector(EggState state)
        {
            this.state = state;
        }

        /// <summary>
        /// Checks rules one after another, awaiting each before the next; rules already marked are
        /// skipped without touching the cookie manager.
        /// </summary>
        internal async Task CheckAllAsync(CoreWebView2 core)
        {
            if (core == null) return;
            foreach (var rule in EggConfig.LoginRules)
            {
                if (IsMarked(rule.Id)) continue;
                await this.CheckRuleAsync(core, rule);
            }
        }

        internal async Task CheckForUrlAsync(CoreWebView2 core, string url)
        {
            if (core == null || string.IsNullOrEmpty(url)) return;
            Uri uri;
            // Relative or malformed URLs are ignored, since only an absolute URI yields a host to
            // match against.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;
            foreach (var rule in EggConfig.LoginRules)
            {
                // Only the first rule whose host matches is considered: the method returns after
                // it, whether it was already marked or just checked.
                if (!rule.MatchesHost(uri.Host)) continue;
                if (IsMarked(rule.Id)) return;
                await this.CheckRuleAsync(core, rule);
                return;
            }
        }

        internal async Task ExportCookieNamesAsync(CoreWebView2 core, string domain)
        {
            if (core == null || string.IsNullOrEmpty(domain)) return;
            var uri = domain.IndexOf("://", StringComparison.Ordinal) >= 0
                ? domain
                : "https://" + domain;
            try
            {
                var cookies = await core.CookieManager.GetCookiesAsync(uri);
                EggLog.Write("cookie export start: " + uri + " count=" + cookies.Count);
                for (var i = 0; i < cookies.Count; i++)
                {
                    var cookie = cookies[i];
                    // Session cookies have no meaningful expiry, so the word "session" is logged
                    // instead.
                    var expires = cookie.IsSession ? "session" : cookie.Expires.ToString("yyyy-MM-dd HH:mm:ss");
                    EggLog.Write("cookie export: domain=" + cookie.Domain + " name=" + cookie.Name + " expires=" + expires);
                }
                EggLog.Write("cookie export done: " + uri);
            }
            catch (Exception ex)
            {
                EggLog.Write("cookie export failed: " + ex.Message);
            }
        }

        private bool IsMarked(string id)
        {
            // Progress is fetched fresh on every call, so marks made by other checks are seen
            // immediately.
            var progress = this.state.GetProgress();
            return progress.LoggedIn.Contains(id);
        }

        private async Task CheckRuleAsync(CoreWebView2 core, EggLoginRule rule)
        {
            // Reserves the rule id; a second concurrent call for the same rule returns at once
            // instead of waiting for the first.
            lock (this.sync)
            {
                if (this.inFlight.Contains(rule.Id)) return;
                this.inFlight.Add(rule.Id);
            }

            try
            {
                // Snapshots from all of the rule's domains are pooled, so a rule can be satisfied
                // by cookies spread across several domains.
                var all = new List<CookieSnapshot>();
                for (var i = 0; i < rule.Domains.Length; i++)
                {
                    try
                    {
                        var cookies = await core.CookieManager.GetCookiesAsync(rule.Domains[i]);
                        for (var j = 0; j < cookies.Count; j++)
                        {
                            var cookie = cookies[j];
                            var snap = new CookieSnapshot();
                            snap.Name = cookie.Name;
                            snap.IsSession = cookie.IsSession;
                            snap.ExpiresUtc = ToUtc(cookie);
                            all.Add(snap);
                        }
                    }
                    catch (Exception ex)
                    {
                        EggLog.Write("cookie query failed for " + rule.Id + " domain " + rule.Domains[i] + ": " + ex.Message);
                    }
                }

                // The current UTC time is passed in so the rule can compare it against the UTC
                // expiries built by ToUtc.
                if (rule.IsSatisfied(all, DateTime.UtcNow))
                {
                    var changed = this.state.MarkLoggedIn(rule.Id);
                    if (changed)
                    {
                        EggLog.Write(rule.Id + " 被判定为已登录");
                        // Copying the delegate to a local keeps the null check and the call on the
                        // same instance.
                        var handler = this.OnMarked;
                        if (handler != null) handler();
                    }
                }
                else if (EggConfig.DebugEnabled)
                {
                    EggLog.Write(rule.Id + " 未满足登录 Cookie 条件");
                }
            }
            catch (Exception ex)
            {
                EggLog.Write("login check failed for " + rule.Id + ": " + ex.Message);
            }
            finally
            {
                // Runs even after a failure, so the rule can be checked again on a later call.
                lock (this.sync)
                {
                    this.inFlight.Remove(rule.Id);
                }
            }
        }

        /// <summary>
        /// Session cookies map to DateTime.MaxValue, so they compare as never expiring. Unspecified
        /// times are relabelled as UTC without shifting. Local times are converted, e.g. 10:00
        /// local at UTC+8 becomes 02:00 UTC.
        /// </summary>
        private static DateTime ToUtc(CoreWebView2Cookie cookie)
        {
            if (cookie.IsSession) return DateTime.MaxValue;
            var expires = cookie.Expires;
            if (expires.Kind == DateTimeKind.Local) return expires.ToUniversalTime();
            if (expires.Kind == DateTimeKind.Unspecified) return DateTime.SpecifyKind(expires, DateTimeKind.Utc);
            return expires;
        }
    }
    /// <summary>
    /// JSON member names are fixed by Name, so renaming the C# fields is harmless but changing Name
    /// breaks reading files already saved.
    /// </summary>
    [DataContract]
    internal sealed class CustomSiteData
    {
        [DataMember(Name = "id", Order = 0)]
        public string Id = "";
        [DataMember(Name = "name", Order = 1)]
        public string Name = "";
        [DataMember(Name = "url", Order = 2)]
        public string Url = "";
        [DataMember(Name = "addedAt", Order = 3)]
        public long AddedAt;
    }

    [DataContract]
    internal sealed class SiteConfigData
    {
        /// <summary>
        /// Starts at 1; Normalize resets any loaded value of zero or below back to 1.
        /// </summary>
        [DataMember(Name = "version", Order = 0)]
        public int Version = 1;
        [DataMember(Name = "hiddenBuiltin", Order = 1)]
        public List<string> HiddenBuiltin = new List<string>();
        [DataMember(Name = "custom", Order = 2)]
        public List<CustomSiteData> Custom = new List<CustomSiteData>();
    }

    internal sealed class SiteStore
    {
        /// <summary>
        /// Enforced in two places: Add refuses new sites at this count, and Normalize drops loaded
        /// entries beyond it.
        /// </summary>
        internal const int MaxCustom = 10;
        /// <summary>
        /// 256 KiB; a larger file is treated as a failed load in Load.
        /// </summary>
        internal const long MaxConfigBytes = 262144;

        private readonly string path;
        private SiteConfigData data;
        private readonly object sync = new object();
        /// <summary>
        /// When false, mutations change only the in-memory data and nothing is written to disk.
        /// </summary>
        internal bool Persist = true;

        internal SiteStore(string path)
        {
            this.path = path;
            this.data = new SiteConfigData();
        }

        /// <summary>
        /// A missing file quietly yields empty defaults. An oversize or unreadable file is renamed
        /// to the path plus ".bad-" and a local yyyyMMddHHmmss stamp, and loading continues with
        /// defaults.
        /// </summary>
        internal void Load()
        {
            lock (this.sync)
            {
                SiteConfigData loaded = null;
                try
                {
                    if (File.Exists(this.path))
                    {
                        var info = new FileInfo(this.path);
                        if (info.Length > MaxConfigBytes)
                        {
                            throw new InvalidOperationException("sites.json 超过大小上限");
                        }
                        var ser = new DataContractJsonSerializer(typeof(SiteConfigData));
                        using (var fs = new FileStream(this.path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The as cast leaves loaded null if the result is not a
                            // SiteConfigData, which falls through to defaults below.
                            loaded = ser.ReadObject(fs) as SiteConfigData;
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        string bad = this.path + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                        if (File.Exists(bad)) File.Delete(bad);
                        File.Move(this.path, bad);
                    }
                    catch { }
                    loaded = null;
                    EggLog.Write("sites load failed: " + ex.Message);
                }
                this.data = loaded ?? new SiteConfigData();
                // Applied to both loaded and default data, so the rest of the class can assume
                // non-null lists and validated entries.
                Normalize();
                EggLog.Write("sites loaded: hidden=" + this.data.HiddenBuiltin.Count + ", custom=" + this.data.Custom.Count);
            }
        }

        internal List<CustomSiteData> CustomSnapshot()
        {
            lock (this.sync)
            {
                // Returns field-by-field copies, so callers can edit the result without changing
                // stored data.
                var list = new List<CustomSiteData>();
                for (var i = 0; i < this.data.Custom.Count; i++)
                {
                    var d = this.data.Custom[i];
                    var copy = new CustomSiteData();
                    copy.Id = d.Id;
                    copy.Name = d.Name;
                    copy.Url = d.Url;
                    copy.AddedAt = d.AddedAt;
                    list.Add(copy);
                }
                return list;
            }
        }

        internal List<string> HiddenSnapshot()
        {
            lock (this.sync)
            {
                return new List<string>(this.data.HiddenBuiltin);
            }
        }

        internal bool IsHidden(string id)
        {
            lock (this.sync)
            {
                return this.data.HiddenBuiltin.Contains(id);
            }
        }

        /// <summary>根据 id 查找自定义站点；找不到返回 null。</summary>
        internal CustomSiteData Find(string id)
        {
            // Returns the stored object itself, not a copy; edits made through it are not saved
            // until another mutator calls SaveLocked.
            lock (this.sync)
            {
                for (var i = 0; i < this.data.Custom.Count; i++)
                {
                    if (this.data.Custom[i].Id == id) return this.data.Custom[i];
                }
                return null;
            }
        }

        /// <summary>检查某个 scheme://host:port 是否已存在于自定义站点中（粗查重）。</summary>
        internal bool HostExists(string schemeHostPort)
        {
            lock (this.sync)
            {
                for (var i = 0; i < this.data.Custom.Count; i++)
                {
                    var key = SiteUrlRules.KeyOf(this.data.Custom[i].Url);
                    if (string.Equals(key, schemeHostPort, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
        }

        internal bool Add(CustomSiteData site, out string error)
        {
            // Stays empty on success; set to a user-facing message on each refusal.
            error = "";
            lock (this.sync)
            {
                // Capacity is checked before id uniqueness; only these two conditions are checked
                // here, not the URL.
                if (this.data.Custom.Count >= MaxCustom)
                {
                    error = "自定义站点最多 " + MaxCustom + " 个，请先删除一个。";
                    return false;
                }
                for (var i = 0; i < this.data.Custom.Count; i++)
                {
                    if (this.data.Custom[i].Id == site.Id)
                    {
                        error = "站点 id 冲突，请重试。";
                        return false;
                    }
                }
                this.data.Custom.Add(site);
                if (this.Persist) SaveLocked();
                return true;
            }
        }

        /// <summary>
        /// Removes the first entry with that id; Add and Normalize keep ids unique, so at most one
        /// exists.
        /// </summary>
        internal bool RemoveCustom(string id)
        {
            lock (this.sync)
            {
                for (var i = 0; i < this.data.Custom.Count; i++)
                {
                    if (this.data.Custom[i].Id == id)
                    {
                        this.data.Custom.RemoveAt(i);
                        if (this.Persist) SaveLocked();
                        return true;
                    }
                }
                return false;
            }
        }

        internal void HideBuiltin(string id)
        {
            lock (this.sync)
            {
                // Hiding an already hidden id is a no-op and skips the save.
                if (!this.data.HiddenBuiltin.Contains(id))
                {
                    this.data.HiddenBuiltin.Add(id);
                    if (this.Persist) SaveLocked();
                }
            }
        }

        /// <summary>
        /// Only clears hidden built-ins; custom sites are left as they are.
        /// </summary>
        internal void RestoreDefaults()
        {
            lock (this.sync)
            {
                this.data.HiddenBuiltin.Clear();
                if (this.Persist) SaveLocked();
            }
        }

        /// <summary>
        /// Drops hidden ids that EggConfig.IsValidAiId rejects, along with repeats. Custom entries
        /// are kept only if they are non-null, have a valid id and URL, and are the first with
        /// their id. Kept entries are rewritten to the normalized URL and a name of at most 20
        /// characters.
        /// </summary>
        private void Normalize()
        {
            if (this.data.Version <= 0) this.data.Version = 1;
            if (this.data.HiddenBuiltin == null) this.data.HiddenBuiltin = new List<string>();
            if (this.data.Custom == null) this.data.Custom = new List<CustomSiteData>();

            var cleanedHidden = new List<string>();
            for (var i = 0; i < this.data.HiddenBuiltin.Count; i++)
            {
                var id = this.data.HiddenBuiltin[i];
                // Checking against cleanedHidden keeps the first occurrence of each id and
                // preserves order.
                if (EggConfig.IsValidAiId(id) && !cleanedHidden.Contains(id)) cleanedHidden.Add(id);
            }
            this.data.HiddenBuiltin = cleanedHidden;

            var cleanedCustom = new List<CustomSiteData>();
            for (var i = 0; i < this.data.Custom.Count; i++)
            {
                var s = this.data.Custom[i];
                if (s == null) continue;
                if (!SiteUrlRules.IsValidCustomId(s.Id)) continue;
                if (string.IsNullOrEmpty(s.Url)) continue;

                // Linear scan is fine because cleanedCustom never grows beyond MaxCustom entries.
                bool dup = false;
                for (var j = 0; j < cleanedCustom.Count; j++)
                {
                    if (cleanedCustom[j].Id == s.Id)
                    {
                        dup = true;
                        break;
                    }
                }
                if (dup) continue;

                SiteUrlRules.Result r = SiteUrlRules.Validate(s.Url);
                if (!r.Ok) continue;
                // An empty name falls back to the validated host.
                if (string.IsNullOrEmpty(s.Name)) s.Name = r.Host;
                if (s.Name.Length > 20) s.Name = s.Name.Substring(0, 20);
                s.Url = r.Normalized;
                cleanedCustom.Add(s);
                // Once MaxCustom entries are kept, later ones in the file are discarded.
                if (cleanedCustom.Count >= MaxCustom) break;
            }
            this.data.Custom = cleanedCustom;
        }

        /// <summary>
        /// Caller must hold sync. Writes to path + ".tmp" first, then swaps it in with
        /// File.Replace, keeping the previous file as ".bak".
        /// </summary>
        private void SaveLocked()
        {
            try
            {
                var dir = Path.GetDirectoryName(this.path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var tmp = this.path + ".tmp";
                var ser = new DataContractJsonSerializer(typeof(SiteConfigData));
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    ser.WriteObject(fs, this.data);
                }
                if (File.Exists(this.path))
                {
                    try
                    {
                        // If Replace throws, the temp file is copied over the target and then
                        // deleted.
                        File.Replace(tmp, this.path, this.path + ".bak");
                    }
                    catch
                    {
                        File.Copy(tmp, this.path, true);
                        File.Delete(tmp);
                    }
                }
                else
                {
                    File.Move(tmp, this.path);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; mutators such as Add still return true even when the
                // save failed.
                EggLog.Write("sites save failed: " + ex.Message);
            }
        }
    }
}
