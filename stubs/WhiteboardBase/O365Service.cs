// Stand-in for the whiteboard host SDK: the O365Service sign-in of the host.
using System;

namespace WhiteboardBase
{
    public class O365Service : CloudService
    {
        private static readonly Lazy<O365Service> defaultInstance = new Lazy<O365Service>(() => new O365Service());

        public static O365Service Default => defaultInstance.Value;
    }
}
