/*
 * Tracks one Bluetooth LE device, named by a GUID string, and reports when it is first seen, seen
 * again, lost and back in range. An advertisement is accepted when its first service UUID or a
 * 16-byte manufacturer data block equals that GUID, or when its address matches the device already
 * tracked. Each advertisement first triggers a staleness check that can mark the tracked device as
 * timed out. The tracked record and the timer are shared state guarded by one lock.
 */
using System;
using System.Linq;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Security.Cryptography;
using System.Timers;
using WhiteboardBase;

namespace GarlaNix
{
    public partial class BLEAdvertisementWatcher : IDisposable
    {
        // Events
        public event Action StoppedListening;
        public event Action StartedListening;
        public event Action<BTDevice> DeviceDiscovered;        
        public event Action<BTDevice> DeviceUpdated;
        public event Action<BTDevice> DeviceTimeout;
        /// <summary>
        /// Raised just before DeviceUpdated when an advertisement arrives for a device currently
        /// marked as timed out.
        /// </summary>
        public event Action<BTDevice> DeviceReturnedInRange;
        
        // BTDevice information
        private BTDevice _btDevice;        
        private BTSettings _btSettings;

        // Global varaibles
        BluetoothLEAdvertisementWatcher watcher;
        readonly object mThreadLock = new object();
        CancellationTokenSource thottleCTS;
        private string _monitoredDevice;
        /// <summary>
        /// Extra seconds added to CheckDelayInSeconds to form the unseen period after which the
        /// device counts as timed out.
        /// </summary>
        private int _heartbeatTimeout = 5;
        System.Timers.Timer delayCheckTimer;

        public bool Listening
        {
            get { return watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started; }
        }

        /// <summary>
        /// Every event starts with an empty handler, so raising one needs no null check. A null or
        /// empty id returns before the scanner is created, and StartListening then does nothing.
        /// </summary>
        public BLEAdvertisementWatcher(string deviceToCheck, BTSettings btSettings)
        {
            StoppedListening = () => { };
            StartedListening = () => { };
            DeviceDiscovered = (device) => { };
            DeviceUpdated = (device) => { };
            DeviceTimeout = (device) => { };
            DeviceReturnedInRange = (device) => { };

            if (string.IsNullOrEmpty(deviceToCheck))
                return;

            _monitoredDevice = deviceToCheck;
            _btSettings = btSettings;
            watcher = new BluetoothLEAdvertisementWatcher();
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            // Weaker advertisements are ignored until the signal reaches DbInRange, and the device
            // counts as out of range after five seconds below DbOutRange.
            watcher.SignalStrengthFilter.InRangeThresholdInDBm = btSettings.DbInRange;
            watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = btSettings.DbOutRange;
            watcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromSeconds(5);
            watcher.Received += OnAdvertisementReceived;
            watcher.Stopped += (watcher, e) =>
            {
                StoppedListening();
                ServiceLocator.Default.Resolve<ILogger>()?.Trace("BT Stop listening");
            };
        }     
              
        /// <summary>
        /// Reads each 16-byte manufacturer data block as the raw bytes of a Guid and compares its
        /// hyphenated string form with the id, ignoring case, so the id must be in that form
        /// without braces. Any exception ends the scan and returns whatever was found before it.
        /// </summary>
        private bool IsValidManufacturedData(BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            bool found = false;

            try
            {
                foreach (var manufacturerData in eventArgs.Advertisement.ManufacturerData)
                {
                    if (manufacturerData.Data.Length == 16)
                    {
                        var dataArray = new Byte[manufacturerData.Data.Length];

                        using (var dataReader = Windows.Storage.Streams.DataReader.FromBuffer(manufacturerData.Data))
                            dataReader.ReadBytes(dataArray);

                        var guid = new Guid(dataArray);

                        if (string.Equals(guid.ToString().ToUpper(), _monitoredDevice.ToUpper()))
                        {
                            found = true;
                            ServiceLocator.Default.Resolve<ILogger>()?.Trace("Windows BTDevice found: " + guid.ToString().ToUpper());
                            ServiceLocator.Default.Resolve<ILogger>()?.Trace("Monitored Device Guid " + _monitoredDevice.ToUpper());
                        }
                    }
                }
            }
            catch (Exception) { }

            return found;
        }

