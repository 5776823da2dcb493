using System;
using static Galvitia.Service.Helper.Interop;

namespace Galvitia.Service
{
    /// <summary>
    /// Sends keystrokes to whichever window has focus. Modifier flags set by Ctrl, Shift or Alt
    /// stay pending until the next KeyUp, so a chain like Ctrl().KeyPress(x) yields Ctrl+x.
    /// </summary>
    internal class KeySimulatorService
    {
        private static KeySimulatorService _instance;
        private bool _isCtrlDown;
        private bool _isShiftDown;
        private bool _isAltDown;

        public static KeySimulatorService Default
        {
            get
            {
                // Lazy creation without a lock, so two threads hitting it at the same moment may
                // each build an instance.
                if (_instance == null)
                {
                    _instance = new KeySimulatorService();
                }

                return _instance;
            }
        }

        public void ClearFocus()
        {
            SetForegroundWindow(GetDesktopWindow());
        }

        public KeySimulatorService Focus(IntPtr hWnd)
        {
            SetForegroundWindow(hWnd);
            return this;
        }

        public KeySimulatorService KeyDown(VirtualKeys key)
        {
            return KeyDown((byte)key);
        }

        public KeySimulatorService KeyDown(byte key)
        {
            keybd_event(key, 0, 0, 0);

            return this;
        }

        public KeySimulatorService KeyUp(VirtualKeys key)
        {
            return KeyUp((byte)key);
        }

        public KeySimulatorService KeyUp(byte key)
        {
            // Any pending modifier is released before the main key, so a modifier never outlives
            // one key press. Flag 2 in keybd_event marks a key release.
            if (_isCtrlDown)
            {
                _isCtrlDown = false;
                keybd_event(17, 0, 2, 0);
            }

            if (_isShiftDown)
            {
                _isShiftDown = false;
                keybd_event(16, 0, 2, 0);
            }

            if (_isAltDown)
            {
                _isAltDown = false;
                keybd_event(18, 0, 2, 0);
            }

            keybd_event(key, 0, 2, 0);

            return this;
        }

        public KeySimulatorService KeyPress(VirtualKeys key)
        {
            return KeyPress((byte)key);
        }

        public KeySimulatorService KeyPress(byte key)
        {
            // A press is a down followed by an up. The up also releases any modifiers pressed
            // before it.
            return KeyDown(key).KeyUp(key);
        }

        public KeySimulatorService Alt()
        {
            _isAltDown = true;
            keybd_event(18, 0, 0, 0);
            // Alt alone waits half a second after going down before the next keystroke is sent.
            System.Threading.Thread.Sleep(500);

            return this;
        }

        public KeySimulatorService Shift()
        {
            _isShiftDown = true;
            keybd_event(16, 0, 0, 0);

            return this;
        }

        public KeySimulatorService Ctrl()
        {
            _isCtrlDown = true;
            keybd_event(17, 0, 0, 0);

            return this;
        }
    }
}
