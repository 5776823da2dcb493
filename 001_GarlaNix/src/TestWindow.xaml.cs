/*
 * A WPF test window that drives a companion process over a named pipe and, separately, talks to a
 * pod hub through one of two clients chosen by a checkbox. When the window loads, it starts the
 * pipe client and waits for the connection before enabling MainBorder. Each button's Tag holds the
 * name of a private method of this class, which Button_Click finds by reflection, invokes and
 * awaits. Pipe commands are PipeClientRequest objects serialized to JSON, and every server message
 * and hub event is appended to the MessageTxb log. Hub commands go either to a PodInternalClient
 * at the local IP and service port, or to a PodExternalClient whose base URL is first fetched over
 * the pipe, so the pipe must be connected before any external-client command.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Velvevo.Artefact;
using Newtonsoft.Json;
using NamedPipeWrapper;
using WhiteboardBase;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Rectangle = System.Drawing.Rectangle;
using WhiteboardBase.Entities;

namespace GarlaNix
{
    /// <summary>
    /// Interaction logic for TestWindow.xaml
    /// </summary>
    public partial class TestWindow : Window, IFixedWindow
    {
        /// <summary>
        /// Null until CreateClientAsync returns in Window_Loaded; MainBorder is enabled only after
        /// this field is set.
        /// </summary>
        NamedPipeClient<string> pipeClient;
        /// <summary>
        /// Created lazily by EnsureConnectExternalClientAsync and reused while it reports
        /// IsStarted; CheckBox_CheckedChange disposes it and sets it back to null.
        /// </summary>
        PodExternalClient podExternalClient;
        /// <summary>
        /// Created lazily by EnsureConnectInternalClientAsync; like the external client, it is
        /// disposed and set to null whenever the checkbox changes.
        /// </summary>
        PodInternalClient podInternalClient;
        /// <summary>
        /// Mirrors ClientCheckBox. When true, commands that have an internal branch use
        /// podInternalClient, and commands that only have an external branch do nothing.
        /// </summary>
        private bool useInternalClient; 
        /// <summary>
        /// Flips on every UpdateSizeAsync call so the two target rectangles alternate; it starts
        /// false.
        /// </summary>
        private bool toggleSize;

        public TestWindow()
        {
            InitializeComponent();
            // Loaded opens the pipe connection and Unloaded stops it, so the pipe lives exactly as
            // long as the window is in the visual tree.
            this.Loaded += Window_Loaded;
            this.Unloaded += Window_Unloaded;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // CreateClientAsync does its blocking wait on a thread-pool thread, so the UI stays
            // responsive; the await then resumes here on the UI thread, where touching MainBorder
            // is allowed.
            this.pipeClient = await CreateClientAsync();
            MainBorder.IsEnabled = true;

            // Turning Topmost on and then straight off brings the window to the front without
            // leaving it pinned above other windows.
            this.Topmost = true;
            this.Activate();
            this.Topmost = false;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // The null-conditional covers an unload that happens before the connection wait in
            // Window_Loaded has finished.
            pipeClient?.Stop();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Generic handler for the command buttons. The Tag string must exactly match the name of a
        /// private instance method that takes no parameters, because Invoke passes no arguments.
        /// For example, Tag "SignInAsync" runs SignInAsync and awaits its Task, while a Tag with no
        /// matching method does nothing.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button.Tag != null)
            {
                try
                {
                    // The button stays disabled while its method runs, so it cannot start a second
                    // overlapping call; the finally block re-enables it even after an error.
                    button.IsEnabled = false;

                    // Only non-public instance methods are searched. A public method or a mistyped
                    // name yields null and is silently skipped.
                    var method = this.GetType().GetMethod(button.Tag.ToString(), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (method != null)
                    {
                        // Synchronous methods return null from Invoke, so the cast gives null and
                        // nothing is awaited. Async methods are awaited so that their exceptions
                        // reach the catch below.
                        var task = method.Invoke(this, null) as Task;
                        if (task != null)
                            await task;
                    }
                }
                catch (Exception ex)
                {
                    // Failures go to the on-screen log instead of a dialog, leaving the window
                    // usable. An exception thrown inside a synchronously invoked method arrives
                    // wrapped by reflection, so the logged text is the wrapper's message.
                    this.AppendMessage("Error: " + ex.Message);
                }
                finally
                {
                    button.IsEnabled = true;
                }
            }
        }

        #region Test methodss

        /// <summary>
        /// Stores the credentials on ApplicationManager before the login call, which is what
        /// TryLoginAsync then works with; the outcome is written to the log in Italian.
        /// </summary>
        private async Task SignInAsync()
        {
            ApplicationManager.Default.RmsUserName = "service@example.com";
            ApplicationManager.Default.RmsUserPassword = "<RMS_USER_PASSWORD>";

            if (await RmsService.Default.TryLoginAsync())
            {
                this.AppendMessage("Utente loggato");
            }
            else
            {
                this.AppendMessage("Imposibile loggare l'utente");
            }

        }

        /// <summary>
        /// Logs out but leaves the stored user name and password in place, unlike ClearUser.
        /// </summary>
        private void SignOut()
        {
            RmsService.Default.Logout();
        }

        private void ClearUser()
        {
            // Logs out first, then blanks both stored credentials, so a later sign-in needs them
            // to be set again.
            RmsService.Default.Logout();
            ApplicationManager.Default.RmsUserName = "";
            ApplicationManager.Default.RmsUserPassword = "";
        }

        private void StartOrCreateMeeting()
        {
            // The anonymous payload is serialized along with the request, so the server receives
            // the MeetingId and UseCollab property names as JSON.
            var request = new PipeClientRequest("StartOrCreateMeeting", new { MeetingId = "test", UseCollab = true });
            pipeClient.PushMessage(JsonConvert.SerializeObject(request));
        }

        private void SetPodPluginSettings()
        {
            var testImage = "iVBORw0KGgoAAAANSUhEUgAAADAAAAAwCAYAAABXAvmHAAAACXBIWXMAAAsTAAALEwEAmpwYAAAAIGNIUk0AAHolAACAgwAA+f8AAIDpAAB1MAAA6mAAADqYAAAXb5JfxUYAAAgMSURBVHja7Jl7jFXFHcc/55y5j32C+wCVXV6KwAIrbUBQeUhiixQEiYrUGNC0Bq2CFqsNjSYUrQg+Uk1JbW0VW0I3BCGgFSlYQKBSqKK8W6lCgQ0s7sKye++eOefMTP+4d+/ee3eRpa3ipvySyZnc+5s5v+/vOb85ljGGjkw2HZwuArgI4P8dgAU4QCT57EikACmAwv3ff6SuqF8vSh74HiYa5Y1lf2PJkr+QSLECCFjxq6kcve9RLMcG4VD2y4VMvqcqbT+X0u7duH9yBb22vIX7+Sm6zJzB1DnrvzQEK1feXySATge/dRtjwiepX7qc/BvHMGXKEIYN682GDfupqTkNOFiRMHkjh2M5FpZtQyjMyJF9AA3AgME9uO5SG7H9fczQoZSMHYMWghEjDn0pwm/e/AlAJwFEFr22DR4eyw39YjS8vgRn4EB6TB7PtLuvZ+2a3WzctAd8D/V5LZZwwHHQQUBt7WlyCgu4bXwFvf++g9j2Q+TeMZlInys4cbKRqqXvU1sbwxiwrDSnNalHBhkDxhhs2zqr4MZA5845aG0AIiLxo2Hn9gPszS/kO2MmUr5nGydfWESnSeMZN24Q5eVFOI6NURqMBq0RwqH/oJ58u3eY3HdX4XbpQvHMGejCAtat28f69fvwA0lI5LQOPItMUIDWBqU0va7sypHDtRitsZIMzfzNc6V0MwAEgFYenqc5+Vk1r3xWzbR7x1FxfD+n3lhJ54kTGDiwD6amBuP7GMfCMgn13TkgQsOfNxIePYrcId/AB1at2Ml7G/dkxppprf2URpPPvLwwoZBgQr9cltfHqI9J4vEA08yRZi7PUzQfgSygb3Cy9gA5UfA8tDZorQmFRMtLtMH2JcfmPp8IYsfhsp8+hvF8CIdBOOD7ba6d9fjb5/RnrQ2DKssYd6mkYPM63KEjWC9L+ev2Q7TlTZ065fDBB/9i7dqH+gmAw9MeIGdQBepMwxe/yRiMH4AfUD3nKTJ12Tb5urJdQblj+yH6XFvCqO7dOSQdNm35FGGZDDdrywKJGHAlJt6EiTedo2pYLTLr9p1iPVudk8cYgxAOp6KdePJId64uKSI30kBDQxO2bbcBIEApnRYDnoeKxVHnAmAnUyhgAtUuAK7w28Xn+5oVbx/A930++ccJhHCSQibeo5TCcRK1NhRyMgF0f/VFrHAYKxxGK4WtAoRoKcyBsTC+z7GHHwfHBiEoe/k5TEMjRic2sqLRNtfKWW+ed473PIXnqaR1NEoZ+leWc/BANSrQSQBpLnT9na9TXl5EY6ME4JEf38JNN/YF4PTy1QS7dlI4fXrC1YQDgcYKCUTP8gTPstXEd2yjcPp0Fu+Msep361LChMO5rQQMAo3j2K3926SFVXKenx8lEg0xfXAev6jJpbbexXX9lAXsRBZwaGpqIhrNYdZD4xh7Y1+8Tw9T/cOfoDZu4J/9R2BFImjpoV2JlhLjuix49h3q6mJ0vn08OYMqqX1iHpPqP+bmW65B+gIpPVw3SI2mJp/GRkmf/t3w/IB43M/435WZ88aYR+8ruzDnughFi19idn+Pq68uozGWBSAIPCorr2RJ1f3cPKGSM6vXcGLGTHLLLuOd677Lg4u2o4IA7boYKcGV6ECzfNk27rrrFT7ceYxLpk2l20sLMFs2M23vKn7+2ChKepQhpY+UPq70iURCFBXnM2NoLpeX5hGNCqQMUjzSTfK6CX7lK9b/aT+7qj06X3UVR1zByrf2IV0PnQ5g5qybWLjwdgoaT3H0B7MJllZx+r7ZPHq4Kwvmr0aeiWN7XsKFmiTGkyilcKXNkaN13D39N8yf/0dk18voXvUqQcUAurwwjxevdVIajcU8+vTtypOjcyh++VkeH+gxZEgPYnGPpqZMC0gZIN2AJtdHCIuavBLuPt6PvaGuFOY4xOOSID0GJk0cTOO7mzg+byEF13yT9cMm88xzW4nXnUqetANCwsZID4QNRhMOCzwZpBx28eINbN16kKd+diuDH7yX+PChnHjiaaQcmHLxtWv2MmRiGVMqKtjjhli2YjchW39hNVHK8Ovff4jn+ezedZRwyCEIdOq8ZAF9KyrmHgjamRb/UzLGEAqHuOeOSt7bUc0NQ8uoenMvdXUxHOf8+yohHPbtm5uoxEppamtjrTqd//rCJWsTx7F55sUtSOmxdetBQklttnef9ENdSXF+WiHTmuz7of/JbZHJTp8qmVpFsnip89onXURt0gqZUq0BfO37yfRKHAQK27baZ86vAQlhp6wp0tF0JCtkWKAFAB0XgDGk2rQLSYEf4AjRZh+Q3X6mnYUSQdwyOMsze95eXs4yb+HTSiOlz/DR/bBsiyCp1NZrE6c8rdMAKKVSDXRz3jIZedC0kdOyc2X2muz8l75Xq/sILinKo0evUuaPK6b/FUUUF+UmrWBayZFo7FWmBcBkaAVjsrSUNWj9G+fB2zx8X+H5AUOG9+IPtxZy+dM/4rcjA8aOrcDzFVq38R5MpgUSvm9lmeyrGY5jIxyH1Ss+5v1jitLhwzno5fLakg+xk16RvSbhQiYTgGVduMA1xlBQGKGmuIzRNcP4KL8nl5fmpLTcVmuecS9kzIUtYJZloZXm+Ze34boeuz46QjjstNnQt4BOS6PNm3wd8no0Gkq1nWcTKV1Wu9mEFxrAeVtM63QXSvhTQUG0w33gEM0XL2fO1HfEDzTKAroCg4DSDib8SWC3lWx6C5LPjkQSaLAufqm/COAigIsALij9ewBzvhamSg2pRgAAAABJRU5ErkJggg==";
            // The same AppItem instance is added six times, so the list holds six entries that
            // share one Id, Name and Icon.
            var app = new AppItem { Id = Guid.NewGuid(), Name = "Word", Icon = testImage };
            var appList = new List<AppItem>();
            appList.Add(app);
            appList.Add(app);
            appList.Add(app);
            appList.Add(app);
            appList.Add(app);
            appList.Add(app);

            var settings = new PodSettings
            {
                AlwaysDisconnectUser = true,
                AppList = appList,
                ProductVersion = "enterprise",
                DisplayFloatSideBar = false
            };
            // Built with an object initializer and an explicit new RequestId instead of the
            // two-argument constructor used by the other pipe commands.
            var request = new PipeClientRequest { RequestId = Guid.NewGuid(), RequestKey = "SetPodPluginSettings", RequestData = settings };
            this.pipeClient.PushMessage(JsonConvert.SerializeObject(request));
        }

        private void OpenRmgFile()
        {
            string filePath = null;
            // The dialog is disposed when the using block ends; filePath stays null if the user
            // cancels.
            using (var ofd = new System.Windows.Forms.OpenFileDialog() { Filter = "RMG files (*.rmg)|*.rmg", FilterIndex = 2, RestoreDirectory = true })
            {
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    filePath = ofd.FileName;
            }

            // A cancelled or empty selection sends nothing over the pipe.
            if (!string.IsNullOrEmpty(filePath))
            {
                // Same request key as StartOrCreateMeeting, but the chosen file path is sent as
                // the MeetingId.
                var request = new PipeClientRequest("StartOrCreateMeeting", new { MeetingId = filePath, UseCollab = true });
                pipeClient.PushMessage(JsonConvert.SerializeObject(request));
            }
        }

        private void CloseCurrentMeeting()
        {
            // Request with a key only and no payload.
            var request = new PipeClientRequest("CloseCurrentMeeting");
            pipeClient.PushMessage(JsonConvert.SerializeObject(request));
        }

        private void SaveToWorkspace()
        {
            // Sends the bare boolean false as the request data.
            var request = new PipeClientRequest("SaveToWorkspace", false);
            pipeClient.PushMessage(JsonConvert.SerializeObject(request));
        }

        private void SendToClient()
        {
            // Closes the meeting with explicit options: no recap is created and the meeting is
            // saved to the user's RMS.
            var request = new PipeClientRequest("CloseCurrentMeetingWithParams", new CloseMeetingParams { CreateRecap = false, SaveToUserRms = true });
            pipeClient.PushMessage(JsonConvert.SerializeObject(request));
        }

        private void SetDesktopMenuVisible()
        {
            // Goes through the in-process Messenger rather than the pipe; the returned task is
            // stored but never awaited, so this method returns at once.
            var task = WhiteboardBase.Messenger.Default.NotifyAsync("SetDesktopMenuVisible", true);
        }

        /// <summary>
        /// The pipe name is the owner customization's AppName followed by "PipeServer", so an
        /// AppName of "Demo" gives "DemoPipeServer".
        /// </summary>
        private async Task<NamedPipeClient<string>> CreateClientAsync()
        {
            var namedPipeServerName = AppBase.Current.OwnerCustomizations.AppName + "PipeServer";

            var client = new NamedPipeClient<string>(namedPipeServerName);
            // Registered before Start so no early server message is lost. Every message is logged,
            // including the replies that GetConnectionUrlAsync also listens for.
            client.ServerMessage += new ConnectionMessageEventHandler<string, string>((connection, message) => AppendMessage(message));
            client.Start();
            // WaitForConnection blocks until the server accepts, so it runs on a thread-pool
            // thread instead of the UI thread.
            await Task.Run(() => { client.WaitForConnection(); });
            return client;
        }

        private async Task ScreenshotAsync()
        {
            // Implemented only for the external client; with the internal client selected, this
            // command does nothing.
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("TakeScreenshot"));
            }
        }

        private async Task StartPresentationAsync()
        {
            var document = new PresentationDocument()
            {
                Id = "01IYO4IV5W6WQSOLNXUNBLFQSH3E3RXBHQ",
                FileName = "Presentazione.pptx",
                MimeType = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                Url = "https://www.microsoft.com"
            };

            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                // The boolean result is discarded. Replies on the external path reach the log
                // through the OnHubResponse handler instead.
                await this.podInternalClient.TryInvokeAsync<bool>("StartPresentation", document);
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("StartPresentation", document));
            }
        }


        private async Task StartOneDrivePresentationAsync()
        {
            // Fixed drive and item identifiers used as test data for the drive-based commands.
            var document = new DocumentInfo() { DriveId = "b!7C0mNomv3kWT5X4ubGMsKztvxt-Q2R9FsHD-9eMFlXXs3hanH_CuSJiyAEGhT6kF", Id = "01X4SOAX26LGLYYDCFAVDKNL6AXMCQ6ZYM" };

            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("StartOneDrivePresentation", document);
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("StartOneDrivePresentation", document));
            }
        }

        private async Task StartOneDriveCollaborationAsync()
        {
            var document = new DocumentInfo() { DriveId = "b!7C0mNomv3kWT5X4ubGMsKztvxt-Q2R9FsHD-9eMFlXXs3hanH_CuSJiyAEGhT6kF", Id = "01X4SOAX26LGLYYDCFAVDKNL6AXMCQ6ZYM" };

            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("StartOneDriveCollaboration", document);
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("StartOneDriveCollaboration", document));
            }
        }

        private async Task StartGoogleDrivePresentationAsync()
        {
            // Fixed item identifier shared by both Google Drive test commands.
            var item = new GoogleDriveItem() { Id = "1B2esgNisyR6hL8DIjJH_CsU6OFimumIZ" };

            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("StartGoogleDrivePresentation", item);
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("StartGoogleDrivePresentation", item));
            }
        }

        private async Task StartGoogleDriveCollaborationAsync()
        {
            var item = new GoogleDriveItem() { Id = "1B2esgNisyR6hL8DIjJH_CsU6OFimumIZ" };

            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("StartGoogleDriveCollaboration", item);
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("StartGoogleDriveCollaboration", item));
            }
        }

        private async Task StopPresentationAsync()
        {
            // The commands from here down to GetDeviceInfoAsync follow the same pattern: connect
            // the selected client if needed, then send a request that has a key and no payload.
            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("StopPresentation");
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("StopPresentation"));
            }
        }

        private async Task GetPresentationAsync()
        {
            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("GetPresentation");
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("GetPresentation"));
            }
        }

        private async Task SetPresentationFocusAsync()
        {
            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("SetPresentationFocus");
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("SetPresentationFocus"));
            }
        }

        private async Task GetDeviceInfoAsync()
        {
            if (useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                // Typed as object rather than bool because device info is not a success flag; the
                // result is still discarded here.
                await this.podInternalClient.TryInvokeAsync<object>("GetDeviceInfo");
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("GetDeviceInfo"));
            }
        }

        /// <summary>
        /// Asks the pipe server for the pod base URL and waits for the matching reply.
        /// RunContinuationsAsynchronously keeps the awaiting code from running inline on the pipe's
        /// message thread when the result is set.
        /// </summary>
        private async Task<string> GetConnectionUrlAsync()
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            PipeClientRequest req = new PipeClientRequest("GetPodConnectionUrl");

            ConnectionMessageEventHandler<string, string> onServerMessage = (connection, response) =>
            {
                // Replies are matched by searching the raw message text for this request's Guid,
                // so other pipe traffic arriving meanwhile is ignored.
                if (response.Contains(req.RequestId.ToString()))
                {
                    HubResponse resp = JsonConvert.DeserializeObject<HubResponse>(response);
                    // TrySetResult makes a duplicate reply for the same RequestId harmless; only
                    // the first one sets the URL.
                    tcs.TrySetResult((string)resp.ResponseData);
                }
            };

            // Subscribing before pushing the request ensures a very fast reply cannot arrive
            // before anyone is listening.
            pipeClient.ServerMessage += onServerMessage;

            pipeClient.PushMessage(JsonConvert.SerializeObject(req));

            var res = await tcs.Task;

            // Unsubscribing after the result arrives stops later pipe messages from reaching this
            // completed request.
            pipeClient.ServerMessage -= onServerMessage;
            return res;
        }

        /// <summary>
        /// Called from pipe and hub event threads, so the text update is posted to the UI
        /// dispatcher. A newline is added only between entries, never before the first one.
        /// </summary>
        private void AppendMessage(string message)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                MessageTxb.Text += (!string.IsNullOrEmpty(MessageTxb.Text) ? Environment.NewLine : "") + message;
                MessageTxb.ScrollToEnd();
            });
        }

        private void ClearLog()
        {
            // Runs synchronously on the dispatcher; when ClearLog is already on the UI thread, as
            // it is when started from a button, it executes directly.
            this.Dispatcher.Invoke(() =>
            {
                MessageTxb.Text = "";
                MessageTxb.ScrollToEnd();
            });
        }

        #endregion


        /// <summary>
        /// Returns at once if the external client is already started. Otherwise it reuses or
        /// creates the instance, fetches a fresh base URL over the pipe and starts the client,
        /// which makes this depend on a connected pipeClient.
        /// </summary>
        private async Task EnsureConnectExternalClientAsync()
        {
            if (this.podExternalClient?.IsStarted == true)
                return;

            if (podExternalClient == null)
                podExternalClient = new PodExternalClient();

            var baseUrl = await GetConnectionUrlAsync();

            // Removing the handlers before adding them again keeps them from being attached twice
            // when the same instance is restarted.
            podExternalClient.OnHubResponse -= this.PodClient_OnHubResponse;
            podExternalClient.OnHubRequest -= this.PodClient_OnHubRequest;

            await podExternalClient.TryStartAsync(baseUrl);
            podExternalClient.OnHubResponse += this.PodClient_OnHubResponse;
            podExternalClient.OnHubRequest += this.PodClient_OnHubRequest;
        }

        private async Task EnsureConnectInternalClientAsync()
        {
            if (this.podInternalClient?.IsStarted == true)
                return;

            if (podInternalClient == null)
                podInternalClient = new PodInternalClient();

            var baseUrl = $"http://{NetworkUtils.GetLocalIp()}:{PodInternalServer.ServicePort}";
            await podInternalClient.TryStartAsync(baseUrl);
        }

        private async Task TestJupiterAsync()
        {
            // System.Drawing.Rectangle takes x, y, width and height, so the default screen starts
            // at (840, 0) and is 3000 by 2000.
            var request = new PipeClientRequest("SetPodPluginSettings", new PodSettings
                {
                    ActivateJupiter = true,
                    DefaultScreenSize = new Rectangle(840, 0, 3000, 2000)
                });

            this.pipeClient.PushMessage(JsonConvert.SerializeObject(request));
        }

        private async Task UpdateSizeAsync()
        {
            // On the first call toggleSize is false, so the sent rectangle is (4760, 540, 1000,
            // 1000). The flag then flips, so the second call sends (840, 0, 3000, 2000), and the
            // two keep alternating.
            var rect = this.toggleSize ? new Rectangle(840, 0, 3000, 2000) : new Rectangle(4760, 540, 1000, 1000);
            var request = new PipeClientRequest("ChangePosition", rect);
            this.pipeClient.PushMessage(JsonConvert.SerializeObject(request));
            this.toggleSize = !toggleSize;
        }


        private async Task RecapAsync()
        {
            // The recap request carries only a string array of recipient addresses.
            var request = new PipeClientRequest("CreateRecap", new string[] { "first.user@example.com", "second.user@example.com" });
            this.pipeClient.PushMessage(JsonConvert.SerializeObject(request));
        }

        private async Task OpenPopupAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                // The popup type is sent as its enum name string rather than as a number.
                await this.podExternalClient.SendRequestAsync(new HubRequest("OpenPopup", PodPopupType.HowToPresent.ToString()));
            }
        }

        private async Task ClosePopupAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("ClosePopup", PodPopupType.HowToPresent.ToString()));
            }
        }

        private async Task StopClientAsync()
        {
            // Stops both clients without disposing them or setting them to null, so a later Ensure
            // call reuses the same instance and restarts it when IsStarted is false.
            this.podExternalClient?.TryStopAsync();
            this.podInternalClient?.TryStopAsync();
        }

        private async Task StartWorkspaceAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("StartWorkspace"));
            }
        }

        private async Task ServerMeetingAsync()
        {
            var requestKey = "OpenServerConnection";
            // The server URL comes from the current ApplicationManager settings; the meeting id
            // and PIN are fixed test values.
            var request = new PipeClientRequest(requestKey, new ServerConnectionWithRecap
            {
                ServerUrl = ApplicationManager.Default.RmsServerUrl,
                MeetingId = "154-097-079",
                ModeratorPIN = "62785962",
                CreateRecap = false,
            });
            pipeClient.PushMessage(JsonConvert.SerializeObject(request));
        }

        /// <summary>
        /// Logs each request the hub pushes to this client as its key, a colon and the data.
        /// JObject data is printed as formatted JSON, and anything else through ToString, which
        /// gives an empty string when the data is null.
        /// </summary>
        void PodClient_OnHubRequest(object sender, ParamEventArgs<(HubRequest, PodDevice)> e)
        {
            var logLine = e.Parameter.Item1.RequestKey;
            if (e.Parameter.Item1.RequestData is Newtonsoft.Json.Linq.JObject requestObj)
                logLine += ":" + requestObj.ToString();
            else
                logLine += ":" + e.Parameter.Item1?.RequestData?.ToString();
            this.AppendMessage(logLine);
        }

        /// <summary>
        /// Logs only the response data, not its key. JObject data is printed as formatted JSON, and
        /// null data adds an empty line.
        /// </summary>
        void PodClient_OnHubResponse(object sender, ParamEventArgs<(HubResponse, PodDevice)> e)
        {
            string resultMessage;
            if (e.Parameter.Item1.ResponseData is Newtonsoft.Json.Linq.JObject responseObj)
                resultMessage = responseObj.ToString();
            else
                resultMessage = e.Parameter.Item1?.ResponseData?.ToString();
            this.AppendMessage(resultMessage);
        }

        /// <summary>
        /// Disposes and clears both clients so the next command builds a new client of the newly
        /// selected kind, then records the checkbox state; a null IsChecked counts as unchecked.
        /// </summary>
        private void CheckBox_CheckedChange(object sender, RoutedEventArgs e)
        {
            this.podInternalClient?.Dispose();
            this.podExternalClient?.Dispose();
            this.podInternalClient = null;
            this.podExternalClient = null;

            this.useInternalClient = this.ClientCheckBox.IsChecked == true;
        }

        private async Task JoinVideoConferenceAsync()
        {
            // Fixed test conference data: a join id, a password and the conference system type.
            var data = new JoinVideoConferenceData
            {
                JoinId = "361922970979",
                JoinPassword = "<MEETING_PASSWORD>",
                ConferenceType = ConferenceSystemType.Teams,
            };

            if (this.useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("JoinVideoConference", data);
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("JoinVideoConference", data));
            }
        }

        private async Task SendMouseAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                // Sends one absolute mouse position at (500, 500) and is available only through
                // the external client.
                await this.podExternalClient.SendRequestAsync(new HubRequest("SendAbsoluteMouse", new MouseArgs() { X = 500, Y = 500 }));
            }
        }


        /// <summary>
        /// The commands from here to ShowSettingsScreenAsync are external-client only and do
        /// nothing while the internal client is selected.
        /// </summary>
        private async Task SetUserCardVisibleAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("SetUserCardVisible", true));
            }
        }

        private async Task GetBackgroundAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                // The request key sent is "SetBackground", with no payload.
                await this.podExternalClient.SendRequestAsync(new HubRequest("SetBackground"));
            }
        }

        private async Task GetSessionInfoAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("SessionInfo"));
            }
        }

        private async Task GetUserConnectionInfoAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("GetUserConnectionInfo"));
            }
        }

        private async Task GetConnectedUserAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("GetConnectedUser"));
            }
        }

        private async Task GetUserCardVisibleAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("GetUserCardVisible"));
            }
        }

        private async Task DisconnectUserAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("DisconnectUser"));
            }
        }

        private async Task RestartRoomAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("RestartRoom"));
            }
        }

        private async Task CloseRoomAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("CloseRoom"));
            }
        }

        private async Task ShowSettingsScreenAsync()
        {
            if (!useInternalClient)
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("ShowSettingsScreen"));
            }
        }

        private async Task JoinVideoConferenceUrlAsync()
        {
            // The meeting link is sent as a plain string payload to whichever client is selected.
            var url = "https://teams.microsoft.com/l/meetup-join/<MEETING_THREAD_ID>/0?context=<MEETING_CONTEXT>";

            if (this.useInternalClient)
            {
                await this.EnsureConnectInternalClientAsync();
                await this.podInternalClient.TryInvokeAsync<bool>("JoinVideoConferenceUrl", url);
            }
            else
            {
                await this.EnsureConnectExternalClientAsync();
                await this.podExternalClient.SendRequestAsync(new HubRequest("JoinVideoConferenceUrl", url));
            }
        }
    }
}
