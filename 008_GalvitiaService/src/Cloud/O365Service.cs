/*
 * Signs a user in to Microsoft Graph through MSAL, lets a WPF view browse their OneDrive, the
 * drives of joined teams and their folders, and uploads or downloads files. TryConnectAsync or
 * TryConnectWithTokenAsync gets a token through GetTokenAsync, then loads the profile and root
 * drive. Setting RootDrive marks the service connected and clears SelectedItem. Each change of
 * SelectedItem starts LoadItemsAsync, which lists the children of that drive, folder or team and
 * replaces Items. The last token is kept in lastToken, and the MSAL cache is stored in a file
 * encrypted for the current Windows user. connectionCTS cancels work tied to the current
 * connection, including uploads, while loadCTS cancels only the newest listing, so a new selection
 * supersedes an older load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Xaml;
using CoreLibraries.MVVM;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galvitia.Core;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface.Cloud;

namespace Galvitia.Service.Cloud
{
    /// <summary>
    /// Properties raise change notifications for data binding, and the commands use IsConnected and
    /// SelectedItem to decide whether they can run.
    /// </summary>
    public class O365Service : ObservableObject, ICloudService
    {
        public string Name { get; } = "OneDrive";

        /// <summary>
        /// Lazy builds the shared instance on the first read of Default, and its default mode is
        /// thread-safe.
        /// </summary>
        private static readonly Lazy<O365Service> defaultInstance = new Lazy<O365Service>(() => new O365Service());
        public static O365Service Default => defaultInstance.Value;
        /// <summary>
        /// Delegated permissions asked for on every token request: read and write all files the
        /// user can reach, and read the signed-in user's profile.
        /// </summary>
        private string[] scopes = new string[] { "Files.ReadWrite.All", "User.Read" };

        private static string tokenCacheFilePath = null;

        /// <summary>
        /// Token in use. GetTokenAsync reuses it until it is within two minutes of expiry.
        /// Failures, disconnects and invalidation set it to null to force a fresh acquisition.
        /// </summary>
        private ServiceToken lastToken;
        /// <summary>
        /// Created anew by each connect call. Uploads link to its token, so reconnecting or
        /// disconnecting aborts them.
        /// </summary>
        private CancellationTokenSource connectionCTS;
        /// <summary>
        /// Belongs to the most recent LoadItemsAsync call. Starting a new load cancels the previous
        /// one.
        /// </summary>
        private CancellationTokenSource loadCTS;

        private static string appName = "Whiteboard";
        /// <summary>
        /// Built lazily by GetTokenAsync. Disconnect nulls it so the next token request builds a
        /// new client and re-attaches the cache file hooks.
        /// </summary>
        private IPublicClientApplication identityClientApp;

        private string _Error = string.Empty;
        private string _LastErrorMessage;
        private ADUser _User;
        private bool _IsBusy;
        private bool _IsDownloading;
        private bool _IsUploading;
        private ADManagerDrive _RootDrive;
        private ObservableCollection<ADManagerItem> _Items;
        private ADManagerItem _SelectedItem;

        private AsyncRelayCommand _ConnectCommand;
        private RelayCommand _DisconnectCommand;
        private AsyncRelayCommand _InalidateTokenCommand;
        private RelayCommand _BackCommand;

        static O365Service()
        {
            // The cache file sits in a per-user local application data folder, so it is not shared
            // across Windows accounts.
            tokenCacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName, "o365_credentials.data");
        }

        public event EventHandler UserChanged;
        public event EventHandler IsConnectedChanged;
        public event EventHandler ItemsChanged;

        public string LastErrorMessage
        {
            get => _LastErrorMessage;
            private set
            {
                if (_LastErrorMessage == value) return;
                _LastErrorMessage = value;
                OnPropertyChanged(nameof(LastErrorMessage));
            }
        }

        public ADUser User
        {
            get => _User;
            // Two different objects with the same Id count as the same user: the old object is
            // kept and UserChanged is not raised.
            private set
            {
                if (_User == value) return;
                if (_User?.Id == value?.Id) return;
                _User = value;
                OnPropertyChanged(nameof(User));
                UserChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsBusy
        {
            get => _IsBusy;
            private set
            {
                if (_IsBusy == value) return;
                _IsBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public bool IsDownloading
        {
            get => _IsDownloading;
            set
            {
                if (_IsDownloading == value) return;
                _IsDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
            }
        }

        public bool IsUploading
        {
            get => _IsUploading;
            set
            {
                if (_IsUploading == value) return;
                _IsUploading = value;
                OnPropertyChanged(nameof(IsUploading));
            }
        }

        /// <summary>
        /// A whitespace-only Error counts as no error.
        /// </summary>
        public bool HasError => !string.IsNullOrWhiteSpace(Error);
        public string Error
        {
            get => _Error;
            set
            {
                if (_Error == value) return;
                _Error = value;
                OnPropertyChanged(nameof(Error));
                // HasError is computed from Error, so it must be notified together with it.
                OnPropertyChanged(nameof(HasError));
            }
        }

        /// <summary>
        /// Connection state is derived entirely from RootDrive and has no separate flag.
        /// </summary>
        public bool IsConnected => RootDrive != null;

        public bool IsBackEnabled => SelectedItem?.Parent != null;
        public ADManagerDrive RootDrive
        {
            get => _RootDrive;
            // As with User, a drive with the same Id as the current one is ignored, so
            // reconnecting to the same drive raises no events.
            private set
            {
                if (_RootDrive == value) return;
                if (_RootDrive?.Id == value?.Id) return;
                _RootDrive = value;
                OnPropertyChanged(nameof(RootDrive));
                OnPropertyChanged(nameof(IsConnected));
                // Clearing the selection on every drive change makes LoadItemsAsync run with no
                // selection, which empties Items.
                SelectedItem = null;
                IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                // Both commands use IsConnected in their can-execute checks, so they must be
                // re-queried after it changes.
                DisconnectCommand.RaiseCanExecuteChanged();
                ConnectCommand.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<ADManagerItem> Items
        {
            get => _Items;
            // The collection is always replaced, never edited in place. The setter notifies even
            // when the same instance is assigned.
            private set
            {
                _Items = value;
                OnPropertyChanged(nameof(Items));
                ItemsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public ADManagerItem SelectedItem
        {
            get => _SelectedItem;
            set
            {
                if (_SelectedItem == value) return;
                _SelectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
                OnPropertyChanged(nameof(IsBackEnabled));
                // Every selection change starts a background load without awaiting it. A newer
                // selection cancels the older load through loadCTS.
                LoadItemsAsync().Forget();
                BackCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The command parameter is passed through ToBoolean and used as onlySilent, so a true
        /// parameter never opens an interactive sign-in.
        /// </summary>
        public AsyncRelayCommand ConnectCommand => _ConnectCommand ??
           (_ConnectCommand = new AsyncRelayCommand(
                                async (v) => await TryConnectAsync(v.ToBoolean()),
                                (value) => !IsConnected));
        public RelayCommand DisconnectCommand => _DisconnectCommand ??
           (_DisconnectCommand = new RelayCommand(
                                (v) => { Disconnect();},
                                (value) => IsConnected));
        public AsyncRelayCommand InalidateTokenCommand => _InalidateTokenCommand ??
           (_InalidateTokenCommand = new AsyncRelayCommand(
                                async (v) => await TryInvalidateTokenAsync(),
                                (value) => IsConnected));
        /// <summary>
        /// Moving to the parent item goes through the SelectedItem setter, which reloads that
        /// parent's children.
        /// </summary>
        public RelayCommand BackCommand => _BackCommand ??
           (_BackCommand = new RelayCommand(
                                (v) => { SelectedItem = SelectedItem?.Parent; },
                                (v) => SelectedItem?.Parent != null));

        /// <summary>
        /// Creates a Graph upload session for the target, then PUTs the file in byte ranges. It
        /// returns true when every range is accepted. Any exception, including cancellation, is
        /// logged and returns false. It uses connectionCTS, so a connect call must have created it
        /// first.
        /// </summary>
        public async Task<bool> TryUploadFileAsync(ADManagerItem selectedItem, string filePath, CancellationToken cancel = default)
        {
            try
            {
                // 3 * 1024 * 1024 = 3,145,728 bytes per PUT request.
                const int defaultFragmentSize = 3 * 1024 * 1024;

                IsUploading = true;
                using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(connectionCTS.Token, cancel);
                // The linked token fires when either the caller cancels or the current connection
                // is cancelled by Disconnect or a new connect.
                CancellationToken linkedToken = linkedCts.Token;

                // One token is fetched up front and reused for the session request and every
                // fragment.
                var authToken = await GetTokenAsync(false, linkedToken);
                var uploadUrl = string.Empty;

                using (var client = new HttpClient(new HttpClientHandler { UseCookies = true}))
                {
                    client.DefaultRequestHeaders.Authorization =
                                new AuthenticationHeaderValue("Bearer", authToken.AccessToken);
                    // conflictBehavior "replace" overwrites an existing item with the same name.
                    // With deferCommit false, the upload commits as soon as the last byte range
                    // arrives.
                    var content = new StringContent("{\"item\":{\"@microsoft.graph.conflictBehavior\":\"replace\"},\"deferCommit\": false}", Encoding.UTF8, "application/json");
                    string url = string.Empty;
                    // The upload URL depends on the target type: a drive's root, a team group's
                    // drive root, or a folder by drive and item id. Any other item gets a path
                    // built from names.
                    if (selectedItem is ADManagerDrive)
                    {
                        url = "https://graph.microsoft.com/v1.0/drives/" + (selectedItem as ADManagerDrive).Id + "/root:/" + Path.GetFileName(filePath) + ":/createUploadSession";
                    }
                    else if (selectedItem is ADManagerTeams)
                    {
                        url = "https://graph.microsoft.com/v1.0/groups/" + (selectedItem as ADManagerTeams).Id + "/drive/" + "root:/" + Path.GetFileName(filePath) + ":/createUploadSession";
                    }
                    else if (selectedItem is ADManagerFolder)
                    {
                        url = "https://graph.microsoft.com/v1.0/drives/" + (selectedItem as ADManagerFolder).DriveId +
                                           "/items/" + (selectedItem as ADManagerFolder).Id + ":/" + Path.GetFileName(filePath) + ":/createUploadSession";
                    }
                    else
                    {
                        // The path starts with the item's own name, and the names of parent
                        // folders are prepended until a non-folder parent is reached. For example,
                        // item "a.png" inside folder "Docs" gives "Docs/a.png" under the signed-in
                        // user's own drive root.
                        string path = selectedItem.Name;
                        var parent = selectedItem.Parent;
                        while (parent.Type == ADItemType.Folder)
                        {
                            path = parent.Name + "/" + path;
                            parent = parent.Parent;
                        }
                        url = "https://graph.microsoft.com/v1.0/me/drive/" + "root:/" + path + ":/createUploadSession";
                    }
                    // The response status is not checked here. If the body has no uploadUrl,
                    // SelectToken returns null, the next line throws, and the catch returns false.
                    var result = await (await client.PostAsync(url, content, linkedToken)).Content.ReadAsStringAsync();
                    uploadUrl = JObject.Parse(result).SelectToken("uploadUrl").ToString();
                }
                // FileShare.ReadWrite lets other processes keep the file open, even for writing,
                // while it is read.
                using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long startPos = 0;
                long totalLength = stream.Length;
                int fragmentSize = defaultFragmentSize;
                while (true)
                {
                    linkedToken.ThrowIfCancellationRequested();
                    // ReadFileFragmentAsync returns null once startPos reaches the end. The check
                    // that follows breaks before a null fragment could be sent, and an empty file
                    // breaks on the first pass without any PUT.
                    var bytes = await ReadFileFragmentAsync(stream, startPos, fragmentSize);
                    if (startPos >= totalLength)
                        break;

                    using (var client = new HttpClient(new HttpClientHandler() { UseCookies = true }))
                    {
                        client.DefaultRequestHeaders.Authorization =
                                                new AuthenticationHeaderValue("Bearer", authToken.AccessToken);
                        var content = new ByteArrayContent(bytes);
                        content.Headers.ContentLength = bytes.Length;
                        // The range is inclusive at both ends. For a 7,000,000-byte file the
                        // ranges are 0-3145727, 3145728-6291455 and 6291456-6999999 of 7000000.
                        content.Headers.ContentRange = new ContentRangeHeaderValue(startPos, startPos + bytes.Length - 1, totalLength);
                        var response = await client.PutAsync(uploadUrl, content, linkedToken);
                        // A rejected fragment throws, which ends the upload with false and sends
                        // no further ranges.
                        response.EnsureSuccessStatusCode();
                        var result = await response.Content.ReadAsStringAsync();
                    }
                    // The position advances by the bytes actually read, so a short last fragment
                    // ends exactly at totalLength.
                    startPos += bytes.Length;
                }
                return true;
            }
            catch (Exception exp)
            {
                Galvitia.Core.Logger.Error(exp, "O365Service.TryUploadFileAsync");
                return false;
            }
            finally
            {
                IsUploading = false;
            }
        }
        /// <summary>
        /// Returns true only when a reload was actually started, which needs both a connection and
        /// a selection.
        /// </summary>
        public bool ReloadCurrentItems()
        {
            if (IsConnected)
                if (SelectedItem != null)
                {
                    LoadItemsAsync().Forget();
                    return true;
                }
            return false;
        }
        public static void ClearAllData()
        {
            // Deletes the persisted MSAL cache without awaiting it, so later sessions cannot sign
            // in silently from it.
            FileUtils.TryDeleteAsync(tokenCacheFilePath).Forget(true);
        }
        /// <summary>
        /// Returns true at once if already connected. Otherwise it signs in through GetMe, which
        /// may be interactive unless onlySilent is set, and loads the root drive.
        /// </summary>
        public async Task<bool> TryConnectAsync(bool onlySilent = false)
        {
            if (IsConnected)
                return true;

            // Cancels any earlier connect attempt and uploads linked to it before starting a new
            // one.
            connectionCTS?.TryCancel();
            connectionCTS?.Dispose();
            connectionCTS = new CancellationTokenSource();
            var cancel = connectionCTS.Token;

            try
            {
                LastErrorMessage = null;
                User = await GetMe(onlySilent, cancel);
                Error = null;
                var root = await GetRootOneDriveAsync(cancel);
                // The root drive gets a fixed display name and an empty FullName, so it shows as
                // the top of the browsing tree.
                root.Name = "OneDrive";
                root.FullName = string.Empty;
                RootDrive = root;
                return true;
            }
            catch (Exception exp)
            {
                // When the failure comes from cancellation, another connect or a Disconnect has
                // taken over, so state is left alone and the method falls through to return false.
                if(!cancel.IsCancellationRequested)
                {
                    LastErrorMessage = exp.Message;
                    RootDrive = null; 
                    lastToken = null;
                    connectionCTS?.TryCancel();
                    connectionCTS?.Dispose();
                    return false;
                }
            }
            return false;               
        }
        public void Disconnect()
        {
            // Running work is cancelled before state is cleared. Clearing RootDrive also clears
            // any selection, which reloads an empty Items.
            connectionCTS?.TryCancel();
            connectionCTS?.Dispose();
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = null;
            RootDrive = null;
            lastToken = null;
            User = null;
            Error = null;
            // Dropping the client means a later sign-in builds a new one and reloads the cache
            // file, which ClearAllData has just deleted.
            identityClientApp = null;
            ClearAllData();
        }

        /// <summary>
        /// Connects with an access token supplied from outside. Its ExpiresOn is set to MaxValue,
        /// so GetTokenAsync keeps returning it and never contacts MSAL. Unlike TryConnectAsync, it
        /// runs even when already connected.
        /// </summary>
        public async Task<bool> TryConnectWithTokenAsync(string token)
        {
            connectionCTS?.TryCancel();
            connectionCTS?.Dispose();
            connectionCTS = new CancellationTokenSource();
            var cancel = connectionCTS.Token;
            try
            {
                lastToken = new ServiceToken() { AccessToken = token, ExpiresOn = DateTimeOffset.MaxValue };
                LastErrorMessage = null;
                // The silent flag ensures no interactive prompt appears if the supplied token is
                // rejected.
                var me = await GetMe(true, cancel);
                me.IsExternal = true;
                User = me;
                Error = null;
                var root = await GetRootOneDriveAsync(cancel);
                root.Name = "OneDrive";
                root.FullName = string.Empty;
                RootDrive = root;
                return true;
            }
            catch (Exception exp)
            {
                if (!cancel.IsCancellationRequested)
                {
                    LastErrorMessage = exp.Message;
                    RootDrive = null;
                    lastToken = null;
                    connectionCTS?.TryCancel();
                    connectionCTS?.Dispose();
                    return false;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Drops the cached token and reconnects silently, so MSAL can return a refreshed token
        /// from its cache. Returns false when there was no token to drop.
        /// </summary>
        public async Task<bool> TryInvalidateTokenAsync()
        {
            if(lastToken != null)
            {
                RootDrive = null;
                lastToken = null;
                return await TryConnectAsync(true);
            }
            return false;
        }
        /// <summary>
        /// Sends an authenticated GET with a fresh HttpClient and returns the body as text. A
        /// non-success status throws HttpRequestException.
        /// </summary>
        private async Task<string> GetHttpResponseAsync(string url, string token, CancellationToken cancel = default)
        {
            string jSonStr = null;
            using (var client = new HttpClient(new HttpClientHandler { UseCookies = true }))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var response = await client.GetAsync(url, cancel);
                response.EnsureSuccessStatusCode();
                using (var content = response.Content)
                {
                    jSonStr = await content.ReadAsStringAsync();
                }
            }

            return jSonStr;
        }
        /// <summary>
        /// Returns lastToken while it is still valid. Otherwise it tries a silent MSAL acquisition
        /// for the first cached account, and if that fails it falls back to an interactive sign-in,
        /// unless onlySilent is set.
        /// </summary>
        public async Task<ServiceToken> GetTokenAsync(bool onlySilent = false, CancellationToken cancel = default)
        {
            // There is a two-minute margin: a token expiring at 10:05 is reused at 10:02, but at
            // 10:03:30 a new one is fetched.
            if (lastToken != null)
                if (lastToken.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(2))
                    return lastToken;

            IAccount firstAccount = null;
            try
            {
                if (identityClientApp == null)
                {
                    identityClientApp = PublicClientApplicationBuilder.Create("YOUR_CLIENT_ID")
                             .WithRedirectUri("http://localhost:8140").Build();

                    // MSAL calls these hooks around each cache access, which keeps the in-memory
                    // cache in sync with the encrypted file.
                    identityClientApp.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
                    identityClientApp.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                }
                var accounts = await identityClientApp.GetAccountsAsync();
                // With no cached account, firstAccount is null. The silent call then throws, the
                // error is logged, and the method goes on to the interactive path.
                firstAccount = accounts.FirstOrDefault();
                var authResult = await identityClientApp.AcquireTokenSilent(scopes, firstAccount).ExecuteAsync(cancel);
                lastToken = (ServiceToken)authResult;
            }
            catch (Exception exp)
            {
                Logger.Warn("O365Service.GetTokenAsync: " + exp.Message);
                lastToken = null;
            }

            if(lastToken == null)
            {
                // With onlySilent set, callers get an exception instead of a sign-in window.
                if (onlySilent)
                    throw new Exception("Token is null");

                // WithUseEmbeddedWebView(false) shows sign-in in the system browser. The account
                // hint preselects the cached account when there is one.
                var authResult = await identityClientApp.AcquireTokenInteractive(scopes).WithAccount(firstAccount).WithUseEmbeddedWebView(false).ExecuteAsync(cancel);
                lastToken = (ServiceToken)authResult;
            }
            return lastToken;
        }

        /// <summary>
        /// Loads the cache file and decrypts it with DPAPI for the current user. Any failure is
        /// swallowed, leaving the cache empty, so the user has to sign in again.
        /// </summary>
        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            try
            {
                if (File.Exists(tokenCacheFilePath))
                    args.TokenCache.DeserializeMsalV3(System.Security.Cryptography.ProtectedData.Unprotect(FileUtils.ReadAllBytes(tokenCacheFilePath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { }
        }
        /// <summary>
        /// Writes the cache only when MSAL reports a change, encrypted with DPAPI for the current
        /// user. Write errors are ignored.
        /// </summary>
        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            try
            {
                if (args.HasStateChanged)
                    FileUtils.WriteAllBytes(tokenCacheFilePath, System.Security.Cryptography.ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { }
        }

        /// <summary>
        /// Lists the children of the selection captured at the start and replaces Items with them.
        /// With no selection or no connection, Items becomes an empty collection.
        /// </summary>
        private async Task LoadItemsAsync()
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = new CancellationTokenSource();
            var cancel = loadCTS.Token;
            var selectedItem = SelectedItem;
            try
            {
                if (selectedItem != null)
                {
                    if (IsConnected)
                    {
                        IsBusy = true;
                        // A cancelled load skips the finally reset, so this callback clears IsBusy
                        // when a newer load or Disconnect cancels it.
                        cancel.Register(() => { IsBusy = false; });

                        List<ADManagerItem> lisItems = new List<ADManagerItem>();
                        // Types without a case, such as files, add nothing and give an empty
                        // listing.
                        switch (selectedItem.Type)
                        {
                            case ADItemType.Drive:                             
                                lisItems.AddRange(await GetDriveContent(selectedItem.Id, cancel));
                                break;
                            case ADItemType.Folder:                               
                                lisItems.AddRange(await GetFolderContent((ADManagerFolder)selectedItem, cancel));
                                break;
                            case ADItemType.Teams:
                                // A team item has no drive id of its own, so its group drive is
                                // resolved first and that drive's root is listed.
                                var drive = await GetJoinedTeamsDriveAsync((ADManagerTeams)selectedItem, cancel);                               
                                lisItems.AddRange(await GetDriveContent(drive.Id, cancel));
                                break;                          
                        }
                        lisItems.ForEach(item =>
                        {
                            try
                            {
                                // Parent links let BackCommand walk up the tree, and the upload
                                // path builder uses them too.
                                item.Parent = selectedItem;
                                item.FullName = item.Name;
                                
                                if (item.Type == ADItemType.File)
                                {
                                    string ext = Path.GetExtension(item.Name);
                                    // Files get the shell icon for their extension, teams get a
                                    // packaged image, and everything else gets the folder icon. An
                                    // icon failure only leaves that item without an icon.
                                    item.Icon = ShellEx.GetFileIconFromExtension(ext, IconSizeEnum.ExtraLargeIcon);
                                }
                                else if (item.Type == ADItemType.Teams)
                                {
                                    BitmapFrame teamsBitmapFrame = BitmapFrame.Create(new Uri(
                                                                                    $"pack://application:,,,/Velvevo;component/Images/teams-folder-icon.png"));
                                    item.Icon = teamsBitmapFrame;
                                }
                                else
                                {
                                    item.Icon = ShellEx.GetFolderIcon(IconSizeEnum.ExtraLargeIcon);
                                }
                            }
                            catch
                            {}
                            
                        });
                        Items = new ObservableCollection<ADManagerItem>(lisItems);
                    }
                    else
                    {
                        Items = new ObservableCollection<ADManagerItem>();
                    }
                }
                else
                {
                    Items = new ObservableCollection<ADManagerItem>();
                }
            }
            catch (Exception exp)
            {
                // Any failure, including cancellation, leaves the previous Items in place.
                return;
            }
            finally
            {
                // A cancelled load leaves IsBusy to the newer load that replaced it.
                if (!cancel.IsCancellationRequested)
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Returns up to count bytes starting at startPos. It returns null when startPos is outside
        /// the file or count is not positive.
        /// </summary>
        private async Task<byte[]> ReadFileFragmentAsync(FileStream stream, long startPos, int count)
        {
            if (startPos >= stream.Length || startPos < 0 || count <= 0)
                return null;
            // The read is clipped at the end of the file. For example, with length 10, startPos 8
            // and count 5, it reads 2 bytes.
            long readCount = startPos + count > stream.Length ? stream.Length - startPos : count;
            byte[] retBytes = new byte[readCount];
            stream.Seek(startPos, SeekOrigin.Begin);
            int offset = 0;
            // ReadAsync may return fewer bytes than asked for, so reading repeats until the buffer
            // is full or the stream ends.
            while (offset < readCount)
            {
                int n = await stream.ReadAsync(retBytes, offset, (int)readCount - offset);
                if (n == 0)
                    break;
                offset += n;
            }

            return retBytes;
        }
        private async Task<ADManagerDrive> GetRootOneDriveAsync(CancellationToken cancel = default)
        {
            var token = await GetTokenAsync(false, cancel);
            // /me/drive is the signed-in user's default OneDrive.
            string url = "https://graph.microsoft.com/v1.0/me/drive";
            var result = await GetHttpResponseAsync(url, token.AccessToken, cancel);
            return JsonConvert.DeserializeObject<ADManagerDrive>(result);
        }

        private async Task<List<ADManagerItem>> GetJoinedTeamsListAsync(CancellationToken cancel = default)
        {
            var token = await GetTokenAsync(false, cancel);
            string url = "https://graph.microsoft.com/v1.0/me/joinedTeams";
            var result = await GetHttpResponseAsync(url, token.AccessToken, cancel);

            // Reads the value array of the response as team items, then converts it to the base
            // item type.
            var list = JObject.Parse(result).SelectToken("value").ToObject<List<ADManagerTeams>>().ConvertAll<ADManagerItem>((item) => item);

            return list;
        }
        private async Task<ADManagerDrive> GetJoinedTeamsDriveAsync(ADManagerTeams team, CancellationToken cancel = default)
        {
            var token = await GetTokenAsync(false, cancel);
            // A team's id is also its group id, so the group's drive endpoint gives the team's
            // document library.
            string url = "https://graph.microsoft.com/v1.0/groups/" + team.Id + "/drive";
            var result = await GetHttpResponseAsync(url, token.AccessToken, cancel);
            return JsonConvert.DeserializeObject<ADManagerDrive>(result);
        }       

        /// <summary>
        /// Reads a children listing and every further page its @odata.nextLink points to.
        /// </summary>
        private async Task<JArray> GetAllChildrenAsync(string url, string accessToken, CancellationToken cancel)
        {
            var json = JObject.Parse(await GetHttpResponseAsync(url, accessToken, cancel));
            var children = (JArray)json.SelectToken("value");
            // The listing keeps following @odata.nextLink until a page has none. Each page's items
            // are appended to the first page's array.
            while (json["@odata.nextLink"] != null)
            {
                json = JObject.Parse(await GetHttpResponseAsync((string)json["@odata.nextLink"], accessToken, cancel));
                foreach (var next in json.SelectToken("value"))
                    children.Add(next);
            }
            return children;
        }

        /// <summary>
        /// Lists a drive's root children. Folders come first, then files, and entries that are
        /// neither are skipped. Each item is stamped with driveId for later listing and uploads.
        /// </summary>
        private async Task<List<ADManagerItem>> GetDriveContent(string driveId, CancellationToken cancel = default)
        {
            var token = await GetTokenAsync(false, cancel);
            var url = "https://graph.microsoft.com/v1.0/drives/" + driveId + "/root/children";
            var children = await GetAllChildrenAsync(url, token.AccessToken, cancel);
            List<ADManagerFolder> lisFolders = new List<ADManagerFolder>();
            List<ADManagerFile> lisFiles = new List<ADManagerFile>();
            foreach(var child in children)
            {
                if (child.SelectToken("folder") != null)
                {
                    var folder = JsonConvert.DeserializeObject<ADManagerFolder>(child.ToString());
                    folder.DriveId = driveId;
                    lisFolders.Add(folder);
                }
                else if (child.SelectToken("file") != null)
                {
                    var file = JsonConvert.DeserializeObject<ADManagerFile>(child.ToString());
                    file.DriveId = driveId;
                    // The download closure captures this child's JSON and fetches its
                    // @microsoft.graph.downloadUrl, which needs no bearer header. It returns the
                    // bytes with an empty message, or null with the error message on failure.
                    file.DownloadAsync = async (cancelDownload) =>
                    {
                        // IsDownloading is one shared flag. With overlapping downloads, the first
                        // to finish clears it.
                        IsDownloading = true;
                        byte[] retByte = null;
                        try
                        {
                            var o365dwlUrl = child.ToObject<O365DownloadUrl>();
                            retByte = await ImageUtils.GetByteFromUriAsync(CoreLibraries.Common.Converter.ToUri(o365dwlUrl.WebUrl), cancelDownload);
                        }
                        catch (Exception exp)
                        {
                            retByte = null;
                            return new Tuple<byte[], string>(retByte, exp.Message);
                        }
                        finally
                        {
                            IsDownloading = false;
                        }
                        return new Tuple<byte[], string>(retByte, string.Empty);
                    };
                    lisFiles.Add(file);
                }
            }

            
            // Keeps folders ahead of files in the listing.
            return lisFolders.ConvertAll<ADManagerItem>((item) => item).Concat(lisFiles.ConvertAll<ADManagerItem>((item) => item)).ToList();
        }
        private async Task<ADUser> GetMe(bool onlySilent = false, CancellationToken cancel = default)
        {
            var token = await GetTokenAsync(onlySilent, cancel);
            // The check matters only if GetTokenAsync returns null. Its own failures surface as
            // exceptions instead.
            if (token == null)
                throw new Exception("Token is null");
            string url = "https://graph.microsoft.com/v1.0/me/";
            var result = await GetHttpResponseAsync(url, token.AccessToken, cancel);           
            return JsonConvert.DeserializeObject<ADUser>(result);
        }
        /// <summary>
        /// Maps Graph's pre-authenticated download link annotation onto WebUrl.
        /// </summary>
        private class O365DownloadUrl
        {
            [JsonProperty(PropertyName = "@microsoft.graph.downloadUrl")]
            public string WebUrl { get; set; }
        }
        /// <summary>
        /// Works like GetDriveContent but lists by folder item id. Children inherit the folder's
        /// DriveId, so deeper folders and uploads can still address the right drive.
        /// </summary>
        private async Task<List<ADManagerItem>> GetFolderContent(ADManagerFolder child, CancellationToken cancel = default)
        {
            var token = await GetTokenAsync(false, cancel);
            var url = "https://graph.microsoft.com/v1.0/drives/" + child.DriveId + "/items/" + child.Id + "/children";
            var children = await GetAllChildrenAsync(url, token.AccessToken, cancel);
            List<ADManagerFolder> lisFolders = new List<ADManagerFolder>();
            List<ADManagerFile> lisFiles = new List<ADManagerFile>();
            foreach (var childChild in children)
            {
                if (childChild.SelectToken("folder") != null)
                {
                    var folder = JsonConvert.DeserializeObject<ADManagerFolder>(childChild.ToString());
                    folder.DriveId = child.DriveId;
                    lisFolders.Add(folder);
                }
                else if (childChild.SelectToken("file") != null)
                {
                    var file = JsonConvert.DeserializeObject<ADManagerFile>(childChild.ToString());
                    file.DriveId = child.DriveId;
                    file.DownloadAsync = async (cancelDownload) =>
                    {
                        IsDownloading = true;
                        byte[] retByte = null;
                        try
                        {
                            var o365dwlUrl = childChild.ToObject<O365DownloadUrl>();
                            retByte = await ImageUtils.GetByteFromUriAsync(CoreLibraries.Common.Converter.ToUri(o365dwlUrl.WebUrl), cancelDownload);
                        }
                        catch (Exception exp)
                        {
                            retByte = null;
                            return new Tuple<byte[], string>(retByte, exp.Message);
                        }
                        finally
                        {
                            IsDownloading = false;
                        }
                        return new Tuple<byte[], string>(retByte, string.Empty);
                    };
                    lisFiles.Add(file);
                }
            }
            return lisFolders.ConvertAll<ADManagerItem>((item) => item).Concat(lisFiles.ConvertAll<ADManagerItem>((item) => item)).ToList();
        }
    }

}
