/*
 * Newtonsoft.Json converter that reads either one JSON value or an array as a sequence of T, and
 * writes by handing the value back to the serializer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraraRel.WindowsAgent.Common.Serialization.Converters
{
    public class ListJsonConverter<T> : JsonConverter
    {
        #region Public methods
        public override bool CanConvert(Type objectType)
        {
            // Claims the type T itself and the non-generic IEnumerable type.
            return objectType == typeof(T) || objectType == typeof(IEnumerable);
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // A JSON null yields null rather than an empty sequence.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var jToken = JToken.Load(reader);
            if (jToken.Type != JTokenType.Array)
            {
                // A lone value is wrapped as a one-element array, so 5 read with T as int gives
                // [5].
                return new[] { jToken.Value<T>() };
            }

            // The Select is lazy: each array item is converted only when the result is enumerated,
            // and the result is not a List.
            return jToken.Select(o => o.Value<T>());
        }
        #endregion
    }
}
