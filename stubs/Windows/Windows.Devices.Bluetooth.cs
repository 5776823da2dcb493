// Stand-in for WinRT Windows.Devices.Bluetooth(.Advertisement): the BLE advertisement watcher. A plain stand-in for
// the Bluetooth radio: the watcher starts and stops but receives no advertisements.
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothSignalStrengthFilter
    {
        public short? InRangeThresholdInDBm { get; set; }

        public short? OutOfRangeThresholdInDBm { get; set; }

        public TimeSpan? OutOfRangeTimeout { get; set; }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1,
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Aborted = 4,
    }

    public sealed class BluetoothLEManufacturerData
    {
        public IBuffer Data { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();

        public IList<Guid> ServiceUuids { get; } = new List<Guid>();

        public string LocalName { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; internal set; }

        public ulong BluetoothAddress { get; internal set; }

        public short RawSignalStrengthInDBm { get; internal set; }

        public DateTimeOffset Timestamp { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; } = new BluetoothSignalStrengthFilter();

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

        /// <summary>
        /// Only sets Status; unlike WinRT, no scan starts here, so Received is never raised.
        /// </summary>
        public void Start() => Status = BluetoothLEAdvertisementWatcherStatus.Started;

        public void Stop()
        {
            var wasStarted = Status == BluetoothLEAdvertisementWatcherStatus.Started;
            // Goes straight to Stopped, where WinRT passes through Stopping and raises Stopped
            // later.
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            if (wasStarted)
            {
                Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
            }
        }
    }
}
