/*
 * Commands a whiteboard pipe server accepts: disconnect its user or controller, or report whether
 * a user is connected.
 */
namespace Galvitia.Service.Actors.Interface
{
    public interface IWhiteboardPipeServerCommandHandler
    {
        void DisconnectUser();
        bool IsUserConnected();
        void DisconnectController();
    }
}
