/*
 * Holds the shared configuration: the known AI site ids and their start URLs, the cookie rules
 * that show a login on each site, the paths under the per-user local application data folder, and
 * the debug switches read from the command line. The static constructor runs after every field
 * initializer, so it can reverse the legacy id map and build the allowed-host set from the URL and
 * login-rule tables. Id helpers trim, lower-case and rename keys before checking them against the
 * id set. Host helpers parse URLs so hosts can be tested against the known domains.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ALNOTIX
{
    internal static class EggConfig
    {
        internal const int StateVersion = 1;
        internal const int UnlockCount = 5;
        internal const string AppVersion = "1.0.0";
        internal const string AnimationFileName = "bellevio-allstar-embed.html";
        internal const int AnimationDurationMs = 7000;

        /// <summary>
        /// Unlock target read by EggState; it starts at UnlockCount but, unlike the constant, can
        /// be reassigned at run time, so progress and unlock checks use whatever value is current.
        /// </summary>
        internal static int ActiveUnlockCount = UnlockCount;
        internal static string UpdateTestFile = "";

        internal static readonly string[] DomesticAiIds = new string[]
        {
            "deepseek", "doubao", "tongyi", "yuanbao", "wenxin",
            "kimi", "zhipu", "xinghuo", "metaso", "minimax",
        };

        internal static readonly string BellevioUrl = Obf.D("Mi8oLS1lT3UsKypwKwwodTI4KnEDNA==");
        /// <summary>
        /// Must stay above the paths that combine onto it: static initializers run in textual
        /// order, and moved below them it would still be null when their Path.Combine calls run,
        /// which throws.
        /// </summary>
        internal static readonly string StateDirectory = ResolveStateDirectory();
        internal static readonly string StateFilePath = Path.Combine(StateDirectory, "egg-state.json");
        internal static readonly string SitesFilePath = Path.Combine(StateDirectory, "sites.json");
        internal static readonly string IconsDirectory = Path.Combine(StateDirectory, "icons");
        internal static readonly string FavoritesFilePath = Path.Combine(StateDirectory, "favorites.txt");
        internal static readonly string UsageFilePath = Path.Combine(StateDirectory, "usage.txt");
        internal static readonly string ShellLogPath = Path.Combine(StateDirectory, "shell.log");
        internal static readonly string WebViewDataDirectory = Path.Combine(StateDirectory, "data");
        internal static readonly string SupportProfileDirectory = Path.Combine(StateDirectory, "support-profile");
        internal static readonly string LegacyBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly string LegacyFavoritesFilePath = Path.Combine(LegacyBaseDirectory, "favorites.txt");
        internal static readonly string LegacyUsageFilePath = Path.Combine(LegacyBaseDirectory, "usage.txt");
        internal static readonly string LegacyWebViewDataDirectory = Path.Combine(LegacyBaseDirectory, "data");

        /// <summary>
        /// Master list of valid ids; AiIdSet copies it for exact, case-sensitive lookups, and
        /// MatchAiId scans it to return the canonical lower-case spelling.
        /// </summary>
        internal static readonly string[] AiIds = new string[]
        {
            "deepseek", "chatgpt", "gemini", "doubao", "claude",
            "grok", "perplexity", "copilot", "metaai", "mistral",
            "poe", "youcom", "huggingchat",
            "tongyi", "yuanbao", "wenxin",
            "kimi", "zhipu", "xinghuo", "metaso", "minimax",
        };

        private static readonly HashSet<string> AiIdSet = new HashSet<string>(AiIds);
        /// <summary>
        /// Left null here and built by the static constructor once AiUrls and LoginRules exist;
        /// IsAllowedHost depends on that.
        /// </summary>
        private static HashSet<string> AllowedHosts = null;

        /// <summary>
        /// Maps older keys to current ids, e.g. "qwen" to "tongyi"; EggToLegacy is its reverse, so
        /// if two old keys ever mapped to one id the later one would win there.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyToEgg = new Dictionary<string, string>
        {
            { "you", "youcom" },
            { "qwen", "tongyi" },
            { "yiyan", "wenxin" },
            { "chatglm", "zhipu" },
        };

        private static readonly Dictionary<string, string> EggToLegacy = new Dictionary<string, string>();

        /// <summary>
        /// Domains feed the allowed-host set and MatchesHost, and every RequiredCookies entry must
        /// be present and unexpired for IsSatisfied to pass; AuxiliaryCookies are not checked
        /// there. Only these nine sites are counted by UnlockThreshold.
        /// </summary>
        internal static readonly EggLoginRule[] LoginRules = new EggLoginRule[]
        {
            new EggLoginRule
            {
                Id = "chatgpt",
                Domains = new string[] { "https://chatgpt.com", "https://auth.openai.com" },
                RequiredCookies = new string[]
                {
                    "__Secure-next-auth.session-token.0",
                    "__Secure-next-auth.session-token.1",
                },
                AuxiliaryCookies = new string[] { "_account", "oai-client-auth-info" },
            },
            new EggLoginRule
            {
                Id = "gemini",
                Domains = new string[] { "https://gemini.google.com", "https://www.google.com" },
                RequiredCookies = new string[] { "SID", "SSID" },
                AuxiliaryCookies = new string[] { "HSID", "APISID", "SAPISID", "__Secure-1PSID" },
            },
            new EggLoginRule
            {
                Id = "claude",
                Domains = new string[] { "https://claude.ai" },
                RequiredCookies = new string[] { "sessionKey" },
                AuxiliaryCookies = new string[] { "sessionKeyLC", "lastActiveOrg" },
            },
            new EggLoginRule
            {
                Id = "grok",
                Domains = new string[] { "https://grok.com" },
                RequiredCookies = new string[] { "sso", "sso-rw" },
                AuxiliaryCookies = new string[] { "sa-user-id-v4", "htjs_user_id" },
            },
            new EggLoginRule
            {
                Id = "doubao",
                Domains = new string[] { "https://www.doubao.com" },
                RequiredCookies = new string[] { "sessionid", "sid_tt" },
                AuxiliaryCookies = new string[] { "uid_tt", "passport_auth_status", "sessionid_ss" },
            },
            new EggLoginRule
            {
                Id = "tongyi",
                Domains = new string[] { "https://chat.qwen.ai", "https://auth.qwen.ai" },
                RequiredCookies = new string[] { "refresh_token", "aui" },
                AuxiliaryCookies = new string[] { "cnaui", "auth-session" },
            },
            new EggLoginRule
            {
                Id = "wenxin",
                Domains = new string[] { "https://yiyan.baidu.com", "https://passport.baidu.com" },
                RequiredCookies = new string[] { "BDUSS", "STOKEN" },
                AuxiliaryCookies = new string[] { "UBI", "PTOKEN" },
            },
            new EggLoginRule
            {
                Id = "zhipu",
                Domains = new string[] { "https://chatglm.cn" },
                RequiredCookies = new string[] { "chatglm_token", "chatglm_refresh_token" },
                AuxiliaryCookies = new string[] { "chatglm_user_id" },
            },
            new EggLoginRule
            {
                Id = "xinghuo",
                Domains = new string[] { "https://xinghuo.xfyun.cn", "https://sso.xfyun.cn" },
                RequiredCookies = new string[] { "ssoSessionId", "account_id" },
                AuxiliaryCookies = new string[] { "ui" },
            },
        };

        internal static readonly Dictionary<string, string> AiUrls = new Dictionary<string, string>
        {
            { "deepseek", "https://chat.deepseek.com/" },
            { "chatgpt", "https://chatgpt.com/" },
            { "gemini", "https://gemini.google.com/app" },
            { "doubao", "https://www.doubao.com" },
            { "claude", "https://claude.ai" },
            { "grok", "https://grok.com/" },
            { "perplexity", "https://www.perplexity.ai" },
            { "copilot", "https://copilot.com" },
            { "metaai", "https://www.meta.ai" },
            { "mistral", "https://chat.mistral.ai" },
            { "poe", "https://poe.com" },
            { "youcom", "https://you.com" },
            { "huggingchat", "https://huggingface.co/chat" },
            { "tongyi", "https://chat.qwen.ai" },
            { "yuanbao", "https://yuanbao.tencent.com" },
            { "wenxin", "https://yiyan.baidu.com" },
            { "kimi", "https://kimi.com" },
            { "zhipu", "https://chatglm.cn" },
            { "xinghuo", "https://xinghuo.xfyun.cn" },
            { "metaso", "https://metaso.cn" },
            { "minimax", "https://agent.minimax.io" },
        };

        /// <summary>
        /// Case-insensitive linear scan, so "Kimi" counts as domestic; a null id matches nothing
        /// and returns false.
        /// </summary>
        internal static bool IsDomestic(string id)
        {
            for (int i = 0; i < DomesticAiIds.Length; i++)
            {
                if (string.Equals(DomesticAiIds[i], id, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts login-rule sites that map to a known id and are hidden neither by UpdateService
        /// nor by the optional predicate, then clamps to 1..UnlockCount. Nine visible sites give 5,
        /// three give 3, and all hidden gives 1, so the target is never zero. It does not assign
        /// ActiveUnlockCount.
        /// </summary>
        internal static int UnlockThreshold(Func<string, bool> isUserHidden)
        {
            int count = 0;
            for (int i = 0; i < LoginRules.Length; i++)
            {
                string id = MatchAiId(LoginRules[i].Id);
                if (id == null) continue;
                if (UpdateService.IsHidden(id)) continue;
                if (isUserHidden != null && isUserHidden(id)) continue;
                count++;
            }
            if (count < 1) count = 1;
            return Math.Min(UnlockCount, count);
        }

        /// <summary>
        /// Returns the entry from AiIds rather than the input, so "ChatGPT" yields "chatgpt"; null,
        /// empty or unknown values yield null.
        /// </summary>
        internal static string MatchAiId(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            for (int i = 0; i < AiIds.Length; i++)
            {
                if (string.Equals(AiIds[i], value, StringComparison.OrdinalIgnoreCase))
                    return AiIds[i];
            }
            return null;
        }

        internal static bool DebugEnabled = false;
        internal static string DebugExportDomain = string.Empty;
        internal static bool TimingEnabled = false;
        internal static string DebugState = string.Empty;

        /// <summary>
        /// Only builds the path; the folder is created later, when SaveLocked writes the state
        /// file.
        /// </summary>
        private static string ResolveStateDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELLEVIO", "AIWorkbench");
        }

        /// <summary>
        /// Resets every switch first, so a second call keeps nothing from the first. Flags match
        /// exactly and case-sensitively; --egg-export-cookies takes and skips the next argument and
        /// is ignored when last. A state value is trimmed and upper-cased, so "--egg-debug-state= b
        /// " sets "B", while values outside the six accepted ones are dropped.
        /// </summary>
        internal static void ParseArgs(string[] args)
        {
            DebugEnabled = false;
            DebugExportDomain = string.Empty;
            TimingEnabled = false;
            DebugState = string.Empty;
            if (args == null) return;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--egg-debug")
                {
                    DebugEnabled = true;
                }
                else if (args[i] == "--egg-export-cookies" && i + 1 < args.Length)
                {
                    DebugExportDomain = args[i + 1];
                    i++;
                }
                else if (args[i] == "--egg-timing")
                {
                    TimingEnabled = true;
                }
                else if (args[i].StartsWith("--egg-debug-state=", StringComparison.Ordinal))
                {
                    string value = args[i].Substring("--egg-debug-state=".Length).Trim().ToUpperInvariant();
                    if (value == "A0" || value == "A3" || value == "A4" || value == "B" || value == "C" || value == "UNLOCK")
                    {
                        DebugState = value;
                    }
                }
            }
            // The other switches only survive together with --egg-debug: "--egg-timing" alone
            // leaves TimingEnabled false.
            if (!DebugEnabled)
            {
                DebugExportDomain = string.Empty;
                TimingEnabled = false;
                DebugState = string.Empty;
            }
        }

        /// <summary>
        /// Exact, case-sensitive lookup, so callers normalize through ToEggId first; "DeepSeek" is
        /// rejected.
        /// </summary>
        internal static bool IsValidAiId(string id)
        {
            return id != null && AiIdSet.Contains(id);
        }

        /// <summary>
        /// Only absolute URLs yield a host; relative, empty or unparsable input gives an empty
        /// string, which AddHost skips.
        /// </summary>
        internal static string HostOf(string url)
        {
            Uri uri;
            if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return uri.Host;
            }
            return string.Empty;
        }

        internal static bool IsAllowedHost(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            if (AllowedHosts.Contains(host)) return true;
            foreach (string item in AllowedHosts)
            {
                if (host.EndsWith("." + item, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects hosts from BellevioUrl, every AiUrls value and every rule domain; unparsable
        /// entries and rules with null Domains are skipped.
        /// </summary>
        private static HashSet<string> BuildAllowedHosts()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddHost(set, BellevioUrl);
            foreach (KeyValuePair<string, string> pair in AiUrls)
            {
                AddHost(set, pair.Value);
            }
            for (int i = 0; i < LoginRules.Length; i++)
            {
                string[] domains = LoginRules[i].Domains;
                if (domains == null) continue;
                for (int j = 0; j < domains.Length; j++)
                {
                    AddHost(set, domains[j]);
                }
            }
            return set;
        }

        private static void AddHost(HashSet<string> set, string url)
        {
            string host = HostOf(url);
            if (host.Length > 0) set.Add(host);
        }

        /// <summary>
        /// Trims and lower-cases, then returns a current id as is, a legacy key as its new id ("
        /// Qwen " gives "tongyi"), or any other key normalized but unchecked, so callers still
        /// validate with IsValidAiId. Null gives an empty string.
        /// </summary>
        internal static string ToEggId(string key)
        {
            if (key == null) return string.Empty;
            key = key.Trim().ToLowerInvariant();
            if (AiIdSet.Contains(key)) return key;
            string mapped;
            if (LegacyToEgg.TryGetValue(key, out mapped)) return mapped;
            return key;
        }

        /// <summary>
        /// Reverse of the rename: "tongyi" gives "qwen"; ids without a legacy name come back
        /// trimmed and lower-cased.
        /// </summary>
        internal static string ToLegacyKey(string id)
        {
            if (id == null) return string.Empty;
            id = id.Trim().ToLowerInvariant();
            string mapped;
            if (EggToLegacy.TryGetValue(id, out mapped)) return mapped;
            return id;
        }

        /// <summary>
        /// Fills the reverse map and the allowed-host set only after LegacyToEgg, AiUrls and
        /// LoginRules are populated.
        /// </summary>
        static EggConfig()
        {
            foreach (KeyValuePair<string, string> pair in LegacyToEgg)
            {
                EggToLegacy[pair.Value] = pair.Key;
            }
            AllowedHosts = BuildAllowedHosts();
        }
    }
}
