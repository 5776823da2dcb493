using System;

namespace GarlaNix
{
    public partial class BLEAdvertisementWatcher
    {
        /// <summary>
        /// Keeps one check timer running while a device is tracked: every heartbeat it looks for a
        /// device silent longer than CheckDelayInSeconds plus the heartbeat. Called under mThreadLock.
        /// </summary>
        void ThrottleTimer()
        {
            if (delayCheckTimer != null)
                return;

            delayCheckTimer = new System.Timers.Timer(TimeSpan.FromSeconds(_heartbeatTimeout).TotalMilliseconds);
            delayCheckTimer.Elapsed += (s, e) => RemoveTimedOutDevice();
            delayCheckTimer.Start();
        }
    }
}
