/*
 * String status codes; the three failure kinds are -1, -2 and -3 written as text.
 */
namespace DraraRel.WindowsAgent.WindowsRegistries
{
    public class AddressStatus
    {
        public const string None = "";
        public const string ClientFailure = "-1";
        public const string OtherFailure = "-2";
        public const string ProcessStopped = "-3";
    }
}
