// Stand-in for System.Runtime.WindowsRuntime's WindowsRuntimeStreamExtensions: a WinRT stream seen as a .NET Stream.
using Windows.Storage.Streams;

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream)
        {
            var stream = ((InMemoryRandomAccessStream)windowsRuntimeStream).Stream;
            stream.Position = 0;
            return stream;
        }
    }
}
