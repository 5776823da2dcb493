/*
 * An AbstractMutable over ApplicationState; each modifier returns the replacement ApplicationState
 * to store.
 */
using GalbeLix.State.SubState;

namespace GalbeLix.State.Mutable
{
    public class ApplicationMutableState : AbstractMutable<ApplicationState>
    {
        public ApplicationMutableState(ApplicationState entity) : base(entity)
        {
        }
    }
}
