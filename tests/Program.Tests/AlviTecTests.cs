using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Program.Tests
{
    public class AlviTecTests
    {
        [Fact]
        public void JabraLogLine_MentioningPeopleCountButNoJsonObject_IsOnlyEchoed()
        {
            var onMessage = Type.GetType("AlviTec.Program, AlviTec").GetMethod("Wrapper50_OnMessage", BindingFlags.NonPublic | BindingFlags.Static);

            foreach (var line in new[] { "people_count monitor started", "[\"people_count\"]", "{\"status\":\"no people_count\"}" })
                onMessage.Invoke(null, new object[] { null, line });
        }

        [Theory]
        [InlineData("devkey", "Error: No devices found")]
        [InlineData("", "Error: Missing argument: Jabra developer key")]
        public async Task WithoutCamera_ClassicThenJabraFindNone_PassEndsWithError(string args, string expected)
        {
            // AlviTec.exe and the native stand-in are copied here through the project reference.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlviTec.exe");
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                try
                {
                    // Console.ReadKey is only reached with a camera; stdin is closed all the same.
                    process.StandardInput.Close();
                    var line = process.StandardOutput.ReadLineAsync();

                    // The first pass prints its error at once; the retries after it take 5 s each.
                    Assert.Same(line, await Task.WhenAny(line, Task.Delay(TimeSpan.FromSeconds(30))));
                    Assert.Equal(expected, await line);
                }
                finally
                {
                    if (!process.HasExited) process.Kill();
                }
            }
        }
    }
}
