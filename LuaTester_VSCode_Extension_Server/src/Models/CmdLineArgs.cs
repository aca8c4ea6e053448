/*
 * Carries the values HandleArgs parses; fields a command doesn't set stay empty strings.
 */
namespace LuaTester_VSCode_Extension_Server.Models
{
    public class CmdLineArgs
    {
        public string Command { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string ProviderType { get; set; } = "";
        public string ProjectName { get; set; } = "";
    }
}
