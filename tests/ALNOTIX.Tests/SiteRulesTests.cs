/*
 * Unit tests for SiteUrlRules and SiteStore. They cover address normalization and rejection,
 * telling intranet hosts from public ones, and the duplicate key built from scheme, host and port.
 * They also cover the limit of ten custom sites and how Load handles a corrupt file or invalid
 * entries.
 */
using System.IO;
using Xunit;

namespace ALNOTIX.Tests
{
    public class SiteRulesTests
    {
        [Fact]
        public void AddressesAreNormalizedAndCheckedForScheme()
        {
            SiteUrlRules.Result r = SiteUrlRules.Validate("  Example.ORG/a b ");
            Assert.True(r.Ok);
            Assert.Equal("https://example.org/a%20b", r.Normalized);
            Assert.Equal("example.org", r.Host);
            Assert.False(r.IsHttp);

            Assert.Equal("地址不能包含用户名或密码。", SiteUrlRules.Validate("https://user:pw@example.org/").Error);
            Assert.Equal("仅支持 http:// 或 https:// 地址。", SiteUrlRules.Validate("ftp://example.org/").Error);
            // The 20-character prefix plus 2048 characters gives 2068, which is over the 2048
            // limit.
            Assert.Equal("网址长度不能超过 2048。", SiteUrlRules.Validate("https://example.org/" + new string('a', 2048)).Error);
        }

        [Fact]
        public void IntranetHostsAreToldFromPublicOnes()
        {
            // 172.31 lies inside the 172.16/12 private range while 172.32 lies outside it.
            // Single-label hosts, a .corp suffix and the IPv6 fd00:: address also count as
            // intranet, whereas an ordinary public domain does not.
            Assert.True(SiteUrlRules.Validate("http://192.168.1.20:8080/").IsIntranet);
            Assert.True(SiteUrlRules.Validate("http://172.31.0.1/").IsIntranet);
            Assert.False(SiteUrlRules.Validate("http://172.32.0.1/").IsIntranet);
            Assert.True(SiteUrlRules.Validate("http://nas/").IsIntranet);
            Assert.True(SiteUrlRules.Validate("http://wiki.corp/").IsIntranet);
            Assert.True(SiteUrlRules.Validate("http://[fd00::1]/").IsIntranet);
            Assert.False(SiteUrlRules.Validate("http://example.net/").IsIntranet);
        }

        [Fact]
        public void DuplicateKeyIgnoresPathButNotSchemeHostOrPort()
        {
            // Host case, the default port 443, the path and the query are all ignored; scheme, a
            // www prefix and a non-default port each give a different key.
            Assert.Equal(SiteUrlRules.KeyOf("https://Example.org/a?b"), SiteUrlRules.KeyOf("https://example.org:443/c"));
            Assert.NotEqual(SiteUrlRules.KeyOf("https://example.org/"), SiteUrlRules.KeyOf("http://example.org/"));
            Assert.NotEqual(SiteUrlRules.KeyOf("https://example.org/"), SiteUrlRules.KeyOf("https://www.example.org/"));
            Assert.NotEqual(SiteUrlRules.KeyOf("https://example.org/"), SiteUrlRules.KeyOf("https://example.org:8443/"));
        }

        [Fact]
        public void StoreHoldsAtMostTenCustomSites()
        {
            Ui.FreshState();
            SiteStore store = new SiteStore(EggConfig.SitesFilePath);
            string error;
            // MaxCustom adds succeed and the next one is refused. A fresh store loaded from the
            // file sees all ten, so each Add was saved to disk.
            for (int i = 0; i < SiteStore.MaxCustom; i++)
                Assert.True(store.Add(new CustomSiteData { Id = SiteUrlRules.NewId(), Name = "s" + i, Url = "https://s" + i + ".example/" }, out error));
            Assert.False(store.Add(new CustomSiteData { Id = SiteUrlRules.NewId(), Name = "x", Url = "https://x.example/" }, out error));
            Assert.Equal("自定义站点最多 10 个，请先删除一个。", error);
            SiteStore reloaded = new SiteStore(EggConfig.SitesFilePath);
            reloaded.Load();
            Assert.Equal(10, reloaded.CustomSnapshot().Count);
        }

        [Fact]
        public void CorruptOrInvalidStoreEntriesAreSetAsideOrDropped()
        {
            Ui.FreshState();
            // An unparsable file yields an empty store and is renamed aside with a bad- suffix
            // rather than left in place.
            File.WriteAllText(EggConfig.SitesFilePath, "{not json");
            SiteStore store = new SiteStore(EggConfig.SitesFilePath);
            store.Load();
            Assert.Empty(store.CustomSnapshot());
            Assert.False(File.Exists(EggConfig.SitesFilePath));
            Assert.Single(Directory.GetFiles(EggConfig.StateDirectory, "sites.json.bad-*"));

            File.WriteAllText(EggConfig.SitesFilePath, "{\"version\":1,\"hiddenBuiltin\":[\"kimi\",\"kimi\",\"nosuch\"],\"custom\":["
                + "{\"id\":\"c-0000000a\",\"name\":\"\",\"url\":\"example.org\",\"addedAt\":1},"
                + "{\"id\":\"bad\",\"name\":\"x\",\"url\":\"https://x.example/\",\"addedAt\":1},"
                + "{\"id\":\"c-0000000b\",\"name\":\"y\",\"url\":\"javascript:1\",\"addedAt\":1}]}");
            store.Load();
            Assert.Equal(new[] { "kimi" }, store.HiddenSnapshot());
            CustomSiteData kept = Assert.Single(store.CustomSnapshot());
            Assert.Equal("example.org", kept.Name);
            Assert.Equal("https://example.org/", kept.Url);
        }
    }
}
