/*
 * Holds the value version labels "v1" and "v2" as string constants.
 */
namespace DraraRel.WindowsAgent.Dns
{
    public class ValueVersion
    {
        public const string V1 = "v1";
        public const string V2 = "v2";
    }
}
