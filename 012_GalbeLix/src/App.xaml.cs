/*
 * Runs the application's startup and process-wide upkeep. OnStartup reads the first command-line
 * argument to restart, shut down, drop a marker file or refuse to open a file, then enforces a
 * single instance, clears helper processes, may hand off to the setup wizard, starts the
 * background timer, loads screens and theme, and sets the main window. The constructor hooks
 * global exception handlers and system events. Power resume, session logon or unlock and display
 * changes all go through ReadaptUiOnDispatcher into TryReadaptUiApplyAsync, which moves windows
 * onto matching screens. Repeated runs share one cancellation source, so only the latest request
 * completes.
 */
using Microsoft.Win32;
using Galvitia.Core;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State.Enum;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalbeLix.Actor;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using MessageBox = System.Windows.MessageBox;

namespace GalbeLix
{
    public partial class App : Application
    {
        /// <summary>
        /// Passed to LicenseService in PerformLicenseCheck; the doubled backslash produces a single
        /// backslash in the string.
        /// </summary>
        private const string LicenseServiceName = "DravoVo\\Launcher";

        /// <summary>
        /// Kept in a field so the timer stays referenced for the application's lifetime; an
        /// unreferenced System.Threading.Timer can be collected and stop firing.
        /// </summary>
        private Timer _appMainBackgroundTimer;
        /// <summary>
        /// Shared by successive TryReadaptUiApplyAsync runs: each new run cancels and replaces it,
        /// so an earlier pending run is abandoned.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Model of the first Sizeable screen seen at startup; later screen reloads use it to turn
        /// the matching Panel definition back into Sizeable.
        /// </summary>
        private string _sizeableScreenModel;

        /// <summary>
        /// Item1 counts dispatcher exceptions in the current burst and Item2 holds the time of the
        /// last one; it starts as (0, DateTime.MinValue).
        /// </summary>
        private (int, DateTime) _dispatcherUnhandledExceptionCount = new();
        /// <summary>
        /// MinValue makes the first timer tick run the memory pass immediately.
        /// </summary>
        private DateTime _lastMemoryCheck = DateTime.MinValue;
        /// <summary>
        /// Starting at Now means the first license check waits a full 24 hours.
        /// </summary>
        private DateTime _lastPodCheck = DateTime.Now;
        /// <summary>
        /// Set by RestartApplication and never cleared, so at most one restart process is launched
        /// per run.
        /// </summary>
        private bool _restarting = false;

        public App()
        {
            // Registered in the constructor so the handlers are in place before OnStartup runs.
            DispatcherUnhandledException += Application_DispatcherUnhandledException;
            System.Windows.Forms.Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        }

        /// <summary>
        /// Hides Application.Current to return the typed App; it is null when the running
        /// application is not an App.
        /// </summary>
        public static new App Current => Application.Current as App;

