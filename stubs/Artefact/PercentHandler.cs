// Stand-in for the Artefact animation library: the transition (easing) function type.
namespace Artefact.Animation
{
    /// <summary>Maps the linear progress of an ease (0..1) to its eased progress.</summary>
    public delegate double PercentHandler(double percent);
}
