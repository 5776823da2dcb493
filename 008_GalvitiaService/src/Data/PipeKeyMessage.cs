/*
 * Key-value message for a pipe, identified by a Guid.
 */
using System;

namespace Galvitia.Service.Data
{
    public class PipeKeyMessage
    {
        public Guid MessageId { get; set; }
        public string Key { get; set; }
        public object Value { get; set; }
        public PipeKeyMessage(Guid messageId, string key, object value)
        {
            MessageId = messageId;
            Key = key;
            Value = value;
        }
        /// <summary>
        /// Draws a new random Guid, so each message built this way gets its own id; the other
        /// constructor keeps the id it is given.
        /// </summary>
        public PipeKeyMessage(string key, object value)
        {
            MessageId = Guid.NewGuid();
            Key = key;
            Value = value;
        }
    }
}
