// Stand-in for the whiteboard host SDK: the DropBoxService sign-in of the host.
using System;

namespace WhiteboardBase
{
    public class DropBoxService : CloudService
    {
        private static readonly Lazy<DropBoxService> defaultInstance = new Lazy<DropBoxService>(() => new DropBoxService());

        public static DropBoxService Default => defaultInstance.Value;
    }
}
