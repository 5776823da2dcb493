// Stand-in for the whiteboard host SDK: the Velvevo.Artefact namespace the plug-ins import.
namespace Velvevo.Artefact
{
    internal static class ArtefactNamespace
    {
    }
}
