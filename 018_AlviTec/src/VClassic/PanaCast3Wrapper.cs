/*
 * Declares the constants and Cdecl entry points of WinPanaCastWrapperDll.dll that PanaCastManager
 * calls. Text comes back in caller-supplied byte arrays whose length is passed alongside. Two
 * callback delegates let native code call into managed methods.
 */
using System;
using System.Runtime.InteropServices;

namespace AlviTec.VClassic
{
    internal static class Constants
    {
        /// <summary>
        /// Size of the error buffers handed to native calls; PanaCastManager also uses it for the
        /// version buffer.
        /// </summary>
        internal const int MAX_CB_ERR_MSG_LEN = 1024;

        internal const int MAX_STRING_LEN = 1024;

        /// <summary>
        /// SEN_ values run from SEN_HIGHEST at 0 to SEN_LOWEST at 4 and go in the sen argument of
        /// startPeopleCountMonitor.
        /// </summary>
        internal const int SEN_HIGHEST = 0;
        internal const int SEN_HIGH    = 1;
        internal const int SEN_NORMAL  = 2;
        internal const int SEN_LOW     = 3;
        internal const int SEN_LOWEST  = 4;
    }

    internal static class PanaCastWrapper
    {
        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr createPanaCast(bool useDNNbased);

        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void destroyPanaCast(IntPtr mgr);

        /// <summary>
        /// Native code keeps only a function pointer for these, so the delegate instance must stay
        /// referenced for as long as callbacks may arrive.
        /// </summary>
        internal delegate void FP_PEOPLE_COUNT_AVAILABLE_CB(int numPeople, bool isCameraStreaming);
        internal delegate void FP_PEOPLE_COUNT_ERROR_CB();

        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setPeopleCountAvailableCallback(FP_PEOPLE_COUNT_AVAILABLE_CB callback);

        /// <summary>
        /// PanaCastManager reads this same cbErrMsgBuf array when the error callback fires.
        /// </summary>
        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setPeopleCountErrCallback(FP_PEOPLE_COUNT_ERROR_CB callback, byte[] cbErrMsgBuf, int cbErrMsgBufSize);

        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void getAPIVersion(IntPtr mgr, byte[] version, int numBytes);

        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int getNumPanaCast2Devices(IntPtr mgr);

        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void getPanaCast2DeviceByIdx(IntPtr mgr, int idx, byte[] deviceID, int numBytes);

        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool getPanaCast2DeviceInfo(IntPtr mgr, byte[] deviceID, byte[] serial_number, byte[] version, int numBytes);

        /// <summary>
        /// exZonesBuf holds four ints per zone, described by exZonesBufBytes and numExZones;
        /// PanaCastManager reads errMsg as text when the call returns false.
        /// </summary>
        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool startPeopleCountMonitor(IntPtr mgr, byte[] deviceID, int sen, int[] exZonesBuf,
            int exZonesBufBytes, int numExZones, int cbFreqSecs, bool enableFaceBox, byte[] errMsg, int numErrorMsgBytes, int maxDistanceFeet);

        [DllImport("WinPanaCastWrapperDll.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool stopPeopleCountMonitor(IntPtr mgr, byte[] deviceID, byte[] errMsg, int numErrorMsgBytes);
    }
}
