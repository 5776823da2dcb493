// Stand-in for the whiteboard host SDK: SerializeTo converts a JSON-read value (JToken, string, number) to T.
using Newtonsoft.Json.Linq;

namespace WhiteboardBase
{
    public static class ObjectExtensions
    {
        public static T SerializeTo<T>(this object value)
        {
            if (value == null)
            {
                return default;
            }

            if (value is T typed)
            {
                return typed;
            }

            return JToken.FromObject(value).ToObject<T>();
        }
    }
}
