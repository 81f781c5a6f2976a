/*
 * SID prefix strings, one per account type, for matching the start of a SID.
 */
namespace DraraRel.WindowsAgent.Common.Windows
{
    public class SidTypePrefix
    {
        public const string Azure = "S-1-12";

        public const string Ad = "S-1-5";
    }
}
