// Stands in for Microsoft.Exchange.WebServices.Data.ItemSchema of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class ItemSchema
    {
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition Body = new PropertyDefinition("Body");
        public static readonly PropertyDefinition TextBody = new PropertyDefinition("TextBody");
        public static readonly PropertyDefinition NormalizedBody = new PropertyDefinition("NormalizedBody");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments");
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments");
        public static readonly PropertyDefinition ConversationId = new PropertyDefinition("ConversationId");
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("ParentFolderId");
        public static readonly PropertyDefinition Culture = new PropertyDefinition("Culture");
        public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition("DateTimeSent");
        public static readonly PropertyDefinition Size = new PropertyDefinition("Size");

        protected ItemSchema()
        {
        }
    }
}
