using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Galvitia.VC.Zoom;
using Xunit;
using WebexCache = Galvitia.VC.Webex.Providers.CacheProvider;
using ZoomCache = Galvitia.VC.Zoom.Providers.CacheProvider;
using ZoomOAuthService = Galvitia.VC.Zoom.Services.OAuthService;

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
            // A fresh folder per test keeps cache files from leaking between tests.
            var folder = Path.Combine(Path.GetTempPath(), "galvitia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void WebexCache_WritesEncryptedFile_AndANewProviderReadsTheTokensBack()
        {
            var folder = NewFolder();
            var expiration = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
            var cache = new WebexCache(folder);
            // Each property set writes the whole file, so each one may throw after writing.
            Write(() => cache.AccessToken = "webex-access");
            Write(() => cache.RefreshToken = "webex-refresh");
            Write(() => cache.UserAccessTokenExpiration = expiration);

            var file = File.ReadAllText(Path.Combine(folder, "WebexLocal.cache"));
            Assert.DoesNotContain("webex-access", file);

            // A new provider can only get the tokens from the file, not from memory.
            var reloaded = new WebexCache(folder);
            Assert.Equal("webex-access", reloaded.AccessToken);
            Assert.Equal("webex-refresh", reloaded.RefreshToken);
            Assert.Equal(expiration, reloaded.UserAccessTokenExpiration);
        }

        [Fact]
        public void ZoomCache_WritesEncryptedFile_ReloadsItsChanges_AndDropsAFileItCannotDecrypt()
        {
            var path = Path.Combine(NewFolder(), "ZoomLocal.cache");
            var cache = new ZoomCache(path);
            // This provider loads before the writes and does not see them until ReloadLocalCache.
            var other = new ZoomCache(path);
            Write(() => cache.AuthenticationCode = "zoom-code");
            Write(() => cache.AccessToken = "zoom-access");

            Assert.DoesNotContain("zoom-access", File.ReadAllText(path));
            Assert.Null(other.AccessToken);
            other.ReloadLocalCache();
            Assert.Equal("zoom-access", other.AccessToken);
            Assert.Equal("zoom-code", other.AuthenticationCode);

            // Content that cannot be decrypted makes the reload clear the token to an empty string
            // and delete the file.
            File.WriteAllText(path, "not the cache");
            other.ReloadLocalCache();
            Assert.Equal(string.Empty, other.AccessToken);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task ZoomSignIn_TheBrowsersRedirectToTheManagersPortGivesTheCode_AndTimesOutWithoutOne()
        {
            // A stand-in for chrome.exe on the PATH, writing down the address it was opened on.
            var folder = NewFolder();
            var opened = Path.Combine(folder, "opened.txt");
            // The script logs its second argument, where the address is expected, one line per
            // launch.
            File.WriteAllText(Path.Combine(folder, "chrome.exe"), "#!/bin/sh\necho \"$2\" >> \"$(dirname \"$0\")/opened.txt\"\n");
            // Needs chmod and a shell, so this test runs only on Unix-like systems.
            Process.Start("chmod", $"+x \"{Path.Combine(folder, "chrome.exe")}\"").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepended so this folder wins the lookup. The ":" separator is Unix-only, and the
            // finally restores PATH.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            var port = LoopbackServer.FreePort();
            var callbackUrl = $"http://localhost:{port}/zoom_oauth";
            try
            {
                // The manager starts the local server the browser is sent back to.
                using (new ZoomManager(Path.Combine(folder, "ZoomLocal.cache"), port, "id", "secret", callbackUrl, null))
                {
                    var oAuth = new ZoomOAuthService("id", "secret", callbackUrl);
                    var signIn = oAuth.RequestUserAuthorizationAsync(new[] { "user:read" }, 10);

                    // The user signs in; the browser follows the page's redirect_uri with the code.
                    string Opened() => File.Exists(opened) ? File.ReadAllText(opened) : "";
                    // Waits up to 100 × 50 ms = 5 s for a complete line.
                    for (int i = 0; i < 100 && !Opened().EndsWith("\n"); i++)
                    {
                        await Task.Delay(50);
                    }
                    // The code is sent to whatever redirect_uri the opened address carries.
                    var redirect = Uri.UnescapeDataString(Regex.Match(Opened(), "redirect_uri=([^&\\s]+)").Groups[1].Value);
                    using (var browser = new WebClient())
                    {
                        Assert.Contains("Authorization received", await browser.DownloadStringTaskAsync(redirect + "?code=abc123&state=x"));
                    }
                    // The code from the redirect's query is what the sign-in returns.
                    Assert.Equal("abc123", await signIn);

                    // Nobody follows the redirect this time, so the short timeout must surface as
                    // TimeoutException.
                    await Assert.ThrowsAsync<TimeoutException>(() => oAuth.RequestUserAuthorizationAsync(new[] { "user:read" }, 1));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(folder, true);
            }
        }
    }
}