        protected override async void OnStartup(StartupEventArgs e)
        {
            Process proc = Process.GetCurrentProcess();
            // Only the first argument selects the branch. "-restart" kills other processes with
            // this name, excluding this process's Id, and the side applications, then falls
            // through to normal startup so this process replaces them; it also skips the
            // single-instance check below.
            if (e.Args.FirstOrDefault() == "-restart")
            {
                Logger.Warn("Meeting Suite restart requested.");

                SystemResourceService.KillProcessByName(proc.ProcessName, proc.Id);
                SystemResourceService.KillSideApplications();
            }
            else if (e.Args.FirstOrDefault() == "-shutdown")
            {
                Logger.Warn("Meeting Suite shutdown requested.");

                // Unlike -restart, this branch also makes the taskbar visible and then exits
                // instead of starting the UI.
                SystemResourceService.KillProcessByName(proc.ProcessName, proc.Id);
                SystemResourceService.KillSideApplications();
                TaskbarService.Default.SetVisibility(true);
                Environment.Exit(0);
            }
            else if (e.Args.FirstOrDefault() == "-airserver" && e.Args.Length == 2 && e.Args[1] == "-restart")
            {
                Logger.Warn("AirServer restart requested.");

                // An existing file is deleted first so a fresh empty file is always created; the
                // process then exits without starting any UI.
                string filePath = Path.Combine(ConstantData.CacheFolder, "airserverrestart");
                if (File.Exists(filePath)) File.Delete(filePath);
                // Close releases the handle that File.Create returns, so the permission change
                // below can open the file.
                File.Create(filePath).Close();
                PermissionHelper.AddRightToFile(filePath, "S-1-5-32-545", FileSystemRights.FullControl, AccessControlType.Allow);

                Environment.Exit(0);
            }
            else if (e.Args.FirstOrDefault() == "-rmg" && e.Args.Length == 2)
            {
                Logger.Warn("Requested to open RMG file: " + e.Args[1]);

                // Localization is initialized here because no other startup work has run yet in
                // this branch; the file named in the second argument is only logged, never opened.
                LocalizationHelper.Initialize("Launcher", "Meeting Suite", "Meeting Suite");
                MessageBox.Show(LocalizationHelper.GetLocalization("OpenPodImportFile"), "Meeting Suite",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Environment.Exit(10);
            }
            else if (Process.GetProcessesByName(proc.ProcessName).Length > 1)
            {
                // The count includes this process, so more than one means another instance is
                // already running.
                Logger.Warn("Meeting Suite is already open.");
                Environment.Exit(170);
            }
            else if (Process.GetProcessesByName("Wizard").Any())
            {
                // If the lookup or the message send throws, the empty catch lets startup continue
                // normally.
                Logger.Warn("Wizard is open.");

                // Launch a maximize command to the wizard
                try
                {
                    // First() throws if the wizard exited between the two lookups, which lands in
                    // the empty catch.
                    var wizardProc = Process.GetProcessesByName("Wizard").First();
                    var handle = wizardProc.MainWindowHandle;
                    Interop.SendMessage(handle, "Maximize");
                    Environment.Exit(170);
                }
                catch { }
            }

            // Reset process on startup
            SystemResourceService.KillProcessTreeByName("DravoVo-Keyboard.exe");
            SystemResourceService.KillProcessTreeByName("PeldaLix.exe");
            SystemResourceService.KillProcessTreeByName("ZoomAutomationService.exe");
            // Only this call passes a timeout; the other three use the method's default.
            SystemResourceService.KillProcessTreeByName("Whiteboard.exe", TimeSpan.FromSeconds(2));

            // Exits before the timer, theme or main window are set up whenever the wizard was
            // launched.
            if (OpenWizardIfConfigDoesNotExist())
            {
                Environment.Exit(4);
            }

            // Set up app main background timer
            StartAppMainBackgroundTimer();
            base.OnStartup(e);

            // Load screens
            DataProvider.ReloadScreensDefinitions();
            // The null-conditional chain leaves the field null when nothing loaded or no screen is
            // Sizeable, and TryReadaptUiApplyAsync then skips re-marking.
            _sizeableScreenModel = DataProvider.ScreenDefinitions?.FirstOrDefault(s => s.ScreenType == ScreenDefinitionType.Sizeable)?.Model;

            // Load theme
            DataProvider.LoadTheme(ApplyTheme);

            StartupUri = new Uri("_V4\\Windows\\MainWindow.xaml", UriKind.Relative);
        }

        private void StartAppMainBackgroundTimer()
        {
            // The timer fires every 15 minutes after a 30-second delay, and each tick checks both
            // intervals. The state value 1 makes the memory pass hourly. Either pass can therefore
            // run up to 15 minutes late. Example: at 30 s the memory pass runs because its
            // timestamp is MinValue, while the license check waits until a tick at least 24 hours
            // after startup.
            const int licenseCheckIntervalHours = 24;

            _appMainBackgroundTimer = new Timer(intervalInHours =>
                                          {
                                              try
                                              {
                                                  // The Timer state object arrives as object and is
                                                  // cast back to the interval in hours.
                                                  if (DateTime.Now.Subtract(_lastMemoryCheck).TotalHours >= (int)intervalInHours)
                                                  {
                                                      // Timestamps are updated before the work, so a
                                                      // failing pass waits for the next interval instead
                                                      // of retrying on every tick.
                                                      _lastMemoryCheck = DateTime.Now;
                                                      Logger.Memory($"Current memory: {Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024} MB");
                                                      // Collect, wait for finalizers, then collect again,
                                                      // so objects released by finalizers are reclaimed in
                                                      // the second pass.
                                                      GC.Collect();
                                                      GC.WaitForPendingFinalizers();
                                                      GC.Collect();
                                                      // Passing -1 for both bounds is the Win32 way to ask
                                                      // the system to trim the process working set after
                                                      // the collection.
                                                      Interop.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
                                                      Logger.Memory("Collected");
                                                  }

                                                  if (DateTime.Now.Subtract(_lastPodCheck).TotalHours >= licenseCheckIntervalHours)
                                                  {
                                                      _lastPodCheck = DateTime.Now;
                                                      PerformLicenseCheck();
                                                  }
                                              }
                                              catch (Exception ex)
                                              {
                                                  // Exceptions are caught here because an unhandled
                                                  // exception in a thread-pool timer callback would
                                                  // terminate the process.
                                                  Logger.Error(ex, "AppMainBackgroundTimer");
                                              }
                                          },
                                          state: 1,
                                          dueTime: 30 * 1000,    // Start after 30 seconds
                                          period: (int)TimeSpan.FromMinutes(15).TotalMilliseconds // Check every 15 minutes
                                          );
        }

        public void PerformLicenseCheck()
        {
            // Builds the actor with the default check source and null for the last two arguments,
            // then reacts to each license state it publishes.
            var lic = new LicenseActor(new Galvitia.Service.LicenseService(LicenseServiceName), default(LicenseCheckSourceEnum), null, null);
            lic.LicenseStatusStream.Subscribe(licenseState =>
            {
                // The comparison ignores case and treats null as a value. Example: with version
                // "2.1", product "2.1", and both vendors null, both sides match and nothing
                // changes. A different product or vendor overwrites both values.
                if (licenseState.LicenseData != null
                    && (VersionPropertiesDefinition.Instance.Version.ToString().ToLower() != licenseState.LicenseData.InstalledProduct?.ToLower()
                        || VersionPropertiesDefinition.Instance.Vendor?.ToLower() != licenseState.LicenseData.Vendor?.ToLower()))
                {
                    VersionPropertiesDefinition.Instance.SetVersion(licenseState.LicenseData.InstalledProduct);
                    VersionPropertiesDefinition.Instance.SetVendor(licenseState.LicenseData.Vendor);
                }
            });
        }

        /// <summary>
        /// Starts a new copy of this assembly with "-restart"; that copy's startup kills this
        /// process by name, so this method does not exit itself.
        /// </summary>
        private void RestartApplication()
        {
            if (!_restarting)
            {
                _restarting = true;
                var filename = Assembly.GetExecutingAssembly().Location;

                var psi = new ProcessStartInfo()
                {
                    FileName = filename,
                    Arguments = "-restart",
                    WorkingDirectory = Path.GetDirectoryName(filename)
                };
                Process.Start(psi);
            }
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the application running. Bursts are counted so
            // that repeated failures lead to a restart.
            e.Handled = true;
            Logger.Fatal(e.Exception, nameof(Application_DispatcherUnhandledException));

            // A gap of more than 5 seconds starts a new burst; the initial MinValue timestamp
            // always resets the count. Example: eleven exceptions, each within 5 seconds of the
            // previous one, raise the count to 11, which is over 10 and triggers
            // RestartApplication.
            if ((DateTime.Now - _dispatcherUnhandledExceptionCount.Item2).TotalSeconds > 5)
            {
                _dispatcherUnhandledExceptionCount.Item1 = 0;
            }

            _dispatcherUnhandledExceptionCount.Item1++;
            _dispatcherUnhandledExceptionCount.Item2 = DateTime.Now;

            if (_dispatcherUnhandledExceptionCount.Item1 > 10)
            {
                RestartApplication();
            }
        }

        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Logger.Fatal(e.Exception, nameof(Application_ThreadException) + ": "+sender);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Logs the first inner exception's message and stack trace, then each inner exception
            // separately when there is more than one.
            Logger.Error(e.Exception, nameof(TaskScheduler_UnobservedTaskException) + ":" + e.Exception?.InnerException?.Message + "\n" + e.Exception?.InnerException?.StackTrace);

            if (e.Exception?.InnerExceptions?.Count > 1)
            {
                foreach (var exception in e.Exception.InnerExceptions)
                {
                    Logger.Error(e.Exception, nameof(TaskScheduler_UnobservedTaskException) + ".Inner:" + exception.Message + "\n" + exception.StackTrace);
                }
            }
            // Marking it observed stops the exception from escalating when the task is finalized.
            e.SetObserved();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // An AggregateException is logged through its first inner exception, then each inner
            // exception, and then once more as a whole in the Exception branch below.
            if (e.ExceptionObject is AggregateException)
            {
                if (((AggregateException)e.ExceptionObject).InnerException != null)
                {
                    Logger.Fatal(((AggregateException)e.ExceptionObject).InnerException, nameof(CurrentDomain_UnhandledException) + ".AggregateEx: "+sender);
                }
                if (((AggregateException)e.ExceptionObject).InnerExceptions != null)
                {
                    foreach (var exception in ((AggregateException)e.ExceptionObject).InnerExceptions)
                    {
                        Logger.Fatal(exception, nameof(CurrentDomain_UnhandledException) + ".AggregateEx: " + sender);
                    }
                }
            }
            if (e.ExceptionObject is Exception)
            {
                Logger.Fatal((Exception)e.ExceptionObject, nameof(CurrentDomain_UnhandledException) + ": " + sender);
            }
            else
            {
                // Non-Exception objects are logged only through ToString, with no exception
                // attached.
                Logger.Fatal(null, nameof(CurrentDomain_UnhandledException) + ".ExObject: " + e.ExceptionObject?.ToString());
            }
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // System events arrive off the UI thread, which is why all three handlers route
            // through ReadaptUiOnDispatcher.
            if (e.Mode == PowerModes.Resume)
            {
                ReadaptUiOnDispatcher("PowerModeChanged Resume");
            }
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLogon || e.Reason == SessionSwitchReason.SessionUnlock)
            {
                ReadaptUiOnDispatcher($"SessionSwitch {e.Reason}");
            }
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            ReadaptUiOnDispatcher("DisplaySettingsChanged");
        }

