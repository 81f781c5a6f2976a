/*
 * Converts objects of any type to JSON text and back.
 */
namespace DraraRel.WindowsAgent.Common.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize<T>(T entity);
        T Deserialize<T>(string json);
    }
}
