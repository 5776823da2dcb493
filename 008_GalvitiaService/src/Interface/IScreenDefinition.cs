/*
 * Reports which screen type an object belongs to.
 */
using Galvitia.State.Enum;

namespace Galvitia.Service.Interface
{
    public interface IScreenDefinition
    {
        ScreenDefinitionType ScreenType { get; }
    }
}
