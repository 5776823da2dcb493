// Stand-in for the whiteboard host SDK: the GoogleDriveService sign-in of the host.
using System;

namespace WhiteboardBase
{
    public class GoogleDriveService : CloudService
    {
        private static readonly Lazy<GoogleDriveService> defaultInstance = new Lazy<GoogleDriveService>(() => new GoogleDriveService());

        public static GoogleDriveService Default => defaultInstance.Value;
    }
}
