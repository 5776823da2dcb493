using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.VC.LocalServer;
using Xunit;
using WebexCache = Galvitia.VC.Webex.Providers.CacheProvider;
using ZoomCache = Galvitia.VC.Zoom.Providers.CacheProvider;

namespace Program.Tests
{
    public class GalvitiaVcTests
    {
        /// <summary>
        /// Every cache write grants the Users group access to the file afterwards, which Mono does
        /// not support: the file is written before that step throws.
        /// </summary>
        private static void Write(Action set)
        {
            try
            {
                set();
            }
            catch (PlatformNotSupportedException)
            {
            }
        }

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "galvitia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public async Task WebexCache_WritesEncryptedFile_AndANewProviderReadsTheTokensBack()
        {
            var folder = NewFolder();
            var expiration = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
            var cache = new WebexCache(folder);
            // Its own load runs on a background task and would overwrite values set while it runs: let it finish first.
            await Task.Delay(500);
            Write(() => cache.AccessToken = "webex-access");
            Write(() => cache.RefreshToken = "webex-refresh");
            Write(() => cache.UserAccessTokenExpiration = expiration);

            var file = File.ReadAllText(Path.Combine(folder, "WebexLocal.cache"));
            Assert.DoesNotContain("webex-access", file);

            // The provider loads its file on a background task; the expiration is the last value it reads.
            var reloaded = new WebexCache(folder);
            for (int i = 0; i < 100 && reloaded.UserAccessTokenExpiration != expiration; i++)
            {
                await Task.Delay(50);
            }
            Assert.Equal("webex-access", reloaded.AccessToken);
            Assert.Equal("webex-refresh", reloaded.RefreshToken);
            Assert.Equal(expiration, reloaded.UserAccessTokenExpiration);
        }

        [Fact]
        public void ZoomCache_WritesEncryptedFile_ReloadsItsChanges_AndDropsAFileItCannotDecrypt()
        {
            var path = Path.Combine(NewFolder(), "ZoomLocal.cache");
            var cache = new ZoomCache(path);
            var other = new ZoomCache(path);
            Write(() => cache.AuthenticationCode = "zoom-code");
            Write(() => cache.AccessToken = "zoom-access");

            Assert.DoesNotContain("zoom-access", File.ReadAllText(path));
            Assert.Null(other.AccessToken);
            other.ReloadLocalCache();
            Assert.Equal("zoom-access", other.AccessToken);
            Assert.Equal("zoom-code", other.AuthenticationCode);

            File.WriteAllText(path, "not the cache");
            other.ReloadLocalCache();
            Assert.Equal(string.Empty, other.AccessToken);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task OAuthProvider_HandsBackTheCodeOfTheBrowserRedirect_AndTimesOutWithoutOne()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var provider = OAuthProvider.Default;
            provider.Start(port, null);
            try
            {
                // A second manager starting the same listener is tolerated.
                provider.Start(port, null);

                var waiting = provider.WaitCallback(10);
                using (var client = new WebClient())
                {
                    var page = await client.DownloadStringTaskAsync($"http://localhost:{port}/zoom_oauth?code=abc123&state=x");
                    Assert.Contains("Authorization received", page);
                }

                Assert.True(await waiting);
                Assert.Equal("abc123", provider.GetUserAuthorizationCode());

                Assert.False(await provider.WaitCallback(1));
                Assert.Null(provider.GetUserAuthorizationCode());
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => provider.WaitCallback(10, new CancellationToken(true)));
            }
            finally
            {
                provider.Dispose();
            }
        }
    }
}
