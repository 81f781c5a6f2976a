/*
 * Lowercase names of the three environments, matched exactly against the Environment app setting.
 */
namespace DraraRel.WindowsAgent.Common.Configurations
{
    public class ConfigurationEnvironment
    {
        public const string Development = "development";
        public const string Staging = "staging";
        public const string Production = "production";
    }
}
