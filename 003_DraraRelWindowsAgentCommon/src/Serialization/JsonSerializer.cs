/*
 * Wraps JsonConvert with null handling: a null entity serializes to null, and a null or empty
 * string deserializes to default of T without parsing, while whitespace-only text still goes to
 * the parser.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Common.Serialization
{
    public class JsonSerializer : IJsonSerializer
    {
        #region Public methods
        public string Serialize<T>(T entity)
        {
            return entity == null ? null : JsonConvert.SerializeObject(entity);
        }

        public T Deserialize<T>(string json)
        {
            return json.IsEmpty() ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }
        #endregion
    }
}
