/*
 * Unit tests for the sign-in and unlock rules. EggLoginRule decides from cookie snapshots whether
 * a site counts as signed in. EggState counts signed-in sites, persists them and fires its unlock
 * callback only once. EggConfig.UnlockThreshold adjusts the target to the built-in sites left
 * visible, and ParseArgs honours the debug flags only when --egg-debug is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ALNOTIX.Tests
{
    public class EggRulesTests
    {
        private static CookieSnapshot Cookie(string name, DateTime expiresUtc)
        {
            return new CookieSnapshot { Name = name, ExpiresUtc = expiresUtc };
        }

        [Fact]
        public void SignInNeedsEveryRequiredCookieUnexpired()
        {
            EggLoginRule rule = new EggLoginRule { Id = "x", Domains = new[] { "https://chat.example.com" }, RequiredCookies = new[] { "a", "b" }, AuxiliaryCookies = new[] { "c" } };
            DateTime now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            // A cookie expiring one second after now counts, and so does a session cookie with no
            // expiry; c is auxiliary and not needed.
            Assert.True(rule.IsSatisfied(new List<CookieSnapshot> { Cookie("a", now.AddSeconds(1)), new CookieSnapshot { Name = "b", IsSession = true } }, now));
            // A cookie whose expiry equals now is treated as expired, so the rule fails.
            Assert.False(rule.IsSatisfied(new List<CookieSnapshot> { Cookie("a", now), Cookie("b", now.AddDays(1)) }, now));
            // Cookie names are compared case-sensitively, so B does not stand in for b, and the
            // auxiliary cookie does not make up for the missing one.
            Assert.False(rule.IsSatisfied(new List<CookieSnapshot> { Cookie("a", now.AddDays(1)), Cookie("B", now.AddDays(1)), Cookie("c", now.AddDays(1)) }, now));
            // A host matches the domain or a subdomain of it, but not a host that merely ends with
            // the same letters.
            Assert.True(rule.MatchesHost("x.chat.example.com"));
            Assert.False(rule.MatchesHost("evilchat.example.com"));
        }

        [Fact]
        public void StateCountsKnownSitesOnceAndUnlocksAtTheThreshold()
        {
            Ui.FreshState();
            // Lowers the threshold to 3 for this test; finally puts UnlockCount back so that other
            // tests see the default.
            EggConfig.ActiveUnlockCount = 3;
            try
            {
                EggState state = new EggState(EggConfig.StateFilePath);
                int fired = 0;
                state.OnUnlock(() => fired++);
                Assert.True(state.MarkLoggedIn("qwen"));
                // tongyi returns false, yet it appears in the reloaded list while qwen does not.
                // The return value therefore does not simply say whether the id was stored.
                Assert.False(state.MarkLoggedIn("tongyi"));
                Assert.False(state.MarkLoggedIn("nosuch"));
                Assert.True(state.MarkLoggedIn("kimi"));
                Assert.False(state.IsUnlocked());
                Assert.True(state.MarkLoggedIn("grok"));
                Assert.True(state.MarkLoggedIn("claude"));
                Assert.True(state.IsUnlocked());
                Assert.Equal(1, fired);
                // Four calls returned true, but the progress count is 3.
                Assert.Equal(3, state.GetProgress().Count);

                EggState loaded = new EggState(EggConfig.StateFilePath);
                loaded.OnUnlock(() => fired += 10);
                loaded.Load();
                Assert.Equal(new[] { "tongyi", "kimi", "grok", "claude" }, loaded.GetProgress().LoggedIn);
                // The loaded state is already unlocked, so a further sign-in does not fire the new
                // callback and fired stays at 1.
                Assert.True(loaded.MarkLoggedIn("doubao"));
                Assert.Equal(1, fired);

                // A file that does not parse loads as an empty, locked state instead of throwing.
                File.WriteAllText(EggConfig.StateFilePath, "{broken");
                loaded.Load();
                Assert.False(loaded.IsUnlocked());
                Assert.Empty(loaded.GetProgress().LoggedIn);
            }
            finally
            {
                EggConfig.ActiveUnlockCount = EggConfig.UnlockCount;
            }
        }

        [Fact]
        public void ThresholdFollowsTheSitesLeftVisible()
        {
            // The predicate marks hidden sites. Null or hiding two gives 5; leaving only claude,
            // grok and doubao visible gives 3; hiding every site still gives 1. The threshold is
            // thus the visible count capped at 5, with a floor of 1.
            Assert.Equal(5, EggConfig.UnlockThreshold(null));
            Assert.Equal(5, EggConfig.UnlockThreshold(id => id == "chatgpt" || id == "gemini"));
            Assert.Equal(3, EggConfig.UnlockThreshold(id => id != "claude" && id != "grok" && id != "doubao"));
            Assert.Equal(1, EggConfig.UnlockThreshold(id => true));
        }

        [Fact]
        public void DebugFlagsTakeEffectOnlyWithEggDebug()
        {
            // Without --egg-debug, the timing, debug-state and cookie-export flags are all
            // ignored.
            EggConfig.ParseArgs(new[] { "--egg-timing", "--egg-debug-state=a4", "--egg-export-cookies", "chatgpt.com" });
            Assert.False(EggConfig.TimingEnabled);
            Assert.Equal("", EggConfig.DebugState);
            Assert.Equal("", EggConfig.DebugExportDomain);

            // Flag order does not matter, and the debug state value is trimmed and upper-cased.
            EggConfig.ParseArgs(new[] { "--egg-debug-state= unlock ", "--egg-export-cookies", "chatgpt.com", "--egg-timing", "--egg-debug" });
            Assert.True(EggConfig.DebugEnabled);
            Assert.True(EggConfig.TimingEnabled);
            Assert.Equal("UNLOCK", EggConfig.DebugState);
            Assert.Equal("chatgpt.com", EggConfig.DebugExportDomain);

            // An unknown state code and an export flag with no domain after it both leave empty
            // strings.
            EggConfig.ParseArgs(new[] { "--egg-debug", "--egg-debug-state=Z9", "--egg-export-cookies" });
            Assert.Equal("", EggConfig.DebugState);
            Assert.Equal("", EggConfig.DebugExportDomain);
            // Null arguments reset the flags, so later tests start with debug off.
            EggConfig.ParseArgs(null);
            Assert.False(EggConfig.DebugEnabled);
        }
    }
}
