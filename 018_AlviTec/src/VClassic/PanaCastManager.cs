/*
 * Owns one native PanaCast handle and turns its people-count callbacks into the OnAvailable and
 * OnError events. The constructor creates the handle and registers both callbacks. Callers then
 * read the count, version or device info and call Start, which looks up the device and starts the
 * monitor. Dispose stops the monitor if Start stored a device, then destroys the handle. Every
 * path that destroys the handle sets _destroyed first, so the handle is destroyed at most once.
 */
using System;
using System.Text;

namespace AlviTec.VClassic
{
    internal class PanaCastManager : IDisposable
    {
        #region Fields
        private readonly IntPtr _panaCastMgr;
        private bool _destroyed;

        /// <summary>
        /// Set by Start and checked by Dispose to decide whether a monitor must be stopped.
        /// </summary>
        private DeviceInfo _device;

        private const int _exclusionZonesNumber = 0;
        private const int _exclusionZonesBufferBytes = 0;
        private readonly byte[] _errorMessageBuffer = new byte[Constants.MAX_CB_ERR_MSG_LEN];
        /// <summary>
        /// Four ints per zone; with zero zones this array is empty and zero bytes are passed to
        /// native code.
        /// </summary>
        private readonly int[] _exclusionZonesBuffer = new int[_exclusionZonesNumber * 4];

        /// <summary>
        /// Held in fields so the delegates given to native code are not collected while the handle
        /// lives.
        /// </summary>
        private PanaCastWrapper.FP_PEOPLE_COUNT_AVAILABLE_CB _pcAvailableCB;
        private PanaCastWrapper.FP_PEOPLE_COUNT_ERROR_CB     _pcErrorCB;
        #endregion

        #region Public events

        internal delegate void AvailableEventHandler(int peopleCount, bool isStreaming);
        internal delegate void ErrorEventHandler(string errorMessage);

        internal event AvailableEventHandler OnAvailable;
        internal event ErrorEventHandler OnError;

        #endregion

        #region Constructors
        public PanaCastManager()
        {
            _panaCastMgr = PanaCastWrapper.createPanaCast(false);
            if (_panaCastMgr == IntPtr.Zero)
            {
                throw new Exception("Failed to create PanaCast Manager");
            }

            _pcAvailableCB = PeopleCountCallBack;
            PanaCastWrapper.setPeopleCountAvailableCallback(_pcAvailableCB);

            _pcErrorCB = PeopleCountErrorCallBack;
            PanaCastWrapper.setPeopleCountErrCallback(_pcErrorCB, _errorMessageBuffer, Constants.MAX_CB_ERR_MSG_LEN);
        }
        #endregion

        #region Methods
        public void Dispose()
        {
            // Returns at once if a failed call has already destroyed the handle.
            if (_panaCastMgr == IntPtr.Zero || _destroyed) return;

            var result = true;
            var buffer = new byte[Constants.MAX_CB_ERR_MSG_LEN];
            if (_device != null)
            {
                result = PanaCastWrapper.stopPeopleCountMonitor(_panaCastMgr, _device.Id, buffer, Constants.MAX_CB_ERR_MSG_LEN);
            }

            _destroyed = true;
            PanaCastWrapper.destroyPanaCast(_panaCastMgr);
            // The handle is destroyed before the stop failure is thrown, so the exception never
            // leaves it open.
            if (!result) throw new Exception("Failed to stop the people count monitor: " + BufferToString(buffer, 0, Constants.MAX_CB_ERR_MSG_LEN));
        }

        internal string GetPeopleCountVersion()
        {
            var buffer = new byte[Constants.MAX_CB_ERR_MSG_LEN];
            PanaCastWrapper.getAPIVersion(_panaCastMgr, buffer, Constants.MAX_CB_ERR_MSG_LEN);
            return BufferToString(buffer, 0, Constants.MAX_CB_ERR_MSG_LEN);
        }

        internal int GetDevicesCount()
        {
            return PanaCastWrapper.getNumPanaCast2Devices(this._panaCastMgr);
        }

