// Stands in for Microsoft.Exchange.WebServices.Data.FolderId of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// A well-known folder of a mailbox, or a folder the server names by its id.
    /// </summary>
    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            FolderName = folderName;
            Mailbox = mailbox;
        }

        internal FolderId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public WellKnownFolderName FolderName { get; }

        public Mailbox Mailbox { get; }

        public string UniqueId { get; internal set; }
    }
}
