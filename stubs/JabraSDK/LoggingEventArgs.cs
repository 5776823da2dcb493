// Stand-in for the Jabra SDK (JabraSDK): the payload of the SDK and device log events.
using System;

namespace JabraSDK
{
    public class LoggingEventArgs : EventArgs
    {
        public string Data { get; set; }
    }
}
