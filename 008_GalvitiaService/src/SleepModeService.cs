using System;
using System.Runtime.InteropServices;

namespace Galvitia.Service
{
    /// <summary>
    /// Keeps the system and the display awake while a camera preview is shown, and hands the
    /// sleep decision back to the system afterwards.
    /// </summary>
    public class SleepModeService
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        private static readonly Lazy<SleepModeService> defaultInstance = new Lazy<SleepModeService>(() => new SleepModeService());

        public static SleepModeService Default => defaultInstance.Value;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public void Disable()
        {
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        }

        public void Restore()
        {
            SetThreadExecutionState(ES_CONTINUOUS);
        }
    }
}
