/*
 * Holds the string constants for the two architecture names.
 */
namespace DraraRel.WindowsAgent.Api
{
    public class ArchitectureType
    {
        public const string x86 = "x86";
        public const string x64 = "x86_64";
    }
}
