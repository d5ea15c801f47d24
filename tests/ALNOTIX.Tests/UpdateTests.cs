/*
 * Checks that a cached update policy the service judges invalid is deleted at start and has no
 * effect, and that a blocking fetch then reports failure without making any policy active.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace ALNOTIX.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void OnlySignedPoliciesApply()
        {
            Ui.FreshState();
            string cache = Path.Combine(EggConfig.StateDirectory, "policy-cache.json");
            File.WriteAllText(cache, "{\"schema\":\"1\",\"latest\":\"9.0.0\",\"publishedAt\":\"2026-01-01T00:00:00Z\",\"hideBuiltin\":[\"kimi\",\"intl\"],\"signature\":\"AAAA\"}");
            // Resets the private initialized flag, so the following Initialize call starts from
            // scratch and reads the cache file.
            typeof(UpdateService).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            UpdateService.Initialize("");
            Assert.False(File.Exists(cache));
            Assert.Contains("policy-cache-invalid", Ui.Log());
            Assert.False(UpdateService.IsHidden("kimi"));
            Assert.False(UpdateService.ShouldRemind);

            // The fetch is expected to return false within 3000 ms; even so, the startup sync
            // counts as done and no policy becomes active.
            Assert.False(UpdateService.FetchBlocking(3000));
            Assert.True(UpdateService.StartupSyncDone);
            Assert.False(UpdateService.PolicyActive);
        }
    }
}
