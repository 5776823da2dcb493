/*
 * Wraps the Jabra SDK device service. The constructor registers the client key, turns on local
 * logging and forwards both kinds of log line through OnMessage. GetDevices waits briefly for the
 * first scan, then projects the available devices into DeviceItem values.
 */
using JabraSDK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AlviTec.V50
{
    class JabraWrapper : IDisposable
    {
        #region Fields
        private readonly IServiceFactory _serviceFactory;

        private readonly IDeviceService _deviceService;

        /// <summary>
        /// Set by the FirstScanDone handler and polled by GetDevices.
        /// </summary>
        private bool _scanDone;
        #endregion

        #region Public events
        public event EventHandler<string> OnMessage;
        #endregion

        #region Constructors
        public JabraWrapper(string key)
        {
            // Null, empty or whitespace keys are refused before any SDK object is made.
            if (string.IsNullOrWhiteSpace(key)) throw new Exception("The key is empty");

            _serviceFactory = new ServiceFactory();
            _serviceFactory.SetClientId(key);
            _serviceFactory.DetectNonJabraDevice = false;

            _deviceService = _serviceFactory.CreateDeviceService();
            _deviceService.FirstScanDone += (sender, e) =>
            {
                _scanDone = true;
            };
            _deviceService.LoggingInput += (sender, e) =>
            {
                OnMessage?.Invoke(sender, e.Data);
            };
            _deviceService.DeviceLoggingInput += (sender, e) =>
            {
                OnMessage?.Invoke(sender, e.Data);
            };
            _deviceService.LoggingConfiguration(Logging.Local, true);
        }
        #endregion

        #region Methods
        public void Dispose()
        {
            (_deviceService as IDisposable)?.Dispose();
        }

        public IEnumerable<DeviceItem> GetDevices()
        {
            var wait = 5;
            // With wait starting at 5, the pre-decrement allows at most four 500 ms sleeps, about
            // two seconds, before devices are read whether or not the scan has finished.
            while (!_scanDone && --wait > 0)
            {
                Thread.Sleep(500);
            }

            // The Select runs on each enumeration, so device logging is switched on again and
            // fresh items are built every time the result is walked.
            return _deviceService.AvailableDevices.Select(d =>
            {
                d.DeviceLoggingConfiguration(true);
                return new DeviceItem
                {
                    DeviceConnectionType = d.DeviceConnectionType,
                    ErrorStatus = d.ErrorStatus,
                    FirmwareVersion = d.FirmwareVersion,
                    Name = d.Name
                };
            });
        }
        #endregion

    }
}
