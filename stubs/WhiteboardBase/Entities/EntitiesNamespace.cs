// Stand-in for the whiteboard host SDK: the WhiteboardBase.Entities namespace the plug-ins import.
namespace WhiteboardBase.Entities
{
    internal static class EntitiesNamespace
    {
    }
}
