/*
 * A single command for a window to attach its bottom-most hook.
 */
namespace Galvitia.Service.Interface
{
    public interface IBottomWindow
    {
        void AttachHookBottomMost();
    }
}
