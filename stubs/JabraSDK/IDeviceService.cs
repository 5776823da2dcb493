// Stand-in for the Jabra SDK (JabraSDK): the device service contract AlviTec's JabraWrapper calls.
using System;
using System.Collections.Generic;

namespace JabraSDK
{
    public interface IDeviceService
    {
        event EventHandler FirstScanDone;

        event EventHandler<LoggingEventArgs> LoggingInput;

        event EventHandler<LoggingEventArgs> DeviceLoggingInput;

        IEnumerable<IDevice> AvailableDevices { get; }

        void LoggingConfiguration(Logging logging, bool enable);
    }
}