        /// <summary>
        /// The index goes straight to native code. A failed info call destroys the handle and
        /// leaves this manager unusable, apart from a Dispose that does nothing.
        /// </summary>
        internal DeviceInfo GetDeviceByIndex(int index)
        {
            var id = new byte[Constants.MAX_STRING_LEN];
            PanaCastWrapper.getPanaCast2DeviceByIdx(_panaCastMgr, index, id, Constants.MAX_STRING_LEN);

            var serial   = new byte[Constants.MAX_STRING_LEN];
            var firmware = new byte[Constants.MAX_STRING_LEN];
            if (!PanaCastWrapper.getPanaCast2DeviceInfo(_panaCastMgr, id, serial, firmware, Constants.MAX_STRING_LEN))
            {
                // The handle is destroyed here and marked, so a later Dispose does not destroy it
                // again.
                _destroyed = true;
                PanaCastWrapper.destroyPanaCast(_panaCastMgr);
                throw new Exception("Failed to get device info");
            }

            return new DeviceInfo
            {
                Id = id,
                DeviceId = BufferToString(id, 0, Constants.MAX_STRING_LEN),
                SerialNumber = BufferToString(serial, 0, Constants.MAX_STRING_LEN),
                FirmwareVersion = BufferToString(firmware, 0, Constants.MAX_STRING_LEN)
            };
        }

        internal void Start(int deviceIndex, bool enableFaceBox = false, int poolingSecs = 5, int maxDistanceFeet = -1)
        {
            // _device is stored before the monitor starts. If the start fails, the handle is
            // destroyed and marked, so Dispose does not try to stop it.
            _device = GetDeviceByIndex(deviceIndex);

            var buffer = new byte[Constants.MAX_CB_ERR_MSG_LEN];
            SetupExclusionZones();

            // Always uses SEN_HIGHEST and passes poolingSecs as the callback interval in seconds.
            if (!PanaCastWrapper.startPeopleCountMonitor(_panaCastMgr, _device.Id, Constants.SEN_HIGHEST,
                _exclusionZonesBuffer, _exclusionZonesBufferBytes,
                _exclusionZonesNumber, poolingSecs, enableFaceBox, buffer, Constants.MAX_CB_ERR_MSG_LEN, maxDistanceFeet))
            {
                _destroyed = true;
                PanaCastWrapper.destroyPanaCast(_panaCastMgr);
                throw new Exception("Failed to get device info: " + BufferToString(buffer, 0, Constants.MAX_CB_ERR_MSG_LEN));
            }
        }

        /// <summary>
        /// Decodes ASCII up to the first zero byte. For example, bytes 52 46 49 0 give "4.1". A
        /// buffer with no zero within maxLength is decoded whole, and bytes above 127 become '?'.
        /// </summary>
        private string BufferToString(byte[] buffer, int offset, int maxLength)
        {
            var last = offset + maxLength;
            for (var i = offset; i < last; i++)
            {
                if (buffer[i] == 0)
                {
                    return Encoding.ASCII.GetString(buffer, offset, i - offset);
                }
            }

            return Encoding.ASCII.GetString(buffer, offset, maxLength);
        }

        private void PeopleCountCallBack(int numPeople, bool isCameraStreaming)
        {
            OnAvailable?.Invoke(numPeople, isCameraStreaming);
        }

        private void PeopleCountErrorCallBack()
        {
            // Reads the buffer registered in the constructor, so the text is whatever native code
            // left there when this callback ran.
            var errorMessage = BufferToString(_errorMessageBuffer, 0, Constants.MAX_CB_ERR_MSG_LEN);
            OnError?.Invoke(errorMessage);
        }

        private void SetupExclusionZones()
        {
            // With _exclusionZonesNumber at 0 this loop never runs; for N zones it fills each
            // group of four with 0, 0, 1920, 1080.
            for (var j = 0; j < _exclusionZonesNumber; ++j)
            {
                // This is to be defined by the user
                var i = j * 4;
                _exclusionZonesBuffer[i]     = 0;
                _exclusionZonesBuffer[i + 1] = 0;
                _exclusionZonesBuffer[i + 2] = 1920;
                _exclusionZonesBuffer[i + 3] = 1080;
            }
        }
        #endregion
    }
}
