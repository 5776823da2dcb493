/*
 * Declares a single command, which loads localization.
 */
using GalbeLix.State;

namespace GalbeLix.Actor.Interface
{
    public interface ILocalizationCommandHandler
    {
        void LoadLocalization();
    }
}
