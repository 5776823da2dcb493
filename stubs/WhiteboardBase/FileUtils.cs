// Stand-in for the whiteboard host SDK: its path helpers, which are CoreLibraries' FileUtils.
namespace WhiteboardBase
{
    public class FileUtils : CoreLibraries.Common.FileUtils
    {
    }
}