        /// <summary>
        /// Returns true once Wizard.exe exists in the Wizard subfolder beside the assembly and the
        /// config file does not; the flag is set before Process.Start, so it stays true even if the
        /// start throws.
        /// </summary>
        private bool OpenWizardIfConfigDoesNotExist()
        {
            bool wizardStarted = false;
            try
            {
                string parentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string wizardPath = Path.Combine(parentFolder, "Wizard", "Wizard.exe");
                if (File.Exists(wizardPath) && !File.Exists(ConstantData.ConfigFilePath))
                {
                    wizardStarted = true;
                    Process.Start(wizardPath);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(OpenWizardIfConfigDoesNotExist));
            }
            return wizardStarted;
        }

        private bool IsRunAsAdministrator()
        {
            using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal wp = new(wi);

                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private void ApplyTheme(string themeName)
        {
            // Replaces whatever dictionary is at index 0 and throws when there are no merged
            // dictionaries. Example: theme "Dark" loads /Asset/Dark/ColorDictionary.xaml from the
            // application package.
            Resources.MergedDictionaries.RemoveAt(0);
            Resources.MergedDictionaries.Insert(0, new ResourceDictionary()
            {
                Source = new Uri($"pack://application:,,,/Asset/{themeName}/ColorDictionary.xaml", UriKind.RelativeOrAbsolute)
            });
        }

        private void ReadaptUiOnDispatcher(string sourceIdentify)
        {
            // Invoke runs the async method on the UI thread up to its first await and returns its
            // Task without awaiting it; the rest continues on the dispatcher.
            Current.Dispatcher.Invoke(() => TryReadaptUiApplyAsync(sourceIdentify));
        }

        private async Task TryReadaptUiApplyAsync(string sourceIdentify, TimeSpan? delay = null)
        {
            try
            {
                // Cancelling the previous source makes any pending run throw
                // OperationCanceledException at its delay or next check, so rapid events collapse
                // into the last one.
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
                CancellationToken token = _cancellationTokenSource.Token;

                bool appearOpen = false;

                // Without an explicit delay, DataProvider.ReloadUiTime is used as a number of
                // seconds.
                TimeSpan del = delay == null ? TimeSpan.FromSeconds(DataProvider.ReloadUiTime) : delay.Value;
                await Task.Delay(del, token);

                DataProvider.ReloadScreensDefinitions();
                var fixedScreens = DataProvider.ScreenDefinitions;

                if (!string.IsNullOrEmpty(_sizeableScreenModel))
                {
                    var touchScreen = fixedScreens?.FirstOrDefault(s => s.ScreenType == ScreenDefinitionType.Panel && s.Model == _sizeableScreenModel);
                    if (touchScreen != null) touchScreen.ScreenType = ScreenDefinitionType.Sizeable;
                }

                // Copied into a list so windows can be removed as they are placed, leaving only
                // unmatched windows at the end.
                var rollWindows = Current.Windows.OfType<Window>().Where(x => x is IScreenDefinition).ToList();
                // Primary screens come first. The query is deferred and is evaluated again by the
                // Any check on taskbar windows.
                var screens = fixedScreens.OrderBy(x => x.IsPrimary ? 0 : 1);

                foreach (var screen in screens)
                {
                    token.ThrowIfCancellationRequested();

                    Logger.Debug(string.Format("ReadaptUI - source: {0}, display model: {1}", sourceIdentify, screen.Model));
                    // Every remaining window of this screen type goes to this screen and is
                    // removed, so a second screen of the same type receives none.
                    var matchedWindows = rollWindows.Where(x => ((IScreenDefinition)x).ScreenType == screen.ScreenType).ToList();

                    foreach (var mWindow in matchedWindows)
                    {
                        token.ThrowIfCancellationRequested();

                        rollWindows.Remove(mWindow);

                        // A hidden Panel window is moved anyway, and the flag schedules a second
                        // full pass.
                        if (!mWindow.IsVisible && ((IScreenDefinition)mWindow).ScreenType == ScreenDefinitionType.Panel)
                        {
                            appearOpen = true;
                        }

                        Logger.Debug(string.Format("ReadaptUI - source: {0}, move window: {1}, to display: {2}", sourceIdentify, mWindow.GetType().Name, screen.Model));
                        ScreenHelper.SetupBottomMostAndMoveToScreen(mWindow, screen);
                    }
                }

                foreach (var rollWindow in rollWindows)
                {
                    token.ThrowIfCancellationRequested();

                    Logger.Debug(string.Format("ReadaptUI - not matched a display for window {0}", rollWindow.Name));
                    // Windows left with no screen of their type are collapsed, not closed.
                    rollWindow.Visibility = Visibility.Collapsed;
                }

                var taskbarWindows = Current.Windows.OfType<ITaskbarWindow>().ToList();
                foreach (var tbWindow in taskbarWindows)
                {
                    token.ThrowIfCancellationRequested();

                    // Hide taskbar windows if there is no screen with the same settings
                    if (!screens.Any(s => s.ScreenType == tbWindow.ScreenType))
                    {
                        (tbWindow as Window).Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        // Taskbar windows with a matching screen type adapt themselves; the rest
                        // are collapsed above.
                        tbWindow.ReadaptUi(sourceIdentify);
                    }
                }

                if (appearOpen)
                {
                    // The second pass uses the default delay and replaces the cancellation source
                    // again.
                    await TryReadaptUiApplyAsync(sourceIdentify);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(TryReadaptUiApplyAsync));
            }
        }
    }
}
