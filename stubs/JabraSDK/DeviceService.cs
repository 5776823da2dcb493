// Stand-in for the Jabra SDK (JabraSDK) device service: no device is attached here, so it lists none and logs nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace JabraSDK
{
    internal class DeviceService : IDeviceService
    {
        public event EventHandler FirstScanDone;

        public event EventHandler<LoggingEventArgs> LoggingInput;

        public event EventHandler<LoggingEventArgs> DeviceLoggingInput;

        public IEnumerable<IDevice> AvailableDevices => Enumerable.Empty<IDevice>();

        public void LoggingConfiguration(Logging logging, bool enable)
        {
        }
    }
}
