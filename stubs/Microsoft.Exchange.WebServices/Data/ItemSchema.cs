// Stands in for Microsoft.Exchange.WebServices.Data.ItemSchema of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class ItemSchema
    {
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id", "item:ItemId");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject", "item:Subject");
        public static readonly PropertyDefinition Body = new PropertyDefinition("Body", "item:Body");
        public static readonly PropertyDefinition TextBody = new PropertyDefinition("TextBody", "item:TextBody");
        public static readonly PropertyDefinition NormalizedBody = new PropertyDefinition("NormalizedBody", "item:NormalizedBody");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments", "item:Attachments");
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments", "item:HasAttachments");
        public static readonly PropertyDefinition ConversationId = new PropertyDefinition("ConversationId", "item:ConversationId");
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("ParentFolderId", "item:ParentFolderId");
        public static readonly PropertyDefinition Culture = new PropertyDefinition("Culture", "item:Culture");
        public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition("DateTimeSent", "item:DateTimeSent");
        public static readonly PropertyDefinition Size = new PropertyDefinition("Size", "item:Size");

        protected ItemSchema()
        {
        }
    }
}
