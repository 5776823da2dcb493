/*
 * Connects the application to a Dropbox account and exposes that account's folders as bindable
 * properties and commands for a UI. The shared Default instance gets an access token from memory,
 * from a cache file under local application data, or from a browser OAuth sign-in answered by a
 * local HttpListener. It then reads the account profile and sets a synthetic root drive;
 * IsConnected simply tests that root drive. Setting SelectedItem starts LoadItemsAsync, which
 * lists the folder over the HTTP API, follows pagination and replaces Items; each file item
 * carries a download delegate that uses the Dropbox SDK client. Connecting and loading each own a
 * CancellationTokenSource that is cancelled and replaced at the start of every new attempt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreLibraries.MVVM;
using Dropbox.Api;
using Newtonsoft.Json.Linq;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface.Cloud;
using System.Net;
using System.Security.AccessControl;
using Galvitia.Core;
using System.Net.Http;
using Dropbox.Api.Files;
using System.IO;
using Newtonsoft.Json;

namespace Galvitia.Service.Cloud
{
    public class DropBoxService : ObservableObject, ICloudService
    {
        #region Singleton
        /// <summary>
        /// Lazy builds the shared instance once, thread-safely, the first time Default is read.
        /// </summary>
        private static readonly Lazy<DropBoxService> defaultInstance = new Lazy<DropBoxService>(() => new DropBoxService());
        public static DropBoxService Default
        {
            get
            {
                return defaultInstance.Value;
            }
        }
        #endregion

        /// <summary>
        /// The OAuth redirect returns to this loopback address. GetTokenAsync passes the same
        /// string to the authorize URL and to the HttpListener prefix, so both must match exactly,
        /// including the trailing slash that HttpListener prefixes require.
        /// </summary>
        string redirectUri = "http://127.0.0.1:8728/";
        public string Name { get; } = "DropBox";
        /// <summary>
        /// In-memory copy of the current token. GetTokenAsync returns it while it has more than two
        /// minutes left. Failed connects, Disconnect and invalidation set it to null, so the next
        /// request falls back to the cache file or the browser flow.
        /// </summary>
        ServiceToken lastToken = null;
        /// <summary>
        /// Set once by the static constructor. Every instance shares it, and so does the static
        /// ClearAllData.
        /// </summary>
        static string tokenCacheFilePath = null;
        /// <summary>
        /// Cancelled and replaced by every connect attempt. The catch blocks check it, so an
        /// attempt that a newer one has superseded does not reset shared state.
        /// </summary>
        CancellationTokenSource connectionCTS;
        /// <summary>
        /// Cancelled and replaced by every LoadItemsAsync call, so only the newest listing is
        /// published to Items.
        /// </summary>
        CancellationTokenSource loadCTS;
        static string dropBoxAppName = "Whiteboard";

        /// <summary>
        /// SDK client used for downloads, uploads and token revocation. It is rebuilt whenever a
        /// token is read from the cache file or received from the browser. Folder listing uses raw
        /// HTTP with lastToken instead.
        /// </summary>
        DropboxClient DBClient;

        static DropBoxService()
        {
            // Resolves to LocalApplicationData\Whiteboard\dropbox_credentials.data.
            tokenCacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dropBoxAppName, "dropbox_credentials.data");
        }

        public event EventHandler IsConnectedChanged;
        public event EventHandler ItemsChanged;
        public event EventHandler UserChanged;

        private string _LastErrorMessage;
        public string LastErrorMessage
        {
            get
            {
                return _LastErrorMessage;
            }
            private set
            {
                if (_LastErrorMessage == value)
                    return;

                _LastErrorMessage = value;
                OnPropertyChanged(nameof(LastErrorMessage));
            }
        }

        private ADUser _User = null;
        public ADUser User
        {
            get
            {
                return _User;
            }
            private set
            {
                if (_User == value)
                    return;
                // Comparing by Id keeps a freshly fetched profile object for the same account from
                // raising change events. It also means that, while no user is set, assigning a
                // user whose Id is null is ignored.
                if (_User?.Id == value?.Id)
                    return;

                _User = value;
                OnPropertyChanged(nameof(User));
                UserChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool _IsBusy = false;
        public bool IsBusy
        {
            get
            {
                return _IsBusy;
            }
            private set
            {
                if (_IsBusy == value)
                    return;

                _IsBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        private bool _IsDownloading = false;
        public bool IsDownloading
        {
            get => _IsDownloading;
            set
            {
                if (_IsDownloading == value)
                    return;

                _IsDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
            }
        }

        private bool _IsUploading = false;
        public bool IsUploading
        {
            get => _IsUploading;
            set
            {
                if (_IsUploading == value)
                    return;

                _IsUploading = value;
                OnPropertyChanged(nameof(IsUploading));
            }
        }

        /// <summary>
        /// Derived from Error, which is why the Error setter raises change notifications for both
        /// properties.
        /// </summary>
        public bool HasError => !String.IsNullOrWhiteSpace(Error);

        private string _Error = String.Empty;
        public string Error
        {
            get
            {
                return _Error;
            }
            set
            {
                if (_Error == value)
                    return;

                _Error = value;
                OnPropertyChanged(nameof(Error));
                OnPropertyChanged(nameof(HasError));
            }
        }

        public bool IsConnected => RootDrive != null;
        public bool IsBackEnabled => this.SelectedItem?.Parent != null;

        private ADManagerDrive _RootDrive = null;
        public ADManagerDrive RootDrive
        {
            get
            {
                return _RootDrive;
            }
            private set
            {
                if (_RootDrive == value)
                    return;
                // Two roots with the same Id count as unchanged, so reconnecting does not clear
                // the selection or raise IsConnectedChanged.
                if (_RootDrive?.Id == value?.Id)
                    return;

                _RootDrive = value;
                OnPropertyChanged(nameof(RootDrive));
                OnPropertyChanged(nameof(IsConnected));
                // If an item was selected, clearing it makes the SelectedItem setter run
                // LoadItemsAsync, which publishes an empty Items collection because nothing is
                // selected.
                this.SelectedItem = null;
                IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                // Reading the command properties creates the commands lazily if needed. Refreshing
                // both commands updates their enabled state, since their CanExecute depends on
                // IsConnected.
                this.DisconnectCommand.RaiseCanExecuteChanged();
                this.ConnectCommand.RaiseCanExecuteChanged();
            }
        }

        private ObservableCollection<ADManagerItem> _Items = null;
        public ObservableCollection<ADManagerItem> Items
        {
            get
            {
                return _Items;
            }
            private set
            {
                // There is no equality check here, so every assignment raises both notifications,
                // even when the same collection is assigned.
                _Items = value;
                OnPropertyChanged(nameof(Items));
                ItemsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private ADManagerItem _SelectedItem = null;
        public ADManagerItem SelectedItem
        {
            get
            {
                return _SelectedItem;
            }
            set
            {
                if (_SelectedItem == value)
                    return;

                _SelectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
                OnPropertyChanged(nameof(IsBackEnabled));
                // Starts the load without awaiting it. A quick series of selections cancels the
                // earlier loads through loadCTS.
                LoadItemsAsync().Forget();
                this.BackCommand?.RaiseCanExecuteChanged();
            }
        }

        private AsyncRelayCommand _ConnectCommand;
        public AsyncRelayCommand ConnectCommand
        {
            get
            {
                // The command parameter is turned into the onlySilent flag. The command can run
                // only while disconnected.
                if (_ConnectCommand == null)
                    _ConnectCommand = new AsyncRelayCommand((v) => { return this.TryConnectAsync(v.ToBoolean(false)); }, (value) => { return !IsConnected; });
                return _ConnectCommand;
            }
        }

        private RelayCommand _DisconnectCommand;
        public RelayCommand DisconnectCommand
        {
            get
            {
                if (this._DisconnectCommand == null)
                    this._DisconnectCommand = new RelayCommand((v) => { Disconnect(); }, (value) => { return IsConnected; });
                return this._DisconnectCommand;
            }
        }

        private AsyncRelayCommand _InvalidateTokenCommand;
        public AsyncRelayCommand InvalidateTokenCommand
        {
            get
            {
                if (this._InvalidateTokenCommand == null)
                    this._InvalidateTokenCommand = new AsyncRelayCommand((v) => { return this.TryInvalidateTokenAsync(); }, (value) => { return IsConnected; });
                return this._InvalidateTokenCommand;
            }
        }

        private RelayCommand _BackCommand;
        public RelayCommand BackCommand
        {
            get
            {
                // Moving to the parent goes through the SelectedItem setter, which reloads that
                // parent's listing.
                if (this._BackCommand == null)
                    this._BackCommand = new RelayCommand((v) => { this.SelectedItem = this.SelectedItem?.Parent; }, (v) => { return this.SelectedItem?.Parent != null; });
                return this._BackCommand;
            }
        }

        /// <summary>
        /// Returns true only to show that a reload was started, not that it succeeded. It returns
        /// false, and loads nothing, when disconnected or when nothing is selected.
        /// </summary>
        public bool ReloadCurrentItems()
        {
            if (this.IsConnected && this.SelectedItem != null)
            {
                LoadItemsAsync().Forget();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the cached token file without awaiting, so the next interactive connect needs
        /// the browser sign-in again.
        /// </summary>
        public static void ClearAllData()
        {
            FileUtils.TryDeleteAsync(tokenCacheFilePath).Forget(true);
        }

        public async Task<bool> TryConnectAsync(bool onlySilent = false)
        {
            // An existing connection is reused; no new profile or token is fetched.
            if (this.IsConnected)
                return true;

            // Cancelling the previous attempt makes its catch block see the cancellation, so it
            // returns false without touching shared state.
            this.connectionCTS?.TryCancel();
            this.connectionCTS?.Dispose();
            this.connectionCTS = new CancellationTokenSource();
            var cancel = this.connectionCTS.Token;

            try
            {
                this.LastErrorMessage = null;

                // GetMe gets the token (from memory or the cache file, or from the browser unless
                // onlySilent is set) and reads the account. Failure in either step ends up in the
                // catch block.
                var me = await GetMe(onlySilent, cancel);
                this.User = me;

                this.Error = null;

                // The root is a synthetic node. Assigning it turns IsConnected true. When it is
                // selected, LoadItemsAsync lists it with an empty path, which the list_folder
                // endpoint treats as the account root.
                var root = new ADManagerDrive()
                {
                    Id = "root",
                    Name = "DropBox",
                    FullName = String.Empty,
                };
                this.RootDrive = root;

                return true;
            }
            catch (Exception e)
            {
                // Only a failure that was not cancelled clears the root and the token. A
                // superseded attempt returns false quietly so it cannot undo a newer connect.
                if (!cancel.IsCancellationRequested)
                {
                    LastErrorMessage = e.Message;
                    this.RootDrive = null;
                    this.lastToken = null;
                    this.connectionCTS?.TryCancel();
                    this.connectionCTS?.Dispose();
                }

                return false;
            }
        }

        /// <summary>
        /// Cancels connect and load work, clears all connection state, and deletes the token cache
        /// file, so the next connect needs a new sign-in.
        /// </summary>
        public void Disconnect()
        {
            this.connectionCTS?.TryCancel();
            this.connectionCTS?.Dispose();
            this.loadCTS?.TryCancel();
            this.loadCTS?.Dispose();
            this.loadCTS = null;

            this.RootDrive = null;
            this.lastToken = null;
            this.User = null;
            this.Error = null;

            ClearAllData();
        }

        int GetRandomUnusedPort()
        {
            // Binding to port 0 makes the operating system pick a free port. The listener is
            // stopped at once, so the port is only known to be free at that moment.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Tries three sources in order: the in-memory token if it is still fresh, then the cache
        /// file, then, unless silent is set, the browser implicit-grant flow. Returns null when
        /// silent is set and no cache exists, or when the browser flow throws; those exceptions are
        /// swallowed here.
        /// </summary>
        public async Task<ServiceToken> GetTokenAsync(bool silent, CancellationToken cancel = default)
        {
            if (this.lastToken != null)
            {
                // A token that expires in 90 seconds fails this check because it needs more than
                // two minutes left. Tokens created by this class carry DateTimeOffset.MaxValue, so
                // they always pass.
                if (this.lastToken.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(2))
                    return this.lastToken;
            }

            try
            {
                if (File.Exists(tokenCacheFilePath))
                {
                    // Reached only when the memory token is missing or close to expiry. A file
                    // that cannot be read leaves lastToken null through the catch block.
                    this.lastToken = FileUtils.ReadFrom<ServiceToken>(tokenCacheFilePath);
                    this.DBClient = CreateDropBoxClient(this.lastToken.AccessToken);
                }
            }
            catch (Exception e)
            {
                this.lastToken= null;
            }

            // Cancellation is checked here, and during the browser flow through http.Abort, but
            // not while the cache file is being read.
            cancel.ThrowIfCancellationRequested();

            if (this.lastToken == null)
            {
                // In silent mode no browser window is ever opened; the caller gets null.
                if (silent)
                    return null;

                try
                {
                    // A random value in "N" format (32 hex digits) that the authorize request
                    // carries. The check below requires the redirect to echo it back, which ties
                    // the response to this request.
                    var state = Guid.NewGuid().ToString("N");
                    // OAuthResponseType.Token asks for the implicit grant, so the token comes back
                    // in the URL fragment. Browsers never send the fragment to a server, which is
                    // why the two-step local page exchange below is needed.
                    var authorizeUri = DropboxOAuth2Helper.GetAuthorizeUri(OAuthResponseType.Token, "YOUR_DROPBOX_APP_KEY", this.redirectUri, state);

                    using (var http = new HttpListener())
                    {
                        http.Prefixes.Add(this.redirectUri);
                        http.Start();
                        // Cancelling aborts the listener. A pending GetContextAsync then fails,
                        // and the catch block leaves lastToken null.
                        cancel.Register(() => http.Abort());

                        // Opens the authorize URL in the default browser. The listener has already
                        // started, so the redirect cannot arrive before anything is listening.
                        System.Diagnostics.Process.Start(authorizeUri.ToString());

                        // The order matters: first the "/" request is answered with a script page,
                        // then that script's "/token" request brings back the fragment.
                        await HandleOAuth2RedirectAsync(http);
                        var result = await HandleJSRedirect(http);
                        if (result.State != state)
                            throw new Exception("OAuth state mismatch");

                        // The MaxValue expiry means the memory check at the top keeps reusing this
                        // token until something clears it.
                        this.lastToken = new ServiceToken()
                        {
                            AccessToken = result.AccessToken,
                            ExpiresOn = DateTimeOffset.MaxValue,
                        };
                        // Saving the token to the cache lets later silent connects succeed without
                        // opening a browser.
                        FileUtils.WriteTo<ServiceToken>(tokenCacheFilePath, this.lastToken);

                        this.DBClient = CreateDropBoxClient(this.lastToken.AccessToken);
                    }
                }
                catch (Exception e)
                {
                    this.lastToken = null;
                }
            }

            return this.lastToken;
        }

        private DropboxClient CreateDropBoxClient(string accessToken)
        {
            // The first argument is the user-agent name and the second is the retry count on
            // error. The ten-minute HttpClient timeout leaves room for large downloads and
            // uploads.
            var config = new Dropbox.Api.DropboxClientConfig(dropBoxAppName, 1)
            {
                HttpClient = new System.Net.Http.HttpClient()
                {
                    Timeout = TimeSpan.FromMinutes(10)
                }
            };
            return new DropboxClient(accessToken, config);
        }

        async Task HandleOAuth2RedirectAsync(HttpListener http)
        {
            // Ignores every request whose path is not "/", such as a favicon request, and keeps
            // waiting for the real redirect.
            var context = await http.GetContextAsync();

            // We only care about requests to the redirect path
            while (context.Request.Url.AbsolutePath != "/")
            {
                context = await http.GetContextAsync();
            }

            context.Response.ContentType = "text/html";

            // Respond with a page which runs JS and sends URL fragment as query string
            // to /token.
            var html = "\ufeff<html><script type='text/javascript'>" + Environment.NewLine +
                       "function redirect() {" + Environment.NewLine +
                       "document.location.href = '/token?url_with_fragment=' + encodeURIComponent(document.location.href);" + Environment.NewLine +
                       "}" + Environment.NewLine +
                       "</script>" + Environment.NewLine +
                       "<body onload='redirect()' />" + Environment.NewLine +
                       "</html>";

            var buffer = System.Text.Encoding.UTF8.GetBytes(html);
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            // Closing the output stream ends the response, so the browser receives the page and
            // runs its script.
            context.Response.OutputStream.Close();
        }

        async Task<OAuth2Response> HandleJSRedirect(HttpListener http)
        {
            var context = await http.GetContextAsync();

            // We only care about requests to /token
            while (context.Request.Url.AbsolutePath != "/token")
            {
                context = await http.GetContextAsync();
            }

            // Rebuilds the browser's original redirect URL. A missing parameter makes the Uri
            // constructor throw, and GetTokenAsync catches that as a failed sign-in.
            var redirectUri = new Uri(context.Request.QueryString["url_with_fragment"]);
            // Takes the access token and the echoed state out of the fragment; GetTokenAsync
            // compares the state.
            var result = DropboxOAuth2Helper.ParseTokenFragment(redirectUri);

            var response = System.Text.Encoding.UTF8.GetBytes("Received verification code. You may now close this window.");
            context.Response.OutputStream.Write(response, 0, response.Length);
            context.Response.OutputStream.Close();

            return result;
        }

        public Task ClearAsync(CancellationToken cancel = default)
        {
            // The memory token is cleared at once; the file is deleted on a thread pool thread
            // once the returned task runs.
            this.lastToken = null;
            return Task.Run(() => {
                if (File.Exists(tokenCacheFilePath))
                    File.Delete(tokenCacheFilePath);
            });
        }

        /// <summary>
        /// Connects with a token supplied by the caller. Unlike TryConnectAsync, it also runs when
        /// already connected, keeps the token only in memory without writing the cache file, and
        /// marks the user as external.
        /// </summary>
        public async Task<bool> TryConnectWithTokenAsync(string token)
        {
            this.connectionCTS?.TryCancel();
            this.connectionCTS?.Dispose();
            this.connectionCTS = new CancellationTokenSource();
            var cancel = this.connectionCTS.Token;

            try
            {
                this.lastToken = new ServiceToken()
                {
                    AccessToken = token,
                    ExpiresOn = DateTimeOffset.MaxValue,
                };

                this.LastErrorMessage = null;

                // Because lastToken has a MaxValue expiry, GetTokenAsync returns it straight away,
                // without reading the cache file or opening a browser.
                ADUser me =  await GetMe(true, cancel);
                me.IsExternal = true;
                this.User = me;

                this.Error = null;

                var root = new ADManagerDrive()
                {
                    Id = "root",
                    Name = "DropBox",
                    FullName = String.Empty,
                };
                this.RootDrive = root;
                // GetTokenAsync built no SDK client on the memory-token path, so the client for
                // downloads and uploads is created here.
                this.DBClient = CreateDropBoxClient(this.lastToken.AccessToken);

                return true;
            }
            catch (Exception e)
            {
                if (!cancel.IsCancellationRequested)
                {
                    LastErrorMessage = e.Message;
                    this.RootDrive = null;
                    this.lastToken = null;
                    this.connectionCTS?.TryCancel();
                    this.connectionCTS?.Dispose();
                }

                return false;
            }
        }

        /// <summary>
        /// Revokes the token, deletes the cache, drops the connection, then tries a silent
        /// reconnect. With the cache gone, that reconnect normally finds no token and returns
        /// false, with LastErrorMessage set to the "Token is null" message.
        /// </summary>
        public async Task<bool> TryInvalidateTokenAsync()
        {
            if (this.lastToken != null)
            {
                // TryRevokeToken is async void and not awaited, so revocation runs alongside the
                // cache deletion and may finish after this method returns.
                TryRevokeToken();
                await ClearAsync();
                this.RootDrive = null;
                this.lastToken = null;

                return await TryConnectAsync(true);
            }

            return false;
        }

        /// <summary>
        /// Revokes the token held by DBClient on the server, then disposes the client. If
        /// revocation throws, the error is swallowed and the client is kept.
        /// </summary>
        private async void TryRevokeToken()
        {
            try
            {
                if (this.DBClient != null)
                {
                    await this.DBClient.Auth.TokenRevokeAsync();
                    this.DBClient.Dispose();
                    this.DBClient = null;
                }
            }
            catch(Exception e)
            {

            }
        }

        /// <summary>
        /// Throws when no token is available, for example in silent mode with no cache.
        /// PostHttpResponseAsync also throws on any non-success status, so callers treat every
        /// exception as a failed connect.
        /// </summary>
        private async Task<ADUser> GetMe(bool onlySilent = false, CancellationToken cancel = default)
        {
            var token = await GetTokenAsync(onlySilent, cancel);
            if (token == null)
                throw new Exception("Token is null");

            var url = "https://api.dropboxapi.com/2/users/get_current_account";
            var res = await PostHttpResponseAsync(url, null, token.AccessToken);
            // Reads account_id, name.display_name and email from the get_current_account JSON
            // response.
            return new ADUser()
            {
                Id = (string)JObject.Parse(res)?.SelectToken("account_id"),
                DisplayName = (string)JObject.Parse(res).SelectToken("name").SelectToken("display_name"),
                Email = (string)JObject.Parse(res)?.SelectToken("email"),
                IsExternal = false,
            };
        }

        /// <summary>
        /// Creates a new HttpClient for each call and sends the token as a Bearer header.
        /// EnsureSuccessStatusCode turns any non-2xx response into an HttpRequestException, which
        /// the callers catch.
        /// </summary>
        private async Task<string> PostHttpResponseAsync(string url, StringContent parameter, string token, CancellationToken cancel = default)
        {
            string retval = null;
            var handler = new System.Net.Http.HttpClientHandler();
            handler.UseCookies = true;
            using (var client = new System.Net.Http.HttpClient(handler))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var response = await client.PostAsync(url, parameter, cancel);
                response.EnsureSuccessStatusCode();
                using (var content = response.Content)
                {
                    retval = await content.ReadAsStringAsync();
                }
            }
            return retval;
        }

        /// <summary>
        /// Lists one folder level through the SDK instead of raw HTTP. It reads a single result
        /// page without following HasMore. Item Ids are display paths, so a folder's Id can be
        /// passed back as a listing path.
        /// </summary>
        private async Task<List<ADManagerItem>> GetDriveContentServiceVersion(string path, CancellationToken cancel = default)
        {
            var result = await this.DBClient.Files.ListFolderAsync(path, false, false, false, false, true, null, includeNonDownloadableFiles: true);

            List<ADManagerItem> retval = new List<ADManagerItem>();
            foreach (var item in result.Entries)
            {
                if (item.IsFolder)
                {
                    var newItem = new ADManagerFolder()
                    {
                        Name = item.Name,
                        Id = item.PathDisplay,
                    };
                    retval.Add(newItem);
                }
                else if (item.IsFile)
                {
                    var newItem = new ADManagerFile()
                    {
                        Name = item.Name,
                        Id = item.PathDisplay,
                        DownloadAsync = (cancelDownload) =>
                        {
                            // IsDownloading is set on the caller's thread and reset in finally on
                            // the pool thread. The delegate returns the bytes with an empty string
                            // on success, or null with the exception message on failure.
                            this.IsDownloading = true;

                            return Task.Run(() => {
                                byte[] data = null;
                                try
                                {
                                    // Blocks a thread pool thread on the SDK calls through
                                    // .Result; an SDK exception arrives in the catch block wrapped
                                    // in an AggregateException.
                                    var stream = this.DBClient.Files.DownloadAsync(item.PathDisplay).Result.GetContentAsStreamAsync().Result;
                                    using (var memoryStream = new MemoryStream())
                                    {
                                        stream.CopyTo(memoryStream);
                                        data = memoryStream.ToArray();
                                    }
                                }
                                catch (Exception e)
                                {
                                    data = null;
                                    return Tuple.Create(data, e.Message);
                                }
                                finally
                                {
                                    this.IsDownloading = false;
                                }

                                return Tuple.Create(data, String.Empty);
                            });
                        },
                    };
                    retval.Add(newItem);
                }
            }

            return retval.ToList();
        }

        /// <summary>
        /// Lists the direct children of path over the HTTP API; an empty path means the account
        /// root. It reads lastToken, so a connect must have set it first.
        /// </summary>
        private async Task<List<ADManagerItem>> GetDriveContent(string path, CancellationToken cancel = default)
        {
            var parameter = new StringContent(
                new JObject(
                    new JProperty("path", path),
                    new JProperty("recursive", false),
                    new JProperty("include_media_info", false),
                    new JProperty("include_deleted", false),
                    new JProperty("include_has_explicit_shared_members", false),
                    new JProperty("include_mounted_folders", true),
                    new JProperty("include_non_downloadable_files", false)
                )
                .ToString(), Encoding.UTF8, "application/json");

            var result = await PostHttpResponseAsync("https://api.dropbox.com/2/files/list_folder", parameter, this.lastToken.AccessToken, cancel);
            var json = JObject.Parse(result);
            JArray entries = (JArray)json.SelectToken("entries");
            // Follows pagination. If the first response has has_more true with cursor C, the
            // method posts C to /continue and appends those entries. It stops once a response
            // reports has_more as false, so all pages end up in one JArray.
            while ((bool?)json.SelectToken("has_more") == true)
            {
                var continueParameter = new StringContent(
                    new JObject(new JProperty("cursor", (string)json.SelectToken("cursor"))).ToString(),
                    Encoding.UTF8, "application/json");
                json = JObject.Parse(await PostHttpResponseAsync("https://api.dropbox.com/2/files/list_folder/continue", continueParameter, this.lastToken.AccessToken, cancel));
                foreach (JToken next in json.SelectToken("entries"))
                    entries.Add(next);
            }

            List<ADManagerItem> retval = new List<ADManagerItem>();
            foreach (JToken item in entries)
            {
                // Switches on the value of the entry's first JSON property, which in list_folder
                // entries is the .tag discriminator. Entries tagged anything other than folder or
                // file are skipped.
                switch (item.First.First.ToString())
                {
                    case "folder":
                        var newFolder = new ADManagerFolder()
                        {
                            Name = (string)item.SelectToken("name"),
                            Id = (string)item.SelectToken("path_display"),
                        };
                        retval.Add(newFolder);
                        break;
                    case "file":
                        var newFile = new ADManagerFile()
                        {
                            Name = (string)item.SelectToken("name"),
                            Id = (string)item.SelectToken("path_display"),
                            DownloadAsync = (cancelDownload) =>
                            {
                                this.IsDownloading = true;

                                return Task.Run(() => {
                                    byte[] data = null;
                                    try
                                    {
                                        // The captured JToken is read again when the download
                                        // runs, so the path used is the display path from the
                                        // listing.
                                        var stream = this.DBClient.Files.DownloadAsync((string)item.SelectToken("path_display")).Result.GetContentAsStreamAsync().Result;
                                        using (var memoryStream = new MemoryStream())
                                        {
                                            stream.CopyTo(memoryStream);
                                            data = memoryStream.ToArray();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        data = null;
                                        return Tuple.Create(data, e.Message);
                                    }
                                    finally
                                    {
                                        this.IsDownloading = false;
                                    }

                                    return Tuple.Create(data, String.Empty);
                                });
                            },
                        };
                        retval.Add(newFile);
                        break;
                }
            }

            return retval.ToList();
        }

        private async Task LoadItemsAsync()
        {
            this.loadCTS?.TryCancel();
            this.loadCTS?.Dispose();
            this.loadCTS = new CancellationTokenSource();
            var cancel = this.loadCTS.Token;

            // Takes a snapshot of the selection so the item that was listed and the parent
            // assigned below stay consistent if SelectedItem changes mid-load.
            var selectedItem = this.SelectedItem;

            try
            {
                if (selectedItem != null && IsConnected)
                {
                    this.IsBusy = true;
                    // When a newer load cancels this one, IsBusy is cleared at once; the newer
                    // load sets it again. This is why the finally block below skips the reset when
                    // cancelled.
                    cancel.Register(() => { this.IsBusy = false; });

                    List<ADManagerItem> newItems = new List<ADManagerItem>();
                    switch (selectedItem.Type)
                    {
                        case ADItemType.Drive:
                            // A drive is listed from the account root using an empty path; a
                            // folder is listed using its Id, which holds its display path.
                            newItems.AddRange(await this.GetDriveContent(String.Empty, cancel));
                            break;
                        case ADItemType.Folder:
                            var folder = (ADManagerFolder)selectedItem;
                            newItems.AddRange(await this.GetDriveContent(folder.Id, cancel));
                            break;
                        case ADItemType.File:
                            // Selecting a file lists nothing, so Items becomes an empty collection
                            // unless the load was cancelled.
                            break;
                    }

                    // Each child gets a Parent, which BackCommand uses. Its icon comes from the
                    // shell by file extension, or a generic folder icon. An icon failure is
                    // ignored for that item alone.
                    newItems.ForEach((item) =>
                    {
                        try
                        {
                            item.Parent = selectedItem;
                            item.FullName = item.Name;
                            if (item.Type == ADItemType.File)
                            {
                                var extension = System.IO.Path.GetExtension(item.Name);
                                item.Icon = ShellEx.GetFileIconFromExtension(extension, IconSizeEnum.ExtraLargeIcon);
                            }
                            else
                            {
                                item.Icon = ShellEx.GetFolderIcon(IconSizeEnum.ExtraLargeIcon);
                            }
                        }
                        catch
                        { }
                    });

                    // A load that a newer one has superseded throws its results away instead of
                    // overwriting Items.
                    if (cancel.IsCancellationRequested)
                        return;

                    this.Items = new ObservableCollection<ADManagerItem>(newItems);
                }
                else
                {
                    this.Items = new ObservableCollection<ADManagerItem>();
                }
            }
            catch (Exception e)
            {
                // Listing errors are only logged as warnings; Items keeps its previous contents.
                Logger.Warn("DropboxService.LoadItemsAsync: " + e.Message);
            }
            finally
            {
                if (!cancel.IsCancellationRequested)
                {
                    this.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// selectedItem.Id is used as the full Dropbox destination path, and WriteMode.Overwrite
        /// replaces any file already at that path. Returns false and logs on any exception;
        /// IsUploading is reset either way.
        /// </summary>
        public async Task<bool> TryUploadFileAsync(ADManagerItem selectedItem, string filePath, CancellationToken cancel = default)
        {
            try
            {
                this.IsUploading = true;

                // Reads connectionCTS.Token, so a connect call must have created connectionCTS
                // before an upload starts.
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(this.connectionCTS .Token, cancel))
                {
                    var cancelCombined = linkedCts.Token;

                    // FileShare.ReadWrite lets the local file be read even while another process
                    // has it open for writing.
                    using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var file = await this.DBClient.Files.UploadAsync(
                            selectedItem.Id,
                            Dropbox.Api.Files.WriteMode.Overwrite.Instance,
                            body: stream);
                        var uploadedItemName = file.Name;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "DropboxService." + nameof(TryUploadFileAsync));
                return false;
            }
            finally
            {
                this.IsUploading = false;
            }
        }
    }

}
