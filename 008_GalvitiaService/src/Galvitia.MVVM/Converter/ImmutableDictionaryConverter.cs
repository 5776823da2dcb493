using System;
using System.Collections.Generic;
using System.Linq;
using Galvitia.State.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galvitia.MVVM.Converter
{
    /// <summary>
    /// Reads and writes an <see cref="ImmutableDictionary{Key, Value}"/> as a JSON object. Reading also accepts the
    /// array of {"Key", "Value"} pairs that a plain serialization of the dictionary gives.
    /// </summary>
    public class ImmutableDictionaryConverter<TKey, TValue> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ImmutableDictionary<TKey, TValue>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            Dictionary<TKey, TValue> content;

            if (token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.Array)
            {
                content = token.ToObject<List<KeyValuePair<TKey, TValue>>>(serializer).ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            else
            {
                content = token.ToObject<Dictionary<TKey, TValue>>(serializer);
            }

            return new ImmutableDictionary<TKey, TValue>().Initialize(content);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, ((ImmutableDictionary<TKey, TValue>)value).ToDictionary(pair => pair.Key, pair => pair.Value));
        }
    }
}
