// Stand-in for the Artefact animation library: the easing curves, handed on to WPF's easing functions.
using System.Windows.Media.Animation;

namespace Artefact.Animation
{
    public static class AnimationTransitions
    {
        private static readonly SineEase sineEaseOut = new SineEase { EasingMode = EasingMode.EaseOut };

        public static double Linear(double percent)
        {
            return percent;
        }

        public static double SineEaseOut(double percent)
        {
            return sineEaseOut.Ease(percent);
        }
    }
}
