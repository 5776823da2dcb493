// Stands in for Microsoft.Exchange.WebServices.Data.Item of the EWS Managed API (not served): only the members the room app calls.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// A mailbox item: its properties live in a bag keyed by schema property, so TryGetProperty
    /// answers only for properties that were set or that the server's answer held. The properties
    /// the caller set since then are the ones an update sends.
    /// </summary>
    public class Item
    {
        private readonly Dictionary<PropertyDefinition, object> _properties = new Dictionary<PropertyDefinition, object>();
        private readonly HashSet<PropertyDefinition> _changed = new HashSet<PropertyDefinition>();

        internal Item(ExchangeService service)
        {
            Service = service;
        }

        public ExchangeService Service { get; }

        public ItemId Id
        {
            get => Get<ItemId>(ItemSchema.Id);
            internal set => Set(ItemSchema.Id, value);
        }

        public string Subject
        {
            get => Get<string>(ItemSchema.Subject);
            set => Set(ItemSchema.Subject, value);
        }

        public MessageBody Body
        {
            get => Get<MessageBody>(ItemSchema.Body);
            set => Set(ItemSchema.Body, value);
        }

        public string TextBody => Get<string>(ItemSchema.TextBody);

        public bool HasAttachments => Get<bool>(ItemSchema.HasAttachments);

        public ConversationId ConversationId => Get<ConversationId>(ItemSchema.ConversationId);

        public FolderId ParentFolderId => Get<FolderId>(ItemSchema.ParentFolderId);

        public string Culture => Get<string>(ItemSchema.Culture);

        public DateTime DateTimeSent => Get<DateTime>(ItemSchema.DateTimeSent);

        public static Item Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return service.BindToItem<Item>(id, propertySet);
        }

        public bool TryGetProperty(PropertyDefinition propertyDefinition, out object propertyValue)
        {
            return _properties.TryGetValue(propertyDefinition, out propertyValue);
        }

        protected T Get<T>(PropertyDefinition propertyDefinition)
        {
            return _properties.TryGetValue(propertyDefinition, out var value) && value is T typed ? typed : default;
        }

        protected void Set(PropertyDefinition propertyDefinition, object value)
        {
            _properties[propertyDefinition] = value;
            _changed.Add(propertyDefinition);
        }

        internal bool IsChanged(PropertyDefinition propertyDefinition)
        {
            return _changed.Contains(propertyDefinition);
        }

        /// <summary>
        /// Takes the values the server sent (element by element) and forgets the pending changes.
        /// </summary>
        internal void Load(IEnumerable<KeyValuePair<PropertyDefinition, object>> values)
        {
            foreach (var value in values)
            {
                _properties[value.Key] = value.Value;
            }
            _changed.Clear();
        }
    }
}
