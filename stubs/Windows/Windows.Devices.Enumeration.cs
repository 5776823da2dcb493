// Stand-in for WinRT Windows.Devices.Enumeration: a plain stand-in for the OS device list, which finds no devices.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass
    {
        All = 0,
        AudioCapture = 1,
        AudioRender = 2,
        PortableStorageDevice = 3,
        VideoCapture = 4,
    }

    public sealed class DeviceInformation
    {
        public string Id { get; internal set; }

        public string Name { get; internal set; }

        public bool IsEnabled { get; internal set; }

        public bool IsDefault { get; internal set; }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass) =>
            TaskAsync.FromResult(new DeviceInformationCollection(new List<DeviceInformation>()));

        public static DeviceWatcher CreateWatcher(string aqsFilter) => new DeviceWatcher();
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list)
            : base(list)
        {
        }
    }

    public sealed class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    public sealed class DeviceWatcher
    {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        /// <summary>
        /// Enumerates no devices, so the enumeration completes at once.
        /// </summary>
        public void Start() => EnumerationCompleted?.Invoke(this, null);

        public void Stop()
        {
        }
    }
}
