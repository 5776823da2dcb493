// Stand-in for the whiteboard host SDK: the host's message bus, which is CoreLibraries' MessengerBase.
using System;
using CoreLibraries.MVVM;

namespace WhiteboardBase
{
    public class Messenger : MessengerBase
    {
        private static readonly Lazy<Messenger> defaultInstance = new Lazy<Messenger>(() => new Messenger());

        public static Messenger Default => defaultInstance.Value;
    }
}