        public void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {          
            // Expiry is checked before filtering, so an advertisement from any device can expire
            // the tracked one. With CheckDelayInSeconds at 20, a device last seen 26 seconds ago
            // is marked timed out here. The check is skipped once the device is timed out, so
            // DeviceTimeout fires once per loss.
            if(_btDevice != null && !_btDevice.InTimeOut)
            {
                RemoveTimedOutDevice();
            }

            // Manufacturer data is parsed only when neither the first service UUID nor the tracked
            // address matches, so once a device is tracked its address alone is enough.
            if (eventArgs?.Advertisement?.ServiceUuids?.FirstOrDefault().ToString().ToUpper() != _monitoredDevice.ToUpper() && _btDevice?.Address != eventArgs.BluetoothAddress)
            {
                if (!IsValidManufacturedData(eventArgs))
                    return;
            }                                          

            lock (mThreadLock)
            {
                if (_btDevice == null)
                {
                    _btDevice = new BTDevice()
                    {
                        Address = eventArgs.BluetoothAddress,
                        Name = String.IsNullOrEmpty(eventArgs.Advertisement.LocalName) ? "[No Name]" : eventArgs.Advertisement.LocalName,
                        Rssi = eventArgs.RawSignalStrengthInDBm,
                        DiscoveredTime = eventArgs.Timestamp,
                        ServiceUuid = _monitoredDevice,
                        InTimeOut = false
                    };

                    ServiceLocator.Default.Resolve<ILogger>()?.Trace(string.Format("BT Monitored Device : {0} ({1}) [{2}]", _btDevice.ServiceUuid.ToUpper(), _btDevice.Rssi, _btDevice.Name));
                    ThrottleTimer();
                    DeviceDiscovered(_btDevice);
                }
                else
                {                    
                    // If the expiry check above has just marked this same device, one
                    // advertisement yields DeviceTimeout followed at once by
                    // DeviceReturnedInRange.
                    if(_btDevice.InTimeOut)
                        DeviceReturnedInRange(_btDevice);

                    _btDevice.DiscoveredTime = eventArgs.Timestamp;
                    _btDevice.Rssi = eventArgs.RawSignalStrengthInDBm;
                    _btDevice.InTimeOut = false;
                    ServiceLocator.Default.Resolve<ILogger>()?.Trace(string.Format("Update Monitored Device : {0} ({1})", _btDevice.DiscoveredTime, _btDevice.Rssi));                   
                    ThrottleTimer();
                    DeviceUpdated(_btDevice);
                }
            }            
        }


        /// <summary>
        /// Marks the device timed out when it has not been seen for CheckDelayInSeconds plus five
        /// seconds, which is 25 seconds with the default of 20. With no device tracked, the lifted
        /// comparison with null is false and nothing happens.
        /// </summary>
        void RemoveTimedOutDevice()
        {
            lock (mThreadLock)
            {
                var dateThreshold = DateTimeOffset.Now - TimeSpan.FromSeconds(_btSettings.CheckDelayInSeconds+_heartbeatTimeout);
                if (_btDevice?.DiscoveredTime < dateThreshold)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Trace(string.Format("[Timed Out Device] Last Alive({0}) Threshold ({1}) Delta ({2})", 
                        _btDevice.DiscoveredTime.TimeOfDay, DateTimeOffset.Now.TimeOfDay, (DateTimeOffset.Now - _btDevice.DiscoveredTime).TotalSeconds));

                    _btDevice.InTimeOut = true;
                    delayCheckTimer?.Stop();
                    delayCheckTimer?.Dispose();
                    delayCheckTimer = null;

                    DeviceTimeout(_btDevice);                    
                }
            }            
        }

        public void StartListening()
        {           
            lock (mThreadLock)
            {
                if (watcher == null || Listening == true)
                    return;

                watcher.Start();
            }

            StartedListening();
        }

        /// <summary>
        /// Clearing _btDevice makes the first accepted advertisement after a restart raise
        /// DeviceDiscovered rather than DeviceUpdated. No DeviceTimeout is raised for the dropped
        /// device.
        /// </summary>
        public void StopListening()
        {           
            lock (mThreadLock)
            {
                watcher?.Stop();
                delayCheckTimer?.Stop();
                delayCheckTimer?.Dispose();
                delayCheckTimer = null;

                _btDevice = null;
            }
        }

        public void Dispose()
        {
            StopListening();
        }
    }
}
