/*
 * Contract for a browsable cloud storage account. It exposes connection, busy, transfer and error
 * state, the current item list with a root drive and a selection, and the signed-in user. Changes
 * are announced both through property-change notification and through separate events for
 * connection, items and user. A connection is made silently, interactively or from a supplied
 * token, and an upload sends a local file to a chosen item.
 */
using Galvitia.Service.Cloud;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galvitia.Service.Interface.Cloud
{
    public interface ICloudService : System.ComponentModel.INotifyPropertyChanged
    {
        string Name { get; }
        bool IsBusy { get; }
        bool IsConnected { get; }
        /// <summary>
        /// The download and upload flags can be set from outside, unlike the other status flags.
        /// </summary>
        bool IsDownloading { get; set; }
        bool IsUploading { get; set; }
        bool HasError { get; }
        string Error { get; set; }
        bool IsBackEnabled { get; }
        System.Collections.ObjectModel.ObservableCollection<ADManagerItem> Items { get; }
        ADManagerDrive RootDrive { get; }
        ADManagerItem SelectedItem { get; set; }
        ADUser User { get; }

        event EventHandler IsConnectedChanged;
        event EventHandler ItemsChanged;
        event EventHandler UserChanged;

        void Disconnect();
        Task<ServiceToken> GetTokenAsync(bool silent, CancellationToken cancel = default(CancellationToken));
        bool ReloadCurrentItems();
        Task<bool> TryConnectAsync(bool onlySilent = false);
        Task<bool> TryConnectWithTokenAsync(string token);
        Task<bool> TryInvalidateTokenAsync();
        Task<bool> TryUploadFileAsync(ADManagerItem selectedItem, string filePath, CancellationToken cancel = default(CancellationToken));
    }
}
