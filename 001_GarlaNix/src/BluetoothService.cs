/*
 * Exposes a process-wide service that starts an advertisement watcher on request and re-raises its
 * device events as ParamEventHandler events. Each TryStartWatcherAsync call cancels the previous
 * token source, whose registered callback stops the watcher from that earlier start, before it
 * builds a new one. The watcher is referenced only by that callback, so cancelling the token is
 * how it is stopped. MonitoredDeviceFound follows the latest event: it is true after discovery,
 * update or return, and false after a timeout or a stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WhiteboardBase;

namespace GarlaNix
{
    public class BluetoothService
    {
        public bool Started { get; private set; }

        public bool MonitoredDeviceFound { get; private set; }        

        public event ParamEventHandler<BTDevice> DeviceDiscovered;        
        public event ParamEventHandler<BTDevice> DeviceTimeout;
        public event ParamEventHandler<BTDevice> DeviceUpdated;
        public event ParamEventHandler<BTDevice> DeviceReturnedInRange;

        public BTSettings BtSettings {
            get => _BtSettings;
            private set => _BtSettings = value;
        }

        private CancellationTokenSource activateCTS;
        private SynchronizationContext context;
        private BTSettings _BtSettings;
        
        public BluetoothService()
        {
            context = SynchronizationContext.Current;
            // Defaults: in range from -100 dBm, out of range below -120 dBm, and a 20-second
            // delay, which gives a 25-second timeout window.
            _BtSettings = new BTSettings(-100,-120,20);
        }

        public static BluetoothService Default { get { return defaultInstance.Value; } }
        private static readonly Lazy<BluetoothService> defaultInstance = new Lazy<BluetoothService>(() => new BluetoothService());

        public async Task<bool> TryStartWatcherAsync(string btDevice)
        {
            // Cancel Previous request
            activateCTS?.TryCancel();
            activateCTS?.Dispose();
            activateCTS = new CancellationTokenSource();
            var cancel = activateCTS.Token;

            try
            { 
                // The watcher is built and started on a thread-pool thread. Exceptions thrown
                // there surface at the await, are logged, and make the method return false.
                await Task.Run(() =>
                {
                    var btWatcher = new BLEAdvertisementWatcher(btDevice, BtSettings);                    
                    ServiceLocator.Default.Resolve<ILogger>()?.Trace(string.Format("BT Watcher settings-> DbIn:{0} DbOut{1} Delay:{2}", BtSettings.DbInRange, BtSettings.DbOutRange, BtSettings.CheckDelayInSeconds));

                    btWatcher.DeviceTimeout += (device) =>
                    {
                        MonitoredDeviceFound = false;
                        DeviceTimeout?.Invoke(this, new ParamEventArgs<BTDevice>(device));
                    };

                    btWatcher.DeviceDiscovered += (device) =>
                    {
                        MonitoredDeviceFound = true;
                        DeviceDiscovered?.Invoke(this, new ParamEventArgs<BTDevice>(device));
                    };

                    btWatcher.DeviceUpdated += (device) =>
                    {
                        MonitoredDeviceFound = true;
                        DeviceUpdated?.Invoke(this, new ParamEventArgs<BTDevice>(device));
                    };

                    btWatcher.DeviceReturnedInRange += (device) =>
                    {
                        MonitoredDeviceFound = true;
                        DeviceReturnedInRange?.Invoke(this, new ParamEventArgs<BTDevice>(device));
                    };

                    btWatcher.StartListening();
                    Started = true;

                    // If the token was already cancelled by a newer start or a stop before this
                    // line, the callback runs immediately and stops the watcher that was just
                    // started. Otherwise it runs when TryStopWatcherAsync or the next start
                    // cancels the source.
                    cancel.Register(() =>
                    {
                        if (btWatcher != null)
                        {
                            btWatcher.StopListening();
                            btWatcher = null;
                        }

                        MonitoredDeviceFound = false;
                        Started = false;

                        ServiceLocator.Default.Resolve<ILogger>()?.Trace("BT Watcher disposed");
                    }, true);                    
                });

                return true;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Cancelling runs the callback registered by the last start, which stops its watcher and
        /// clears Started and MonitoredDeviceFound. The returned task is already completed.
        /// </summary>
        public Task TryStopWatcherAsync()
        {
            activateCTS?.TryCancel();
            activateCTS?.Dispose();           
            
            return Task.FromResult(true);
        }                
    }
}
