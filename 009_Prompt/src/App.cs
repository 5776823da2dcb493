/*
 * Opens one PromptWindow on every screen using launch arguments for a user name, a countdown
 * length, a prompt kind and an exit code. It then runs a once-per-second timer that pushes the
 * remaining seconds into every open PromptWindow. When the countdown reaches zero, the application
 * shuts down with the given exit code; the buttons in each window can end it sooner.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using ToolsLibraries;

namespace Prompt
{
    /// <summary>
    /// App class
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Startup
        /// </summary>
        /// <param name="e"></param>
        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // Completes before any window is created, so the text lookups in PromptWindow's
            // constructor run after it.
            await AppUtils.SetCurrentLanguageAsync();

            var args = AppUtils.GetArgs();

            args.TryGetValue("userName", out string userName);
            args.TryGetValue("maxSeconds", out string maxSecondsString);
            args.TryGetValue("messageType", out string messageTypeString);
            args.TryGetValue("exitCode", out string exitCodeString);

            // A missing or unparsable maxSeconds falls back to a 10-second countdown, and an
            // unparsable messageType falls back to RestartMachine.
            if (!double.TryParse(maxSecondsString, out double maxSeconds))
                maxSeconds = 10;

            if (!Enum.TryParse(messageTypeString, out MessageType messageType))
                messageType = MessageType.RestartMachine;

            // A failed parse leaves exitCode at 0, which is also the code the Cancel button exits
            // with.
            int.TryParse(exitCodeString, out int exitCode);

            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var p = new PromptWindow(screen, userName, messageType, maxSeconds, exitCode);
                p.Show();
            }

            StartTimer(maxSeconds, exitCode);//Close all **Prompt.exe** when time is over.
        }

        /// <summary>
        /// StartTimer
        /// </summary>
        /// <param name="maxSeconds"></param>
        /// <param name="exitCode"></param>
        private void StartTimer(double maxSeconds, int exitCode)
        {
            var d = DateTime.Now;

            var t = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            t.Tick += (sx, ex) =>
            {
                // Remaining time is measured from the start instant d rather than decremented per
                // tick, so late ticks add no drift; e.g. with maxSeconds 10, a tick at 3.02 s
                // elapsed sends 6.98, shown as "7".
                var _remainingTime = maxSeconds - (DateTime.Now - d).TotalSeconds;

                if (_remainingTime > 0)
                {
                    Windows.OfType<System.Windows.Window>().Where(x => x is PromptWindow).Select(x => x as PromptWindow).ToList().ForEach(w =>
                    {
                        w.SetRemainingTime(_remainingTime);
                    });
                }
                else
                {
                    // At zero or below, the app exits with the launch exitCode, closing every
                    // per-screen window at once.
                    this.Shutdown(exitCode);
                }
            };

            // start
            t.Start();
        }
    }
}
