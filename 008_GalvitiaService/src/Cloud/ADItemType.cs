/*
 * Kinds of item a cloud browser lists: drive, folder, file or Teams.
 */
namespace Galvitia.Service.Cloud
{
    public enum ADItemType
    {
        Drive,
        Folder,
        File,
        Teams
    }
}
