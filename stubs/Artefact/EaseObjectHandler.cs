// Stand-in for the Artefact animation library: the callback type of an ease.
namespace Artefact.Animation
{
    /// <summary>Called with the ease and its current eased progress.</summary>
    public delegate void EaseObjectHandler(EaseObject easeObject, double percent);
}
