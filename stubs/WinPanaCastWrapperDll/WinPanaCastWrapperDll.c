/* Stand-in for the classic PanaCast native library WinPanaCastWrapperDll (10 cdecl exports called by AlviTec's
   PanaCastWrapper): no camera is attached here, so it reports no devices and starts no monitor.
   Built to libWinPanaCastWrapperDll.so for Mono on Linux. C# bool crosses as a 4-byte int. */
#include <string.h>

typedef void (*FP_PEOPLE_COUNT_AVAILABLE_CB)(int numPeople, int isCameraStreaming);
typedef void (*FP_PEOPLE_COUNT_ERROR_CB)(void);

static int panaCast;

static void copyText(const char *text, char *buffer, int numBytes)
{
    if (buffer == NULL || numBytes <= 0) return;
    strncpy(buffer, text, numBytes - 1);
    buffer[numBytes - 1] = 0;
}

void *createPanaCast(int useDNNbased)
{
    return &panaCast;
}

void destroyPanaCast(void *mgr)
{
}

void setPeopleCountAvailableCallback(FP_PEOPLE_COUNT_AVAILABLE_CB callback)
{
}

void setPeopleCountErrCallback(FP_PEOPLE_COUNT_ERROR_CB callback, char *cbErrMsgBuf, int cbErrMsgBufSize)
{
}

void getAPIVersion(void *mgr, char *version, int numBytes)
{
    copyText("stand-in", version, numBytes);
}

int getNumPanaCast2Devices(void *mgr)
{
    return 0;
}

void getPanaCast2DeviceByIdx(void *mgr, int idx, char *deviceID, int numBytes)
{
    copyText("", deviceID, numBytes);
}

int getPanaCast2DeviceInfo(void *mgr, char *deviceID, char *serial_number, char *version, int numBytes)
{
    return 0;
}

int startPeopleCountMonitor(void *mgr, char *deviceID, int sen, int *exZonesBuf, int exZonesBufBytes, int numExZones,
    int cbFreqSecs, int enableFaceBox, char *errMsg, int numErrorMsgBytes, int maxDistanceFeet)
{
    copyText("No PanaCast device", errMsg, numErrorMsgBytes);
    return 0;
}

int stopPeopleCountMonitor(void *mgr, char *deviceID, char *errMsg, int numErrorMsgBytes)
{
    return 1;
}
