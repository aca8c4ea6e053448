/*
 * Run progress sent before each test: one-based number, total count and current test name.
 */
namespace LuaTester_VSCode_Extension_Server.Models
{
    public class TestingSessionResult
    {
        public int CurrentTestNumber { get; set; }
        public int TestsCount { get; set; }
        public string CurrentTestName { get; set; } = "";
    }
}
