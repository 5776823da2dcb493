// Stands in for Microsoft.Exchange.WebServices.Data.MessageBody of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; }

        public string Text { get; }

        public static implicit operator MessageBody(string text)
        {
            return new MessageBody(BodyType.Text, text);
        }

        public static implicit operator string(MessageBody messageBody)
        {
            return messageBody?.Text;
        }
    }
}
