/*
 * Storage providers; the three Modified/Commited names reuse the three provider values.
 */
namespace GalbeLix.State.Enum
{
    public enum StorageEnum
    {
        OneDrive,
        DropBox,
        GoogleDrive,
        ModifiedNotCommited = DropBox,
        ModifiedCommited = GoogleDrive,
        NotModifiedCommited = OneDrive
    };
}
