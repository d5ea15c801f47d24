/*
 * Decides whether a site counts as logged in: a rule is satisfied when each required cookie name
 * is present and unexpired, and it applies to hosts equal to or below one of its domains.
 */
using System;
using System.Collections.Generic;

namespace ALNOTIX
{
    internal sealed class CookieSnapshot
    {
        internal string Name;
        internal bool IsSession;
        internal DateTime ExpiresUtc;
        /// <summary>
        /// Session cookies always count; others only while ExpiresUtc is strictly after nowUtc, so
        /// one expiring exactly at nowUtc fails.
        /// </summary>
        internal bool IsValid(DateTime nowUtc)
        {
            return IsSession || ExpiresUtc > nowUtc;
        }
    }

    internal sealed class EggLoginRule
    {
        internal string Id;
        internal string[] Domains;
        internal string[] RequiredCookies;
        internal string[] AuxiliaryCookies;

        /// <summary>
        /// Names compare case-sensitively; a rule with no required cookies is satisfied by any
        /// list.
        /// </summary>
        internal bool IsSatisfied(IList<CookieSnapshot> cookies, DateTime nowUtc)
        {
            for (int i = 0; i < RequiredCookies.Length; i++)
            {
                string name = RequiredCookies[i];
                bool found = false;
                for (int j = 0; j < cookies.Count; j++)
                {
                    if (cookies[j].Name == name && cookies[j].IsValid(nowUtc))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found) return false;
            }
            return true;
        }

        internal bool MatchesHost(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            int i = 0;
            while (i < Domains.Length)
            {
                Uri domainUri;
                if (!Uri.TryCreate(Domains[i], UriKind.Absolute, out domainUri)) { }
                else
                {
                    string domain = domainUri.Host;
                    if (string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)) return true;
                    if (host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)) return true;
                }
                i++;
            }
            return false;
        }
    }
}
