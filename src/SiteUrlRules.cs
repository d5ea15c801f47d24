using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
namespace ALNOTIX
{
    // 自定义站点地址的校验与网址唯一标识。
    internal sealed class SiteUrlRules
    {
        /// <summary>
        /// Ok is true only on success; on failure only Error is set and the other fields keep their
        /// defaults.
        /// </summary>
        internal sealed class Result
        {
            internal bool Ok;
            internal string Normalized = "";
            internal string Host = "";
            internal bool IsHttp;
            internal bool IsIntranet;
            internal string Error = "";
        }

        // 归一化并校验：仅允许 http/https；无协议时按 https 补全；补全后对最终串重解析。
        internal static Result Validate(string input)
        {
            Result r = new Result();
            string s = (input ?? "").Trim();
            if (s.Length == 0) { r.Error = "请输入网址。"; return r; }
            if (s.Length > 2048) { r.Error = "网址长度不能超过 2048。"; return r; }

            // 无协议：仅当不含 "://" 时，按 https 补全（含 user@… 这类需要重解析拦截的串）。
            if (s.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                // 含 ':' 但不是 :// 形式（如 javascript:x），一律视为不支持的协议
                int colon = s.IndexOf(':');
                // A colon before any "://", as in "javascript:x" or "host:8080/x", is rejected; a
                // colon at index 0 falls through and is left to the parser.
                if (colon > 0) { r.Error = "仅支持 http:// 或 https:// 地址。"; return r; }
                s = "https://" + s;
            }
            Uri u;
            if (!Uri.TryCreate(s, UriKind.Absolute, out u)) { r.Error = "网址格式不正确。"; return r; }
            string scheme = u.Scheme.ToLowerInvariant();
            if (scheme != "http" && scheme != "https") { r.Error = "仅支持 http:// 或 https:// 地址。"; return r; }
            if (!string.IsNullOrEmpty(u.UserInfo)) { r.Error = "地址不能包含用户名或密码。"; return r; }
            if (string.IsNullOrEmpty(u.Host)) { r.Error = "缺少主机名。"; return r; }

            r.Ok = true;
            r.Normalized = u.AbsoluteUri;
            r.Host = u.Host.ToLowerInvariant();
            r.IsHttp = scheme == "http";
            r.IsIntranet = IsIntranetHost(r.Host);
            return r;
        }

        // 用于登记表去重的规范化键
        // 判定"已存在"用此键（scheme+host+port）：www 子域与根域名视为不同站点，
        // 而同一站点无论路径如何都视为同一个。忽略 path、query 与 fragment。
        internal static string KeyOf(string url)
        {
            Uri u;
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out u)) return "";
            int port = u.IsDefaultPort ? -1 : u.Port;
            return u.Scheme.ToLowerInvariant() + "://" + u.Host.ToLowerInvariant() + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        // 常见内网/本机判定：loopback、RFC1918、链路本地、.local/.internal/.lan/.corp/.intranet 内网后缀
        internal static bool IsIntranetHost(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            // A trailing dot is removed, so "localhost." and "nas.lan." are classed the same as
            // without it.
            string h = host.ToLowerInvariant().TrimEnd('.');
            if (h == "localhost" || h.EndsWith(".localhost", StringComparison.Ordinal)) return true;

            IPAddress ip;
            if (IPAddress.TryParse(h, out ip)) return IsPrivateAddress(ip);

            // 单标签主机名（无点）视为内网（如 printer、nas）
            if (h.IndexOf('.') < 0) return true;
            string[] suffixes = new[] { ".corp", ".local", ".internal", ".lan", ".intranet" };
            foreach (string suf in suffixes)
            {
                if (h.EndsWith(suf, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static bool IsPrivateAddress(IPAddress ip)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] b = ip.GetAddressBytes();
                // Covers 10/8, 127/8, 172.16–172.31, 192.168/16, 169.254/16 and 0/8; every other
                // IPv4 address counts as public.
                if (b[0] == 10) return true;
                if (b[0] == 127) return true;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
                if (b[0] == 192 && b[1] == 168) return true;
                if (b[0] == 169 && b[1] == 254) return true;
                if (b[0] == 0) return true;
                return false;
            }
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (IPAddress.IsLoopback(ip)) return true;
                string s = ip.ToString().ToLowerInvariant();
                if (s.StartsWith("fe80:", StringComparison.Ordinal)) return true; // 链路本地
                // The text prefix "fc" or "fd" covers the fc00::/7 unique-local range.
                if (s.StartsWith("fc", StringComparison.Ordinal) || s.StartsWith("fd", StringComparison.Ordinal)) return true; // ULA
            }
            return false;
        }

        // 新条目的前缀 "c-"，与内置 ID 区分开，避免碰撞
        internal static string NewId()
        {
            // Format "N" gives 32 lowercase hex digits; keeping 8 gives a 10-character ID that
            // IsValidCustomId accepts.
            string g = Guid.NewGuid().ToString("N");
            return "c-" + g.Substring(0, 8);
        }

        internal static bool IsValidCustomId(string id)
        {
            // Only lowercase hex passes, so "c-ABCDEF12" is rejected while NewId output always
            // passes.
            if (id == null || id.Length != 10) return false;
            if (id[0] != 'c' || id[1] != '-') return false;
            for (int i = 2; i < id.Length; i++)
            {
                char c = id[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!ok) return false;
            }
            return true;
        }
    }
}
